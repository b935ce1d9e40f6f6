using System;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// A buffer with the time it was captured, on the PerformanceCounterUtil clock.
/// </summary>
public class TimeBuffer : Buffer
{
    public TimeSpan Timestamp { get; private set; }

    public TimeBuffer(TimeSpan timestamp, byte[] data) : base(data)
    {
        Timestamp = timestamp;
    }
}
