/*
 * Holds a recorder's state together with its mute flag, as reported in updates.
 */
namespace Velretra.VelretraGIF.Model.Audio;

public class AudioRecorderState
{
    public RecordingState RecordingState { get; set; }
    public bool IsMuted { get; set; }
}
