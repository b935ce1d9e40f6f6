namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    /// <summary>
    /// Whether the camera window shows, and then which device it shows and where.
    /// </summary>
    public abstract record CameraWindowState;

    public sealed record CameraWindowHidden : CameraWindowState;

    public sealed record CameraWindowVisible(CameraDevice Device, CameraWindowPosition Position) : CameraWindowState;
}
