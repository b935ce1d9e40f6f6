/*
 * Immutable record holding a single TimeSpan, compared by value.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

internal record TimeSpanHolder(TimeSpan TimeSpan)
{
}
