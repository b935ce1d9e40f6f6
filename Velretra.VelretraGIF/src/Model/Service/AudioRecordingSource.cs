namespace Velretra.VelretraGIF.Model.Service;

/// <summary>
/// Which sounds a video launched from the context menu records, whatever the settings say.
/// </summary>
public enum AudioRecordingSource
{
    None,
    MicAudio,
    SystemAudio,
    Both,
}
