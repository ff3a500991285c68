/*
 * Records a named timing sample: when it was taken in UTC, the interval it covers, and how long
 * after a start time it was taken.
 */
using System;

namespace Peldera.Infra;

public sealed class TrackingSample
{
    public DateTime SampleTaken { get; }

    public string Name { get; }

    public TimeSpan SampleInterval { get; }

    /// <summary>
    /// The cast truncates toward zero, so 1.9 ms reads as 1.
    /// </summary>
    public int SampleIntervalMillisecond => (int)SampleInterval.TotalMilliseconds;

    public TimeSpan TimeFromStart { get; }

    public int TimeFromStartMillisecond => (int)TimeFromStart.TotalMilliseconds;

    public TrackingSample(string sampleName, TimeSpan sampleInterval, DateTime startTime)
    {
        SampleTaken = DateTime.UtcNow;
        Name = sampleName;
        SampleInterval = sampleInterval;
        // startTime should also be UTC, because DateTime subtraction ignores the Kind of each
        // value.
        TimeFromStart = SampleTaken - startTime;
    }
}
