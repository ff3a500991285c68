/*
 * Fluent calls add dimensions and a byte value, then send once.
 */
namespace Peldera.Logging.Metrics;

public interface IMetricBuilder
{
    IMetricBuilder WithDimension(string name, string? value);

    IMetricBuilder WithBytesValue(double value);

    void Send();
}
