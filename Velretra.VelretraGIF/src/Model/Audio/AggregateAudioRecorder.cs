using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model.Audio;

/// <summary>
/// Drives several audio recorders as one. A mic recorder is the Mic source; any other recorder is
/// the System source.
/// </summary>
public class AggregateAudioRecorder<T> where T : class, IBufferSink<TimeBuffer>
{
    private readonly List<IAudioRecorder<T>> _audioRecorders = new();

    public bool IsRecordingAny => _audioRecorders.Any(r => r.IsRecording);

    public void ClearAllAudioRecorders() => _audioRecorders.Clear();

    public void AddAudioRecorder(IAudioRecorder<T> audioRecorder) => _audioRecorders.Add(audioRecorder);

    public void StartRecording() => _audioRecorders.ForEach(r => r.StartRecording());

    public void PauseRecording() => _audioRecorders.ForEach(r => r.PauseRecording());

    public void ResumeRecording() => _audioRecorders.ForEach(r => r.ResumeRecording());

    public void SetMuted(AudioSource audioSource, bool isMuted)
    {
        foreach (var recorder in _audioRecorders.Where(r => (r is MicRecorder<T> ? AudioSource.Mic : AudioSource.System) == audioSource))
        {
            recorder.SetMuted(isMuted);
        }
    }

    /// <summary>
    /// One sink per recorder, in the order they were added; a recorder that fails to stop gives
    /// null, so the other sources are still kept.
    /// </summary>
    public async Task<IEnumerable<T>> StopRecording()
    {
        return await Task.WhenAll(_audioRecorders.Select(async recorder =>
        {
            try
            {
                return await recorder.StopRecording();
            }
            catch (Exception e)
            {
                Console.WriteLine($"StopRecording failed : {e}");
                return null;
            }
        }));
    }
}
