/*
 * Converts the high-resolution Stopwatch timestamp into a TimeSpan of 100-nanosecond ticks, giving
 * a monotonic clock for stamping frames.
 */
using System;
using System.Diagnostics;

namespace Velretra.VelretraGIF.Model.Capture;

public static class PerformanceCounterUtil
{
    private const long TicksPerMillisecond = 10000;
    private const long TicksPerSecond = TicksPerMillisecond * 1000;

    private static readonly double _tickFrequency = TicksPerSecond / (double)Stopwatch.Frequency;

    public static TimeSpan GetElapsed() =>
        new TimeSpan((long)(Stopwatch.GetTimestamp() * _tickFrequency));
}
