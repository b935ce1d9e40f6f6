/*
 * Describes one camera preview format: pixel subtype, frame size, and frame rate as a fraction.
 */
namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    internal sealed record CameraPreviewFormat(
        string Subtype,
        uint Width,
        uint Height,
        uint FrameRateNumerator,
        uint FrameRateDenominator);
}
