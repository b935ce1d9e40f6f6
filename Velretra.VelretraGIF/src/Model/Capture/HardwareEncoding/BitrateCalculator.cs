using System;
using Windows.Graphics;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

/// <summary>
/// The H.264 bitrate in bits per second: a fixed number of bits for each pixel of each frame, e.g.
/// 1920x1080 at 30 fps gives about 9.3 Mbps, and never less than 1 Mbps so small areas stay legible.
/// </summary>
internal static class BitrateCalculator
{
    private const double BitsPerPixel = 0.15;
    private const uint MinimumBitrate = 1_000_000;

    public static uint CalculateBitrate(SizeInt32 outputSize, uint frameRate)
    {
        var bitrate = Math.Round((double)outputSize.Width * outputSize.Height * frameRate * BitsPerPixel);
        return (uint)Math.Min(uint.MaxValue, Math.Max(MinimumBitrate, bitrate));
    }
}
