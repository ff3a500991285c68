using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics;

/// <summary>
/// Fills a metric and sends it as one log entry of the given logger.
/// </summary>
public sealed class MetricBuilder : IMetricBuilder
{
    private readonly ExtendedMetric _metric;
    private readonly IExtendedLogger _logger;

    public MetricBuilder(ExtendedMetric metric, IExtendedLogger logger)
    {
        _metric = metric;
        _logger = logger;
    }

    public IMetricBuilder WithDimension(string name, string? value)
    {
        _metric.Dimensions[name] = value;
        return this;
    }

    /// <summary>
    /// A later value replaces an earlier one.
    /// </summary>
    public IMetricBuilder WithBytesValue(double value)
    {
        _metric.Value = value;
        _metric.Unit = "Bytes";
        return this;
    }

    public void Send() => _logger.Info($"Metric {_metric.Name}", data: new { Metric = _metric });
}
