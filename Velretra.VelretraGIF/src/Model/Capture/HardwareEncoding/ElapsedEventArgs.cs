/*
 * Event data carrying one elapsed time span to OnElapsed handlers.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

public class ElapsedEventArgs : EventArgs
{
    public TimeSpan ElapsedPeriod { get; init; }
}
