/*
 * Holds one immutable snapshot of the camera controller's state, which the view model replaces
 * with a `with` copy on each change.
 */
using System.Linq;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public sealed record CameraControlState(CameraStatus Status, CameraWindowPosition WindowPosition, System.Collections.Immutable.ImmutableList<CameraDevice> Devices, string? SelectedDeviceId, bool IsSettingPopupOpen, bool IsRecordingStarted, bool IsCameraEnabledAfterStarted)
    {
        /// <summary>
        /// Null when no id is selected or the selected id is not among the current devices.
        /// </summary>
        public CameraDevice? SelectedDevice => Devices.FirstOrDefault(d => d.Id == SelectedDeviceId);
    }
}
