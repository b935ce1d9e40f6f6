namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    /// <summary>
    /// Where the camera window sits: at a corner of the recording area or beside the mouse.
    /// </summary>
    public enum CameraWindowPosition
    {
        RecordingAreaCorner,
        MouseFollowing,
    }
}
