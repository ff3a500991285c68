/*
 * Starts a metric for the logger and, when a transaction is passed or one is current, adds its
 * trace id as a trace_id dimension so the metric can be matched to that trace.
 */
using System.Diagnostics.Contracts;
using Elastic.Apm;
using Elastic.Apm.Api;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;

namespace Peldera.Logging.Apm.Extensions;

public static class MetricExtensions
{
    [Pure]
    public static IMetricBuilder BuildEnrichedMetric(this IExtendedLogger logger, string name, ITransaction? transaction = null)
    {
        transaction ??= Agent.Tracer.CurrentTransaction;
        var metric = new ExtendedMetric(name);

        if (transaction == null)
        {
            return new MetricBuilder(metric, logger);
        }
        
        return new MetricBuilder(metric, logger)
            .WithDimension("trace_id", transaction.TraceId);
    }
}
