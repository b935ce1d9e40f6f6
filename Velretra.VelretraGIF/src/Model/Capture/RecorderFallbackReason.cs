/*
 * Why recording fell back; a failed start is the only case.
 */
namespace Velretra.VelretraGIF.Model.Capture;

public enum RecorderFallbackReason
{
    StartRecordingFailed,
}
