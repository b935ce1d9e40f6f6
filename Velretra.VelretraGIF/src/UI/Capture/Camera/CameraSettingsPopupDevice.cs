/*
 * One row of the popup's device list, flagged when it is the selected device.
 */
namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public record CameraSettingsPopupDevice(CameraDevice Device, bool IsSelected);
}
