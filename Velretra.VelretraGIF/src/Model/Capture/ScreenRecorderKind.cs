namespace Velretra.VelretraGIF.Model.Capture;

public enum ScreenRecorderKind
{
    /// <summary>
    /// Frames are kept as JPEGs and encoded to MP4 after recording.
    /// </summary>
    MotionJpeg,

    /// <summary>
    /// Frames are encoded to H.264 by the hardware encoder while recording.
    /// </summary>
    RealtimeH264,
}
