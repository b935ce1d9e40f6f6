namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// The recorder control's state, which CaptureSessionViewModel follows from the session's.
    /// </summary>
    public enum RecordingState
    {
        BeforeRecording,
        Recording,
        Pausing,
        Paused,
        Cancelling,
        Restarting,
    }
}
