namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    /// <summary>
    /// PREPARING lasts while the devices are being searched after the camera is turned on.
    /// </summary>
    public enum CameraStatus
    {
        DISABLED,
        PREPARING,
        ENABLED,
    }
}
