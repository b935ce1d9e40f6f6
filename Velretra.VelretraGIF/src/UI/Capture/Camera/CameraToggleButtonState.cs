namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    /// <summary>
    /// The camera button's icon (a path under /Resources) and whether it can be clicked.
    /// </summary>
    public sealed record CameraToggleButtonState(string IconPath, bool IsEnabled);
}
