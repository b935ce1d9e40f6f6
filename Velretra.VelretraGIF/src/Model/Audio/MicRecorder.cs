/*
 * Captures microphone audio through NAudio's WaveInEvent and forwards each captured chunk, stamped
 * with the elapsed time, into a sink that a factory builds once per recording session. Callers go
 * StartRecording, then optionally PauseRecording, ResumeRecording, SetMuted or ChangeDevice, then
 * StopRecording, which waits for the device's RecordingStopped callback, finalizes the sink and
 * hands it back. The DataAvailable and RecordingStopped callbacks can run off the caller's thread,
 * so the shared fields are volatile. Muting writes zero-filled chunks of the same length instead
 * of skipping them. Every state or mute change raises StateUpdated with a fresh snapshot.
 */
using System;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio
{
    public class MicRecorder<T> : IAudioRecorder<T>, IDisposable
        where T : class, IBufferSink<TimeBuffer>
    {
        /// <summary>
        /// Called once in each StartRecording with the device's WaveFormat and AudioSource.Mic. The
        /// result receives every chunk of that session and is returned by StopRecording.
        /// </summary>
        private readonly Func<WaveFormat, AudioSource, T> _audioBufferStreamFactory;

        /// <summary>
        /// Also read from the device callback. Recording and Paused both count as an active session
        /// here and in IsRecording.
        /// </summary>
        private volatile RecordingState _recordingState = RecordingState.Stopped.Instance;

        /// <summary>
        /// Null selects the default WaveInEvent device.
        /// </summary>
        private int? _deviceNumber;

        private volatile WaveInEvent _waveInEvent;

        /// <summary>
        /// Tells whether the device has really been started. It can be false while the state is
        /// Recording, when the session began muted. The RecordingStopped handler clears it.
        /// </summary>
        private volatile bool _isRecordingStarted;

        /// <summary>
        /// Non-null only while a stop is being awaited. The RecordingStopped handler completes it.
        /// </summary>
        private volatile TaskCompletionSource<bool> _recordingStoppedSource;

        private volatile T _bufferStream;

        /// <summary>
        /// Set once the device format is 16-bit PCM, the only layout the peak calculation reads.
        /// </summary>
        private volatile bool _isVolumeCalculationSupported;

        private volatile bool _isMuted;

        private volatile bool _isRecordedAny;

        /// <summary>
        /// Set by any callback data, even while paused or muted. The written flag below is set only
        /// by unmuted data passed to the sink while Recording.
        /// </summary>
        private volatile bool _hasReceivedAudioData;
        private volatile bool _hasWrittenAudioData;
        public bool IsRecording
        {
            get
            {
                if (!(_recordingState is RecordingState.Recording))
                {
                    return _recordingState is RecordingState.Paused;
                }

                return true;
            }
        }

        public event EventHandler<VolumeEventArgs> CurrentSoundVolumeChanged;

        public bool HasReceivedAudioData => _hasReceivedAudioData;
        public bool HasWrittenAudioData => _hasWrittenAudioData;

        /// <summary>
        /// Builds a new snapshot on each read, so later changes don't alter a snapshot already
        /// handed out.
        /// </summary>
        public AudioRecorderState State => new AudioRecorderState
        {
            RecordingState = _recordingState,
            IsMuted = _isMuted
        };

        public event EventHandler<AudioRecorderStateUpdateEventArgs> StateUpdated;

        /// <summary>
        /// Only stores its arguments. No device is opened until StartRecording.
        /// </summary>
        public MicRecorder(Func<WaveFormat, AudioSource, T> audioBufferStreamFactory, int? deviceNumber = default)
        {
            _audioBufferStreamFactory = audioBufferStreamFactory;
            _deviceNumber = deviceNumber;
        }

        /// <summary>
        /// Releases only the device. The sink is finalized by StopRecording, not here.
        /// </summary>
        public void Dispose()
        {
            _waveInEvent?.Dispose();
        }

        /// <summary>
        /// Only a Stopped recorder starts. After a failure the state is Unavailable, and
        /// StopRecording must reset it to Stopped before a new start.
        /// </summary>
        public void StartRecording()
        {
            if (!(_recordingState is RecordingState.Stopped))
            {
                return;
            }

            _isRecordedAny = false;
            _hasReceivedAudioData = false;
            _hasWrittenAudioData = false;
            _waveInEvent = (_deviceNumber == null) ? new WaveInEvent() : new WaveInEvent { DeviceNumber = _deviceNumber.Value };
            var waveFormat = _waveInEvent.WaveFormat;
            // Enables volume metering for 16-bit PCM, e.g. the WaveInEvent default format.
            if (waveFormat.Encoding == WaveFormatEncoding.Pcm && waveFormat.BitsPerSample == 16)
            {
                _isVolumeCalculationSupported = true;
            }

            _bufferStream = _audioBufferStreamFactory(waveFormat, AudioSource.Mic);

            _waveInEvent.DataAvailable += WaveInEventOnDataAvailable;
            // Also runs when the device stops on its own. In that case no stop is pending, so the
            // null check skips completion.
            _waveInEvent.RecordingStopped += (s, a) => { _isRecordingStarted = false; _recordingStoppedSource?.SetResult(true); };

            // When muted at start, the device is opened but not started; SetMuted(false) starts it
            // later, tracked by _isRecordingStarted.
            if (!_isMuted)
            {
                try
                {
                    _waveInEvent.StartRecording();
                    _isRecordingStarted = true;
                }
                catch (Exception ex)
                {
                    // The sink created above stays in _bufferStream, so a later StopRecording
                    // still finalizes and returns it.
                    Console.WriteLine($"_waveInEvent.StartRecording failed : {ex}");

                    _waveInEvent?.Dispose();
                    _waveInEvent = null;
                    _isRecordingStarted = false;

                    var exception = new AudioRecordingException("[MicRecorder] _waveInEvent.StartRecording failed", ex);
                    UpdateRecordingState(new RecordingState.Unavailable(exception));

                    return;
                }
            }

            // Reached even when muted and the device was not started, so the session counts as
            // active.
            UpdateRecordingState(RecordingState.Recording.Instance);
        }

        /// <summary>
        /// Pausing leaves the device running. Callbacks keep metering, but their chunks are
        /// dropped.
        /// </summary>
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
                UpdateRecordingState(RecordingState.Recording.Instance);
            }
        }

        /// <summary>
        /// When Stopped, only the flag is stored, and StartRecording honors it. In an active
        /// session, unmuting starts a device that was left unstarted because the session began
        /// muted.
        /// </summary>
        public void SetMuted(bool isMuted)
        {
            if (_recordingState is RecordingState.Unavailable)
            {
                return;
            }

            if (_recordingState is RecordingState.Recording || _recordingState is RecordingState.Paused)
            {
                if (!_isRecordingStarted && !isMuted)
                {
                    try
                    {
                        _waveInEvent.StartRecording();
                        _isRecordingStarted = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"_waveInEvent.StartRecording failed : {ex}");

                        _waveInEvent?.Dispose();
                        _waveInEvent = null;
                        _isRecordingStarted = false;

                        var exception = new AudioRecordingException("[MicRecorder] _waveInEvent.StartRecording failed", ex);
                        UpdateRecordingState(new RecordingState.Unavailable(exception));

                        return;
                    }
                }
            }

            UpdateMuted(isMuted);
        }

        /// <summary>
        /// If StartRecording never created a sink, this returns null. Waiting is skipped when the
        /// device isn't running, because no RecordingStopped would arrive.
        /// </summary>
        public async Task<T> StopRecording()
        {
            if (_recordingState is RecordingState.Recording || _recordingState is RecordingState.Paused)
            {
                if (_isRecordingStarted)
                {
                    // The source must exist before StopRecording is called, because the
                    // RecordingStopped handler completes it and that callback can arrive before
                    // the await. A device that stopped on its own has already cleared the flag.
                    _recordingStoppedSource = new TaskCompletionSource<bool>();
                    _waveInEvent.StopRecording();
                    await _recordingStoppedSource.Task;

                    _recordingStoppedSource = null;
                    _isRecordingStarted = false;
                }
            }

            _waveInEvent?.Dispose();
            _waveInEvent = null;

            // Detaches the sink so the recorder keeps no reference to it. The caller owns the
            // returned object.
            var bufferStream = _bufferStream;
            _bufferStream = null;
            if (bufferStream != null)
            {
                await bufferStream.Finalize();
            }
            UpdateRecordingState(RecordingState.Stopped.Instance);

            return bufferStream;
        }

        /// <summary>
        /// The existing sink is kept. When no session is active, only the number is stored for the
        /// next StartRecording.
        /// </summary>
        public async Task ChangeDevice(int? newDeviceNumber)
        {
            if (_deviceNumber == newDeviceNumber)
            {
                return;
            }

            var wasRecording =
                _recordingState is RecordingState.Recording ||
                _recordingState is RecordingState.Paused;
            var wasMuted = _isMuted;

            // Errors while tearing down the old device are swallowed. The finally block nulls the
            // field either way, so a new device can be opened.
            if (_waveInEvent != null)
            {
                try
                {
                    if (_isRecordingStarted)
                    {
                        _recordingStoppedSource = new TaskCompletionSource<bool>();
                        _waveInEvent.StopRecording();
                        await _recordingStoppedSource.Task;

                        _recordingStoppedSource = null;
                        _isRecordingStarted = false;
                    }

                    // Unsubscribing keeps late callbacks from the old device out of the sink.
                    _waveInEvent.DataAvailable -= WaveInEventOnDataAvailable;
                    _waveInEvent.Dispose();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _waveInEvent = null;
                }
            }

            _deviceNumber = newDeviceNumber;

            if (wasRecording)
            {
                try
                {
                    // Reopens with the mute state captured before teardown, leaving the device
                    // unstarted if muted, as StartRecording does.
                    _waveInEvent = (newDeviceNumber == null) ? new WaveInEvent() : new WaveInEvent { DeviceNumber = newDeviceNumber.Value };
                    var waveFormat = _waveInEvent.WaveFormat;
                    if (waveFormat.Encoding == WaveFormatEncoding.Pcm && waveFormat.BitsPerSample == 16)
                    {
                        _isVolumeCalculationSupported = true;
                    }

                    _waveInEvent.DataAvailable += WaveInEventOnDataAvailable;
                    _waveInEvent.RecordingStopped += (s, a) => { _isRecordingStarted = false; _recordingStoppedSource?.SetResult(true); };

                    if (!wasMuted)
                    {
                        _waveInEvent.StartRecording();
                        _isRecordingStarted = true;
                    }
                }
                catch (Exception ex)
                {
                    _waveInEvent?.Dispose();
                    _waveInEvent = null;
                    _isRecordingStarted = false;

                    var exception = new AudioRecordingException($"[MicRecorder] Failed to start recording on new device {newDeviceNumber}", ex);
                    UpdateRecordingState(new RecordingState.Unavailable(exception));
                }
            }
        }

        /// <summary>
        /// Runs on the device callback thread. Metering comes before the state check, so volume
        /// events still fire while paused or muted.
        /// </summary>
        private void WaveInEventOnDataAvailable(object sender, WaveInEventArgs e)
        {
            if (!_hasReceivedAudioData)
            {
                _hasReceivedAudioData = true;
            }

            if (_isVolumeCalculationSupported)
            {
                var volume = 0f;
                var waveBuffer = new WaveBuffer(e.Buffer);
                // Reads BytesRecorded / 2 signed 16-bit samples and keeps the largest absolute
                // value. For example, 3200 bytes give 1600 samples. Dividing by 32768 maps -32768
                // to 1.0 and 16384 to 0.5.
                for (var i = 0; i < e.BytesRecorded / 2; i++)
                {
                    var sample = waveBuffer.ShortBuffer[i] / 32768f;
                    if (sample < 0f)
                    {
                        sample = -sample;
                    }
                    if (sample > volume)
                    {
                        volume = sample;
                    }
                }
                CurrentSoundVolumeChanged?.Invoke(this, new VolumeEventArgs(volume));
            }

            // Only Recording writes to the sink. Paused chunks are discarded, not buffered.
            if (!(_recordingState is RecordingState.Recording))
            {
                return;
            }

            // A muted chunk keeps its length but stays all zeros, so the sink's timeline has no
            // gap.
            var buffer = new byte[e.BytesRecorded];
            if (!_isMuted)
            {
                Array.Copy(e.Buffer, 0, buffer, 0, e.BytesRecorded);
                _isRecordedAny = true;

                if (!_hasWrittenAudioData)
                {
                    _hasWrittenAudioData = true;
                }
            }

            // Stamped on arrival, not from a position within the stream.
            var elapsed = PerformanceCounterUtil.GetElapsed();
            _bufferStream.AddBuffer(new TimeBuffer(elapsed, buffer));
        }

        /// <summary>
        /// The field is written before StateUpdated is raised, so handlers reading State see the
        /// new value.
        /// </summary>
        private void UpdateRecordingState(RecordingState recordingState)
        {
            _recordingState = recordingState;

            StateUpdated?.Invoke(
                this,
                new AudioRecorderStateUpdateEventArgs
                {
                    State = State
                }
            );
        }

        private void UpdateMuted(bool isMuted)
        {
            _isMuted = isMuted;

            StateUpdated?.Invoke(
                this,
                new AudioRecorderStateUpdateEventArgs
                {
                    State = State
                }
            );
        }
    }
}
