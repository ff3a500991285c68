/*
 * Adds the current APM transaction and trace ids, and the current span id when a span is active,
 * to each log event.
 */
using System.Diagnostics.Contracts;
using Elastic.Apm;
using Serilog.Core;
using Serilog.Events;

namespace Peldera.Logging.Apm.Enrichers;

public sealed class ApmTraceEnricher : ILogEventEnricher
{
    private const string TransactionId = "transaction.id";
    private const string TraceId = "trace.id";
    private const string SpanId = "span.id";
    
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (Agent.Tracer.CurrentTransaction == null)
        {
            return;
        }
        
        var transactionId = propertyFactory.CreateProperty(TransactionId, Agent.Tracer.CurrentTransaction.Id);
        var traceId = propertyFactory.CreateProperty(TraceId, Agent.Tracer.CurrentTransaction.TraceId);
        
        // AddPropertyIfAbsent keeps any value the event already has under these names.
        logEvent.AddPropertyIfAbsent(transactionId);
        logEvent.AddPropertyIfAbsent(traceId);

        // Transaction and trace ids are added even when no span is active.
        if (Agent.Tracer.CurrentSpan == null)
        {
            return;
        }

        var spanProperty = propertyFactory.CreateProperty(SpanId, Agent.Tracer.CurrentSpan.Id);
        logEvent.AddPropertyIfAbsent(spanProperty);
    }
}
