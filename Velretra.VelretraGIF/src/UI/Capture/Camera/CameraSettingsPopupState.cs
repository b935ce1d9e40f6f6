/*
 * Popup view data, rebuilt from the controller state each time that state changes, with flags
 * derived for the chosen window position and the device list.
 */
namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public record CameraSettingsPopupState(bool IsOpen, CameraWindowPosition WindowPosition, System.Collections.Generic.List<CameraSettingsPopupDevice> Devices)
    {
        public bool IsRecordingAreaCornerSelected => WindowPosition == CameraWindowPosition.RecordingAreaCorner;
        public bool IsMouseFollowingSelected => WindowPosition == CameraWindowPosition.MouseFollowing;
        /// <summary>
        /// Exactly one of these two flags is true, since both test the device count against zero.
        /// </summary>
        public bool IsNoDevicesVisible => Devices.Count == 0;
        public bool IsDeviceListVisible => Devices.Count > 0;
    }
}
