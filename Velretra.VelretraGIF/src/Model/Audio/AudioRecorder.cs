using System;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio;

/// <summary>
/// Records the system sound through WASAPI loopback into a sink created per recording by the
/// factory. Loopback delivers nothing while the system is silent, so such gaps are written as
/// silence to keep the audio as long as the video.
/// </summary>
public class AudioRecorder<T> : IAudioRecorder<T>, IDisposable
    where T : class, IBufferSink<TimeBuffer>
{
    /// <summary>
    /// Opens the capture device; tests put a stand-in here.
    /// </summary>
    internal static Func<IWaveIn> CaptureFactory { get; set; } = () => new WasapiLoopbackCapture();

    private static readonly TimeSpan SilencePiece = TimeSpan.FromMilliseconds(100);

    private readonly Func<WaveFormat, AudioSource, T> _audioBufferStreamFactory;
    private readonly object _timelineLock = new();
    private volatile RecordingState _recordingState = RecordingState.Stopped.Instance;
    private volatile bool _isMuted;
    private volatile bool _isWriting;
    private volatile T _bufferStream;
    private IWaveIn _capture;
    private WaveFormat _waveFormat;
    private TaskCompletionSource<bool> _recordingStoppedSource;

    /// <summary>
    /// Where the next chunk of sound is expected to start, on the PerformanceCounterUtil clock.
    /// </summary>
    private TimeSpan _nextTimestamp;

    public bool IsRecording => _recordingState is RecordingState.Recording or RecordingState.Paused;

    public AudioRecorderState State => new() { RecordingState = _recordingState, IsMuted = _isMuted };

    public event EventHandler<VolumeEventArgs> CurrentSoundVolumeChanged;
    public event EventHandler<AudioRecorderStateUpdateEventArgs> StateUpdated;

    public AudioRecorder(Func<WaveFormat, AudioSource, T> audioBufferStreamFactory)
    {
        _audioBufferStreamFactory = audioBufferStreamFactory;
    }

    public void Dispose()
    {
        _capture?.Dispose();
    }

    public void StartRecording()
    {
        if (_recordingState is not RecordingState.Stopped)
        {
            return;
        }

        try
        {
            _capture = CaptureFactory();
            // Loopback reports an extensible format; the sinks read plain float or PCM.
            _waveFormat = _capture.WaveFormat.AsStandardWaveFormat();
            _bufferStream = _audioBufferStreamFactory(_waveFormat, AudioSource.System);
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += (s, a) => _recordingStoppedSource?.TrySetResult(true);
            _nextTimestamp = PerformanceCounterUtil.GetElapsed();
            _isWriting = !_isMuted;
            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Loopback StartRecording failed : {ex}");
            UpdateRecordingState(new RecordingState.Unavailable(new AudioRecordingException("[AudioRecorder] loopback capture failed to start", ex)));
            return;
        }

        UpdateRecordingState(RecordingState.Recording.Instance);
    }

    public void PauseRecording()
    {
        if (_recordingState is RecordingState.Recording)
        {
            UpdateRecordingState(RecordingState.Paused.Instance);
        }
    }

    public void ResumeRecording()
    {
        if (_recordingState is RecordingState.Paused)
        {
            // The pause is no gap to fill.
            lock (_timelineLock) _nextTimestamp = PerformanceCounterUtil.GetElapsed();
            UpdateRecordingState(RecordingState.Recording.Instance);
        }
    }

    /// <summary>
    /// As for the mic, nothing is written before the first unmute, so a source muted throughout
    /// leaves no file; later mutes write silence.
    /// </summary>
    public void SetMuted(bool isMuted)
    {
        _isMuted = isMuted;
        _isWriting |= !isMuted;
        StateUpdated?.Invoke(this, new AudioRecorderStateUpdateEventArgs { State = State });
    }

    /// <summary>
    /// Returns null when the device never opened, as there is no sink then.
    /// </summary>
    public async Task<T> StopRecording()
    {
        if (IsRecording)
        {
            _recordingStoppedSource = new TaskCompletionSource<bool>();
            _capture.StopRecording();
            await _recordingStoppedSource.Task;
            _recordingStoppedSource = null;
        }

        _capture?.Dispose();
        _capture = null;

        var bufferStream = _bufferStream;
        _bufferStream = null;
        if (bufferStream != null)
        {
            await bufferStream.Finalize();
        }
        UpdateRecordingState(RecordingState.Stopped.Instance);

        return bufferStream;
    }

    private void OnDataAvailable(object sender, WaveInEventArgs e)
    {
        CurrentSoundVolumeChanged?.Invoke(this, new VolumeEventArgs(Peak(e.Buffer, e.BytesRecorded, _waveFormat)));

        var bufferStream = _bufferStream;
        if (_recordingState is not RecordingState.Recording || bufferStream == null || !_isWriting)
        {
            return;
        }

        // Like the mic's buffers, each one is stamped with the time it arrived, its end.
        var now = PerformanceCounterUtil.GetElapsed();
        var start = now - TimeSpan.FromSeconds((double)e.BytesRecorded / _waveFormat.AverageBytesPerSecond);
        lock (_timelineLock)
        {
            if (start - _nextTimestamp > SilencePiece)
            {
                for (var t = _nextTimestamp; t < start;)
                {
                    var length = start - t < SilencePiece ? start - t : SilencePiece;
                    t += length;
                    bufferStream.AddBuffer(new TimeBuffer(t, new byte[(int)(length.TotalSeconds * _waveFormat.AverageBytesPerSecond) / _waveFormat.BlockAlign * _waveFormat.BlockAlign]));
                }
            }
            _nextTimestamp = now;
        }

        // A muted source keeps the chunk's length as silence.
        var buffer = new byte[e.BytesRecorded];
        if (!_isMuted)
        {
            Array.Copy(e.Buffer, buffer, e.BytesRecorded);
        }
        bufferStream.AddBuffer(new TimeBuffer(now, buffer));
    }

    private static float Peak(byte[] data, int count, WaveFormat waveFormat)
    {
        var samples = new WaveBuffer(data);
        var peak = 0f;
        if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            for (var i = 0; i < count / 4; i++) peak = Math.Max(peak, Math.Abs(samples.FloatBuffer[i]));
        }
        else if (waveFormat.BitsPerSample == 16)
        {
            for (var i = 0; i < count / 2; i++) peak = Math.Max(peak, Math.Abs(samples.ShortBuffer[i] / 32768f));
        }
        return peak;
    }

    private void UpdateRecordingState(RecordingState recordingState)
    {
        _recordingState = recordingState;
        StateUpdated?.Invoke(this, new AudioRecorderStateUpdateEventArgs { State = State });
    }
}
