/*
 * Records the screen and optional system and microphone audio into buffers bounded by a keep
 * period, then writes a motion-JPEG video and WAV files from them on finish. A volatile state
 * field drives everything: the public methods change it, and a capture loop on a pool thread
 * checks it after each blocking step and exits when it is no longer Recording. Pause, finish and
 * cancel set the state first and then await the loop's task before they touch the writer or the
 * audio. Volume and state events from the audio recorders update two sound-level properties, which
 * raise PropertyChanged. Finishing or cancelling returns the recorder to Initial, so the same
 * instance can start again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;
using Velretra.VelretraGIF.UI.Capture.MicSound;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    class AutoRecorder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged == null) return;
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Pausing and Paused count as recording, but Finalizing and Cancelling do not, even while
        /// they still await the loop and the audio.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return _currentState == State.Recording || _currentState == State.Paused || _currentState == State.Pausing;
            }
        }

        private SoundLevel _systemSoundLevel = SoundLevel.Disabled.Instance;
        public SoundLevel SystemSoundLevel
        {
            get
            {
                return _systemSoundLevel;
            }
            private set
            {
                // Setting the same instance again raises nothing, so repeated volume events that
                // pick the same shared instance cause no notification.
                if (_systemSoundLevel == value) return;
                _systemSoundLevel = value;
                OnPropertyChanged(nameof(SystemSoundLevel));
            }
        }

        private SoundLevel _micSoundLevel = SoundLevel.Disabled.Instance;
        public SoundLevel MicSoundLevel
        {
            get
            {
                return _micSoundLevel;
            }
            private set
            {
                if (_micSoundLevel == value) return;
                _micSoundLevel = value;
                OnPropertyChanged(nameof(MicSoundLevel));
            }
        }

        private readonly IScreenCapturer _screenCapturer;
        private readonly MotionJpegWriter _motionJpegWriter;
        private readonly IPathProvider _pathProvider;
        private readonly AggregateAudioRecorder<IAudioBufferStream> _audioRecorder;
        /// <summary>
        /// The same period sizes the video buffer, each audio buffer stream, and how far back the
        /// audio is kept when finishing.
        /// </summary>
        private readonly TimeSpan _keepRecordingPeriod;

        private readonly bool _drawWatermark;

        /// <summary>
        /// Volatile because the capture loop reads the state on a pool thread while callers write
        /// it from another thread.
        /// </summary>
        private volatile State _currentState;
        /// <summary>
        /// Transitions: Initial to Recording on start; Recording to Pausing to Paused and back to
        /// Recording; Recording, Pausing or Paused to Finalizing or Cancelling, then back to
        /// Initial through Reset.
        /// </summary>
        private enum State
        {
            Initial,
            Recording,
            Paused,
            Pausing,
            Cancelling,
            Finalizing,
        }

        private CaptureArea _captureArea;
        private string _motionJpegPath;

        private volatile int _frameCount;
        private Task _loopTask;

        /// <summary>
        /// A new stream is created on each start and handed to the writer; finishing reads its
        /// first buffer timestamp and its ElapsedTime.
        /// </summary>
        private LimitedDurationBufferStream<TimeBuffer> _bufferStream;

        public AutoRecorder(IScreenCapturer screenCapturer, MotionJpegWriter motionJpegWriter, IPathProvider pathProvider, TimeSpan keepRecordingPeriod, bool drawWatermark)
        {
            _screenCapturer = screenCapturer;
            _motionJpegWriter = motionJpegWriter;
            _pathProvider = pathProvider;
            _audioRecorder = new AggregateAudioRecorder<IAudioBufferStream>();
            _keepRecordingPeriod = keepRecordingPeriod;
            _drawWatermark = drawWatermark;

            _currentState = State.Initial;
        }

        /// <summary>
        /// Each dictionary entry adds one recorder, and its value means unmuted. An unknown key
        /// throws while the state is still Initial, after earlier entries have already been added.
        /// </summary>
        public void StartRecording(CaptureArea area, Dictionary<AudioSource, bool> recordAudioSources, MicSoundDevice selectedMicDevice = null)
        {
            if (_currentState != State.Initial)
            {
                throw new InvalidOperationException("Current state is not initial");
            }

            // Drops the recorders from the previous session before new ones are added.
            _audioRecorder.ClearAllAudioRecorders();
            foreach (var audioSource in recordAudioSources)
            {
                switch (audioSource.Key)
                {
                    case AudioSource.System:
                        {
                            var systemAudioRecorder = new AudioRecorder<IAudioBufferStream>((waveFormat, source) => new RawAudioLimitedDurationBufferStream(_keepRecordingPeriod, waveFormat, source));
                            // A false value still adds the recorder, muted, so
                            // UpdateAudioRecordingState can unmute it later.
                            systemAudioRecorder.SetMuted(!audioSource.Value);
                            this.SystemSoundLevel = SoundLevel.Low.Instance;
                            systemAudioRecorder.CurrentSoundVolumeChanged += (s, e) =>
                            {
                                // Once Unavailable, volume events no longer overwrite the level,
                                // so the error stays until the next start resets it to Low. A
                                // volume of 0.01 gives High and 0.003 gives Low.
                                if (this.SystemSoundLevel is SoundLevel.Unavailable) return;

                                if (e.Volume > 0.005)
                                {
                                    this.SystemSoundLevel = SoundLevel.High.Instance;
                                }
                                else
                                {
                                    this.SystemSoundLevel = SoundLevel.Low.Instance;
                                }
                            };
                            systemAudioRecorder.StateUpdated += (s, e) =>
                            {
                                if (e.State.RecordingState is RecordingState.Unavailable unavailable)
                                {
                                    this.SystemSoundLevel = new SoundLevel.Unavailable(unavailable.Error);
                                }
                            };
                            _audioRecorder.AddAudioRecorder(systemAudioRecorder);
                            break;
                        }
                    case AudioSource.Mic:
                        {
                            // With no selected device, null is passed as the device number and the
                            // choice is left to MicRecorder.
                            var micRecorder = new MicRecorder<IAudioBufferStream>((waveFormat, source) => new RawAudioLimitedDurationBufferStream(_keepRecordingPeriod, waveFormat, source), selectedMicDevice?.DeviceNumber);
                            micRecorder.SetMuted(!audioSource.Value);
                            this.MicSoundLevel = SoundLevel.Low.Instance;
                            micRecorder.CurrentSoundVolumeChanged += (s, e) =>
                            {
                                if (this.MicSoundLevel is SoundLevel.Unavailable) return;

                                if (e.Volume > 0.005)
                                {
                                    this.MicSoundLevel = SoundLevel.High.Instance;
                                }
                                else
                                {
                                    this.MicSoundLevel = SoundLevel.Low.Instance;
                                }
                            };
                            micRecorder.StateUpdated += (s, e) =>
                            {
                                if (e.State.RecordingState is RecordingState.Unavailable unavailable)
                                {
                                    this.MicSoundLevel = new SoundLevel.Unavailable(unavailable.Error);
                                }
                            };
                            _audioRecorder.AddAudioRecorder(micRecorder);
                            break;
                        }
                    default:
                        throw new ArgumentException($"Unsupported source : {audioSource.Key}");
                }
            }

            _captureArea = area;

            // The buffer stream must exist before the writer starts, and the writer keeps this
            // same instance, whose ElapsedTime finishing reads later.
            _bufferStream = new LimitedDurationBufferStream<TimeBuffer>(_keepRecordingPeriod);
            _motionJpegWriter.StartWriting(this._bufferStream);

            _audioRecorder.StartRecording();
            // Set before RunWriteLoop, because the loop exits at once unless the state is
            // Recording.
            _currentState = State.Recording;

            // The loop is async void, so this completion source is the only way to await it;
            // _loopTask is replaced on every start and resume.
            var loopTcs = new TaskCompletionSource<bool>();
            RunWriteLoop(loopTcs);
            _loopTask = loopTcs.Task;
        }

        /// <summary>
        /// The loop sees Pausing at its next check and ends; callers must await this, because
        /// ResumeRecording throws while the state is still Pausing.
        /// </summary>
        public async Task PauseRecording()
        {
            if (_currentState != State.Recording)
            {
                throw new InvalidOperationException("Current state is not recording");
            }

            _currentState = State.Pausing;
            await _loopTask;
            _currentState = State.Paused;
        }

        /// <summary>
        /// Starts a fresh loop over the same area; the writer and the buffer stream carry on from
        /// where they were.
        /// </summary>
        public void ResumeRecording()
        {
            if (_currentState != State.Paused)
            {
                throw new InvalidOperationException("Current state is not paused");
            }
            _currentState = State.Recording;

            var loopTcs = new TaskCompletionSource<bool>();
            RunWriteLoop(loopTcs);
            _loopTask = loopTcs.Task;
        }

        public async Task<RecordedVideo> FinishRecordingAsync(IProgress<int> progress)
        {
            if (_currentState != State.Recording && _currentState != State.Pausing && _currentState != State.Paused)
            {
                throw new InvalidOperationException("FinishRecordingAsync can only be called when state is recording, pausing or paused");
            }
            _currentState = State.Finalizing;

            // Taken before the audio stops, so the trim window is measured from the moment
            // finishing began.
            var audioStopTimestamp = PerformanceCounterUtil.GetElapsed();

            // The video buffer is still untouched here, so its first timestamp can be peeked
            // before the audio is stopped and written.
            var audioRecordingInfo = await StopAudioRecording(CalculateAudioStartTimestamp(audioStopTimestamp));
            // The loop ends at its next state check after Finalizing is set; any frame in progress
            // finishes first.
            await _loopTask;

            var motionJpegWritingResult = await _motionJpegWriter.FinishWriting(_bufferStream.ElapsedTime);

            // Progress goes straight to 100 once writing is done; no values in between are
            // reported.
            progress.Report(100);
            var recordedVideo = new RecordedVideo(VideoEncodingFormat.MotionJpeg, motionJpegWritingResult.VideoPath, _captureArea.Width, _captureArea.Height, _captureArea.Scale, motionJpegWritingResult.ElapsedTime, motionJpegWritingResult.Fps, audioRecordingInfo.SystemAudioFilePath, audioRecordingInfo.MicAudioFilePath);

            Reset();

            return recordedVideo;
        }

        /// <summary>
        /// Returns the later of (stop minus keep period) and the first video buffer's timestamp.
        /// With a keep period of 30s and a stop at 100s, a first buffer at 85s gives 85s, while one
        /// at 60s gives 70s.
        /// </summary>
        private TimeSpan CalculateAudioStartTimestamp(TimeSpan stopTimestamp)
        {
            var expectedStartTimestamp = stopTimestamp - this._keepRecordingPeriod;
            var firstBufferTimestamp = this._bufferStream.PeekNextBuffer().Timestamp;

            if (expectedStartTimestamp < firstBufferTimestamp)
                return firstBufferTimestamp;
            else
                return expectedStartTimestamp;
        }

        private async Task<AudioRecordingResult> StopAudioRecording(TimeSpan audioStartTimestamp)
        {
            // Null results are dropped; ToList copies the list, so FindAll then filters a separate
            // list.
            var audioBufferStreams = (await _audioRecorder.StopRecording())
                .Where(x => x != null)
                .ToList(); // Also copy

            // Exclude empty buffer
            audioBufferStreams = audioBufferStreams.FindAll(stream => stream.BufferCount > 0L);

            string systemAudioFilePath = null;
            string micAudioFilePath = null;

            await Task.Run(() =>
            {
                // Thrown inside Task.Run, so it surfaces through the await below.
                if (audioBufferStreams.Count >= 3)
                    throw new ArgumentException("Max audio source count is 2");

                foreach (var audioBufferStream in audioBufferStreams)
                {
                    // Each stream gets its own temp path; for the mic, a path such as x.wav
                    // becomes x_mic.wav.
                    var tempFilePath = _pathProvider.GetTempFilePath("wav");

                    switch (audioBufferStream.AudioSource)
                    {
                        case AudioSource.System:
                            systemAudioFilePath = tempFilePath;
                            break;
                        case AudioSource.Mic:
                            tempFilePath = tempFilePath.Replace(".wav", "_mic.wav");
                            micAudioFilePath = tempFilePath;
                            break;
                        default:
                            throw new ArgumentException($"Unsupported audio source ; {audioBufferStream.AudioSource}");
                    }

                    using (var rawStream = new MemoryStream())
                    {
                        bool headerSkipped = false;

                        var currentWaveFormat = audioBufferStream.WaveFormat;

                        while (audioBufferStream.HasNextBuffer)
                        {
                            var buffer = audioBufferStream.GetNextBuffer();

                            // Audio older than the start timestamp is dropped, so audio and video
                            // cover the same window.
                            if (buffer.Timestamp < audioStartTimestamp)
                            {
                                continue;
                            }

                            // Silence is written once, before the first kept buffer, to fill the
                            // gap between the start timestamp and that buffer.
                            if (!headerSkipped)
                            {
                                // Write blank data to skip frontal buffer
                                var audioStartDiff = buffer.Timestamp - audioStartTimestamp;

                                if (audioStartDiff.TotalSeconds >= 0)
                                {
                                    // The cast truncates before the division, and the result is
                                    // rounded down to whole frames. At 176400 bytes per second, a
                                    // BlockAlign of 4 and a gap of 0.0101s, 1781.64 becomes 1781,
                                    // then 445 frames, which is 1780 bytes.
                                    int blankDataByteCount = (int)(currentWaveFormat.AverageBytesPerSecond * audioStartDiff.TotalSeconds) / currentWaveFormat.BlockAlign * currentWaveFormat.BlockAlign; // 少数だしまあええやろ
                                    var blankData = new byte[blankDataByteCount];
                                    rawStream.Write(blankData, 0, blankDataByteCount);
                                }
                                headerSkipped = true;
                            }

                            rawStream.Write(buffer.Data, 0, buffer.Data.Length);
                        }

                        // Rewound so the converter reads from the start of the collected data.
                        rawStream.Position = 0;

                        var channelConverter = new ChannelConverter();
                        // From here the converter's WaveFormat, not the recorded one, sets the
                        // file header and the read size.
                        var waveProvider = channelConverter.CreateStereoWaveProvider(rawStream, audioBufferStream.WaveFormat);

                        const int framesPerRead = 1000;

                        // Reads stay whole frames; with a BlockAlign of 4, each read is 4000
                        // bytes.
                        int bufferSize = waveProvider.WaveFormat.BlockAlign * framesPerRead;

                        var buf = new byte[bufferSize];
                        // NAudio's WaveFileWriter fixes the header lengths when it is disposed, so
                        // the file is complete only after this using block.
                        using (var writer = new WaveFileWriter(tempFilePath, waveProvider.WaveFormat))
                        {
                            while (true)
                            {
                                var read = waveProvider.Read(buf, 0, bufferSize);
                                if (read == 0)
                                    break;

                                writer.Write(buf, 0, read);
                            }
                        }

                    }
                }
            });

            // A path stays null for any source that had no stream or no buffers.
            return new AudioRecordingResult(systemAudioFilePath, micAudioFilePath);
        }

        public async Task CancelRecording()
        {
            if (_currentState != State.Recording && _currentState != State.Pausing && _currentState != State.Paused)
            {
                throw new InvalidOperationException("CancelRecording can only be called when state is recording, pausing or paused");
            }
            _currentState = State.Cancelling;

            await _loopTask;

            // Audio may already be stopped, so StopRecording is called only if some recorder is
            // still running.
            if (_audioRecorder.IsRecordingAny)
            {
                await _audioRecorder.StopRecording();
            }

            await _motionJpegWriter.CancelWriting();

            if (_motionJpegPath != null)
            {
                try
                {
                    // Delete failures are swallowed so that cancelling still reaches Reset.
                    File.Delete(_motionJpegPath);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            Reset();
        }

        /// <summary>
        /// Leaves _bufferStream and the audio recorders in place; the next StartRecording replaces
        /// them.
        /// </summary>
        private void Reset()
        {
            _motionJpegPath = null;
            _captureArea = null;
            _currentState = State.Initial;
        }

        /// <summary>
        /// This is async void, so it is not awaited. Callers wait on the TaskCompletionSource,
        /// which completes true or false; a frame that failed is not rethrown here, where nothing
        /// could catch it, but fails FinishWriting.
        /// </summary>
        private async void RunWriteLoop(TaskCompletionSource<bool> tcs)
        {
            // Copied to a local so the loop keeps its area even after Reset nulls the field.
            var area = _captureArea;

            var task = Task.Run(() =>
            {
                // One bitmap is reused for every frame; waiting on AddFrameAsync before the next
                // capture keeps the writer from seeing a half-overwritten frame.
                using (var bitmap = new Bitmap(area.Width, area.Height))
                {
                    while (_currentState == State.Recording)
                    {
                        var frameStartAt = DateTime.Now;

                        try
                        {
                            // A failed capture sleeps 100ms and retries, with the loop condition
                            // checked again first.
                            _screenCapturer.CaptureScreenAsync(area, bitmap, true, _drawWatermark).Wait();
                        }
                        catch (Exception)
                        {
                            // ignored
                            Thread.Sleep(100);
                            continue;
                        }

                        // Checked after each blocking step, so a stop during a capture or write
                        // adds no further frame.
                        if (_currentState != State.Recording)
                        {
                            return;
                        }

                        _motionJpegWriter.AddFrameAsync(bitmap).Wait();

                        if (_currentState != State.Recording)
                        {
                            return;
                        }

                        // Paces the loop to 25 fps, which is 40ms per frame. If capture and write
                        // took 15ms, it sleeps 25ms; if they took 50ms, it does not sleep.
                        var elapsedTime = DateTime.Now - frameStartAt;

                        // 今くらいが結構速いマシンでギリッギリで綺麗に動くくらい
                        var fps = 25d;
                        var waitTimeSpan = TimeSpan.FromSeconds(1d / fps);
                        if (waitTimeSpan > elapsedTime)
                        {
                            Thread.Sleep(waitTimeSpan - elapsedTime);
                            if (_currentState != State.Recording)
                            {
                                return;
                            }
                        }
                        _frameCount++;
                    }
                }
            });


            try
            {
                // Only SetResult is used, so awaiting _loopTask in pause, finish or cancel never
                // throws.
                await task;
                tcs.SetResult(true);
            }
            catch (Exception)
            {
                tcs.SetResult(false);
            }
        }

        /// <summary>
        /// True means unmuted; only sources whose recorders were added at start are affected.
        /// </summary>
        public void UpdateAudioRecordingState(Dictionary<AudioSource, bool> audioRecordingStates)
        {
            foreach (var s in audioRecordingStates)
            {
                var source = s.Key;
                var muted = !s.Value;
                this._audioRecorder.SetMuted(source, muted);
            }
        }
    }
}
