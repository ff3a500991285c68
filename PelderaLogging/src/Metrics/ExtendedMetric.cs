/*
 * A named measurement with string dimensions, a value and a unit, sent as log data by
 * MetricBuilder.
 */
using System.Collections.Generic;

namespace Peldera.Logging.Metrics;

public sealed class ExtendedMetric
{
    public ExtendedMetric(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public Dictionary<string, string?> Dimensions { get; } = new();

    public double Value { get; set; }

    public string? Unit { get; set; }
}
