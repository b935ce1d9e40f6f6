/*
 * The two encodings a recording can have: Motion-JPEG or MP4.
 */
namespace Velretra.VelretraGIF.Model.Capture;

public enum VideoEncodingFormat
{
    MotionJpeg,
    Mp4,
}
