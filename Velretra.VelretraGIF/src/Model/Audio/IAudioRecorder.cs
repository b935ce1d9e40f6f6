using System;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model.Audio;

/// <summary>
/// Records one audio source into a sink made for each recording; StopRecording finalizes the sink
/// and returns it.
/// </summary>
public interface IAudioRecorder<T> where T : class, IBufferSink<TimeBuffer>
{
    bool IsRecording { get; }
    AudioRecorderState State { get; }

    event EventHandler<VolumeEventArgs> CurrentSoundVolumeChanged;
    event EventHandler<AudioRecorderStateUpdateEventArgs> StateUpdated;

    void StartRecording();
    void PauseRecording();
    void ResumeRecording();

    /// <summary>
    /// A muted source keeps its timeline with silence.
    /// </summary>
    void SetMuted(bool isMuted);

    Task<T> StopRecording();
}
