/*
 * Starts a fresh metric with the given name; its Send writes through this logger.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics.Extensions;

public static class MetricBuilderExtensions
{
    public static IMetricBuilder BuildMetric(this IExtendedLogger logger, string name) =>
        new MetricBuilder(new ExtendedMetric(name), logger);
}
