using System;

namespace Velretra.VelretraGIF.Model.Capture;

public class VideoSizeCalculator
{
    /// <summary>
    /// Fits the size inside the maximum, keeping the aspect ratio; a size that fits is kept.
    /// </summary>
    public void Calculate(int width, int height, int maxWidth, int maxHeight, out int outWidth, out int outHeight)
    {
        var scale = Math.Min(1, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        outWidth = (int)Math.Round(width * scale);
        outHeight = (int)Math.Round(height * scale);
    }
}
