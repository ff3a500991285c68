/*
 * Reports the exception of a Warning or Error log event to the current APM transaction, skipping
 * other levels and events without a transaction or exception; it adds nothing to the event.
 */
using System.Diagnostics.Contracts;
using Elastic.Apm;
using Serilog.Core;
using Serilog.Events;

namespace Peldera.Logging.Apm.Enrichers;

public class ApmExceptionEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent.Level != LogEventLevel.Error && logEvent.Level != LogEventLevel.Warning)
        {
            return;
        }
        
        if (Agent.Tracer.CurrentTransaction != null && logEvent.Exception != null)
        {
            Agent.Tracer.CurrentTransaction.CaptureException(logEvent.Exception);
        }
    }
}
