using System.Drawing;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// Copies the screen area into destBitmap, which has the area's size.
/// </summary>
public interface IScreenCapturer
{
    Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark);
}
