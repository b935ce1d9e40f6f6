/*
 * Runs one replay capture from start to finish. It records the screen, with optional system and
 * mic audio, until told to finish or cancel, converts the Motion JPEG output to MP4 and the audio
 * to MP3, uploads the result and sends it to capture history. RecordOnce drives the sequence and
 * owns a CancellationTokenSource that exists only while a cycle runs; FinishRecording,
 * CancelCurrentRecording and Dispose act on that cycle from outside. Two auto-reset events link UI
 * actions to the recording loop: audio toggles wake it to resend audio states, and FinishRecording
 * ends its wait. Reactive properties publish status, progress and sound levels, and RecordOnce's
 * finally block attempts to delete temporary files.
 */
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Capture.MicSound;
using Velretra.Model;
using Nito.AsyncEx;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    /// <summary>
    /// 自動録画の1回分の録画・エンコード・アップロードを管理するクラスです。
    /// </summary>
    public sealed class AutoRecordingSession : IDisposable
    {
        /// <summary>
        /// AutoRecordingSessionが外部公開する録画状態です。
        /// </summary>
        public enum RecordingStatus
        {
            /// <summary>
            /// Session生成直後または録画サイクル終了後の準備前状態です。
            /// </summary>
            Init,

            /// <summary>
            /// 録画開始準備中状態です。
            /// </summary>
            Preparing,

            /// <summary>
            /// 実画面や音声を録画している状態です。
            /// </summary>
            Recording,

            /// <summary>
            /// 録画済みファイルの変換とアップロードを行っている状態です。
            /// </summary>
            EncodingAndUploading,
        }

        /// <summary>
        /// Upper bounds handed to VideoSizeCalculator when choosing the MP4 output size.
        /// </summary>
        private static readonly int MaxVideoWidth = 1920;
        private static readonly int MaxVideoHeight = 1080;
        /// <summary>
        /// Bit rate passed to the audio encoder for every MP3 track made in EncodeToMp4Async.
        /// </summary>
        private static readonly int Mp3BitRate = 256;
        /// <summary>
        /// Fallback duration when the stored replay duration is missing or not positive: 30 seconds
        /// plus the extra recording duration.
        /// </summary>
        private static readonly TimeSpan RecordingDuration = TimeSpan.FromSeconds(30) + GifConstants.ExtraRecordingDuratoin;
        /// <summary>
        /// Duration for FreeFeature availability, which ignores the stored setting: 7 seconds plus
        /// the same extra.
        /// </summary>
        private static readonly TimeSpan RecordingDurationForFreeUser = TimeSpan.FromSeconds(7) + GifConstants.ExtraRecordingDuratoin;

        private readonly IApiClient _apiClient;
        private readonly AutoRecorderFactory _autoRecorderFactory;
        /// <summary>
        /// Set only by FinishRecording while Status is Recording. Being auto-reset, a Set with no
        /// waiter stays pending and ends the next wait at once.
        /// </summary>
        private readonly AsyncAutoResetEvent _doneEvent = new AsyncAutoResetEvent();
        private readonly IErrorCollectService _errorCollectService;
        /// <summary>
        /// Signalled by both toggles to wake the recording loop so it sends the changed audio
        /// states to the recorder.
        /// </summary>
        private readonly AsyncAutoResetEvent _recordingAudioStatesUpdatedEvent = new AsyncAutoResetEvent();
        private readonly CaptureHistorySender _captureHistorySender;
        private readonly bool _isTeams;
        private readonly AppLaunchOrigin _launchOrigin;
        private readonly IMetadataService _metadataService;
        private readonly ISettingStore _settingStore;
        private readonly IVideoEncoder _videoEncoder;
        private readonly IAudioEncoder _audioEncoder;
        private readonly MicSoundDeviceFinder _micSoundDeviceFinder;
        /// <summary>
        /// Non-null only while RecordOnce runs. RecordOnce's guard uses it to refuse a second
        /// concurrent cycle, and EnsureNotCanceled and the upload call read its token.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// 現在の自動録画設定上録音するオーディオソースの状態を記録します。
        /// </summary>
        private readonly Dictionary<AudioSource, bool> _recordingAudioStates;

        public bool IsTeams => _isTeams;
        /// <summary>
        /// Reset to 0 at the start of each cycle and fed by ReplayProgress's callback;
        /// DistinctUntilChanged suppresses repeated equal values.
        /// </summary>
        public ReactiveProperty<int> Progress { get; } = new ReactiveProperty<int>(0, ReactivePropertyMode.DistinctUntilChanged);

        /// <summary>
        /// Within one cycle it moves Init, Preparing, Recording, EncodingAndUploading, then back to
        /// Init in RecordOnce's finally block.
        /// </summary>
        public ReactiveProperty<RecordingStatus> Status { get; } = new ReactiveProperty<RecordingStatus>(RecordingStatus.Init, ReactivePropertyMode.DistinctUntilChanged);

        /// <summary>
        /// Starts Disabled and holds the recorder's live level only while system audio is enabled
        /// and recording.
        /// </summary>
        public ReactiveProperty<SoundLevel> SystemSoundLevel { get; } = new ReactiveProperty<SoundLevel>(SoundLevel.Disabled.Instance,
            ReactivePropertyMode.DistinctUntilChanged);

        public ReactiveProperty<SoundLevel> MicSoundLevel { get; } = new ReactiveProperty<SoundLevel>(SoundLevel.Disabled.Instance,
            ReactivePropertyMode.DistinctUntilChanged);

        /// <summary>
        /// リプレイを録画してアップロードするセッションを作成します。
        /// </summary>
        public AutoRecordingSession(
            AutoRecorderFactory autoRecorderFactory,
            ISettingStore settingStore,
            IVideoEncoder videoEncoder,
            IAudioEncoder audioEncoder,
            IApiClient apiClient,
            IMetadataService metadataService,
            IErrorCollectService errorCollectService,
            CaptureHistorySender captureHistorySender,
            bool isTeams,
            AppLaunchOrigin launchOrigin,
            bool? recordSystemAudioOverride,
            bool? recordMicAudioOverride,
            MicSoundDeviceFinder micSoundDeviceFinder = null)
        {
            _autoRecorderFactory = autoRecorderFactory;
            _settingStore = settingStore;
            _videoEncoder = videoEncoder;
            _audioEncoder = audioEncoder;
            _apiClient = apiClient;
            _metadataService = metadataService;
            _errorCollectService = errorCollectService;
            _captureHistorySender = captureHistorySender;
            _isTeams = isTeams;
            _launchOrigin = launchOrigin;
            _micSoundDeviceFinder = micSoundDeviceFinder ?? new MicSoundDeviceFinder();

            // Both keys are always present, so the indexer reads in the toggles, the loop and the
            // event handler cannot miss.
            _recordingAudioStates = new Dictionary<AudioSource, bool>
            {
                { AudioSource.System, false },
                { AudioSource.Mic, false },
            };
            // An explicit override wins over the stored setting; with no override, a missing
            // setting means off. Example: override null and stored true gives System true.
            if (recordSystemAudioOverride.HasValue)
            {
                _recordingAudioStates[AudioSource.System] = recordSystemAudioOverride.Value;
            }
            else
            {
                _recordingAudioStates[AudioSource.System] = _settingStore.LoadReplayRecordSystemAudio() ?? false;
            }

            if (recordMicAudioOverride.HasValue)
            {
                _recordingAudioStates[AudioSource.Mic] = recordMicAudioOverride.Value;
            }
            else
            {
                _recordingAudioStates[AudioSource.Mic] = _settingStore.LoadReplayRecordMicAudio() ?? false;
            }
        }

        #region Lifecycle
        /// <summary>
        /// 進行中の録画をキャンセルします。
        /// </summary>
        public void Dispose()
        {
            // Only cancels. With no cycle running the token source is null, so this does nothing.
            CancelCurrentRecording();
        }
        #endregion

        public void FinishRecording()
        {
            // Ignored outside Recording, so a press during encoding cannot leave a pending signal
            // that would end the next cycle's wait immediately.
            if (Status.Value != RecordingStatus.Recording) return;

            _doneEvent.Set();
        }

        public void CancelCurrentRecording()
        {
            // Null-conditional: with no cycle running there is nothing to cancel.
            _cancellationTokenSource?.Cancel();
        }

        public void ToggleSystemSound()
        {
            // The flipped value is persisted after the signal, so later sessions built without an
            // override start with it. If no loop is waiting, the signal stays pending and the next
            // loop resends the states once.
            _recordingAudioStates[AudioSource.System] = !_recordingAudioStates[AudioSource.System];
            _recordingAudioStatesUpdatedEvent.Set();
            _settingStore.StoreReplayRecordSystemAudio(_recordingAudioStates[AudioSource.System]);
        }

        public void ToggleMicSound()
        {
            // Same sequence as ToggleSystemSound, applied to the mic entry.
            _recordingAudioStates[AudioSource.Mic] = !_recordingAudioStates[AudioSource.Mic];
            _recordingAudioStatesUpdatedEvent.Set();
            _settingStore.StoreReplayRecordMicAudio(_recordingAudioStates[AudioSource.Mic]);
        }

        #region Recording
        /// <summary>
        /// 1回分の録画を録画から、エンコードとアップロードまで一通り行います。
        /// </summary>
        public async Task<(ImageUrl imageUrl, bool downloadTokenRemain)> RecordOnce(
            CaptureArea captureArea, InstantReplayAvailability availability)
        {
            if (_cancellationTokenSource != null)
            {
                // Thrown before the try block and before any state changes, so the running
                // session's status, progress, token source and files are left alone.
                throw new Exception("tokenSource is not null");
            }
            // State is reset only after the guard passes, so a rejected call leaves the running
            // cycle's values untouched.
            Progress.Value = 0;
            Status.Value = RecordingStatus.Preparing;

            // Computed before the token source exists, so a failure here leaves no token source
            // behind to block the next call.
            var keepRecordingPeriod = GetKeepRecordingPeriod(availability);
            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;

            RecordedVideo rawRecordedVideo = null;
            RecordedVideo video = null;
            try
            {
                Status.Value = RecordingStatus.Recording;

                // The watermark and the shorter free duration are both tied to FreeFeature
                // availability.
                var drawWatermark = availability == InstantReplayAvailability.FreeFeature;
                // The finalizing, encode and upload reporters used below come from this object,
                // and its callback writes into Progress.
                var replayProgress = new ReplayProgress(newProgress => Progress.Value = newProgress);
                rawRecordedVideo = await RecordUntilDone(captureArea, keepRecordingPeriod, drawWatermark, replayProgress.FinalizingProgress, cancellationToken);
                // Recording may return a video even when a cancel arrived during finalizing, so
                // this check stops the cycle before encoding starts.
                EnsureNotCanceled();
                // Encoding starts before the metadata request so the two overlap. The metadata
                // describes the window in the foreground after recording ends.
                var videoTask = EncodeToMp4Async(rawRecordedVideo, replayProgress.EncodeProgress, cancellationToken);
                var metaData = await _metadataService.GetForegroundWindowMetadata();
                video = await videoTask;
                // Forces the encode stage to 100 even if the encoder's last report was lower.
                replayProgress.EncodeProgress.Report(100);
                // Second check before upload; after this point cancellation reaches the upload
                // only through the token passed to the API client.
                EnsureNotCanceled();
                var (url, downloadTokenRemain) = await UploadVideoAsync(video, metaData, replayProgress.UploadProgress);
                // History receives the kept MP4 path and the current UTC time. Metadata keys
                // "app", "title" and "url" become null when missing.
                _captureHistorySender.Send(
                    isTeams: _isTeams,
                    teamName: url.TeamName,
                    HistoryCaptureType.ReplayRecording,
                    velretraUrl: url.UrlForClipboard,
                    videoFilePath: video.FilePath,
                    captureTime: DateTimeOffset.UtcNow,
                    videoDuration: video.Duration,
                    width: video.Width,
                    height: video.Height,
                    scale: video.Scale.X,
                    metadata: new CaptureMetadata(
                        metaData.TryGetValue("app", out var appName) ? appName : null,
                        metaData.TryGetValue("title", out var windowTitle) ? windowTitle : null,
                        metaData.TryGetValue("url", out var windowUrl) ? windowUrl : null));

                return (url, downloadTokenRemain);
            }
            catch (TaskCanceledException)
            {
                // A cancellation without this session's token being cancelled is reported as a
                // timeout; a requested cancel is rethrown unchanged.
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    throw new TimeoutException("Uploading video timed out");
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // The raw recording loses its video and audio files. The encoded one loses only
                // its MP3 tracks, so the MP4 file is kept. Both calls tolerate null when a step
                // failed before assignment.
                RemoveVideoAndAudioIfExist(rawRecordedVideo);
                RemoveOnlyAudioIfExist(video);
                // Disposed and cleared so the next RecordOnce passes its guard, then the status
                // returns to Init.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
                Status.Value = RecordingStatus.Init;
            }
        }
        #endregion

        /// <summary>
        /// Throws the same exception type as token cancellation, so RecordOnce's catch treats both
        /// paths alike.
        /// </summary>
        private void EnsureNotCanceled()
        {
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
        }

        /// <summary>
        /// Example: a stored 45 gives 45 seconds. A stored 0, a negative value or no value gives
        /// RecordingDuration. FreeFeature never reads the setting.
        /// </summary>
        private TimeSpan GetKeepRecordingPeriod(InstantReplayAvailability availability)
        {
            if (availability == InstantReplayAvailability.FreeFeature)
            {
                return RecordingDurationForFreeUser;
            }
            var duration = _settingStore.LoadInstantReplayRecordingDuration() ?? 0;
            return duration > 0
                ? TimeSpan.FromSeconds(duration)
                : RecordingDuration;
        }

        private async Task<RecordedVideo> RecordUntilDone(
            CaptureArea captureArea,
            TimeSpan keepRecordingPeriod,
            bool drawWatermark,
            IProgress<int> finalizingProgress,
            CancellationToken cancellationToken)
        {
            // A new recorder is made for each cycle, using the chosen period and watermark flag.
            var recorder = _autoRecorderFactory.Create(keepRecordingPeriod, drawWatermark);
            try
            {
                // Subscribed before StartRecording so level changes during start reach the
                // properties. It is removed in the finally block.
                recorder.PropertyChanged += Recorder_PropertyChanged;
                MicSoundDevice micDevice = null;
                // Uses the device whose id matches the stored one, otherwise the first found.
                // Lookup errors are swallowed and leave micDevice null, and recording goes ahead.
                if (_recordingAudioStates[AudioSource.Mic])
                {
                    try
                    {
                        var devices = _micSoundDeviceFinder.FindMicSoundDevices();
                        var selectedDeviceId = _settingStore.LoadLastMicSoundDeviceId();
                        micDevice = devices.FirstOrDefault(d => d.Id == selectedDeviceId) ?? devices.FirstOrDefault();
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
                // A copy is passed, so later toggles change the recorder's states only through
                // UpdateAudioRecordingState.
                recorder.StartRecording(captureArea, new Dictionary<AudioSource, bool>(_recordingAudioStates), micDevice);
                SystemSoundLevel.Value = _recordingAudioStates[AudioSource.System] ? recorder.SystemSoundLevel : SoundLevel.Disabled.Instance;
                MicSoundLevel.Value = _recordingAudioStates[AudioSource.Mic] ? recorder.MicSoundLevel : SoundLevel.Disabled.Instance;

                try
                {
                    // Each pass waits for either a toggle or the done signal. A fresh linked
                    // source per pass lets the finally block abandon whichever wait lost.
                    while (true)
                    {
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            var waitRecordingStateTask = _recordingAudioStatesUpdatedEvent.WaitAsync(cts.Token);
                            var waitDoneTask = _doneEvent.WaitAsync(cts.Token);
                            try
                            {
                                var completedTask = await Task.WhenAny(waitRecordingStateTask, waitDoneTask);
                                // Awaiting a cancelled task rethrows TaskCanceledException, which
                                // the catch below turns into a recorder cancel.
                                if (completedTask.IsCanceled)
                                {
                                    await completedTask;
                                }
                                // Done wins; any other completion means an audio toggle, handled
                                // below.
                                if (completedTask == waitDoneTask)
                                {
                                    break;
                                }
                                recorder.UpdateAudioRecordingState(new Dictionary<AudioSource, bool>(_recordingAudioStates));
                                SystemSoundLevel.Value = _recordingAudioStates[AudioSource.System] ? recorder.SystemSoundLevel : SoundLevel.Disabled.Instance;
                                MicSoundLevel.Value = _recordingAudioStates[AudioSource.Mic] ? recorder.MicSoundLevel : SoundLevel.Disabled.Instance;
                                continue;
                            }
                            finally
                            {
                                // Cancelling the losing wait removes it from its event. A
                                // still-pending waiter would take a later Set meant for the next
                                // pass. Both awaits only observe results and swallow errors.
                                cts.Cancel();
                                try
                                {
                                    await waitDoneTask;
                                }
                                catch (Exception)
                                {
                                    //ignore
                                }

                                try
                                {
                                    await waitRecordingStateTask;
                                }
                                catch (Exception)
                                {
                                    //ignore
                                }
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // The recorder is cancelled instead of finalized, and the exception still
                    // reaches RecordOnce.
                    await recorder.CancelRecording();
                    throw;
                }

                // Set before finalizing, so FinishRecording calls from here on are ignored.
                Status.Value = RecordingStatus.EncodingAndUploading;

                return await recorder.FinishRecordingAsync(finalizingProgress);
            }
            catch (TaskCanceledException)
            {
                // Cancellation is rethrown without an error report; every other failure is sent to
                // error collection first.
                throw;
            }
            catch (Exception e)
            {
                await _errorCollectService.SendExceptionAsync(e);
                throw;
            }
            finally
            {
                recorder.PropertyChanged -= Recorder_PropertyChanged;
                // After recording, each enabled source shows a fixed Low level and each disabled
                // source shows Disabled, replacing the recorder's live values.
                SystemSoundLevel.Value = _recordingAudioStates[AudioSource.System] ? SoundLevel.Low.Instance : SoundLevel.Disabled.Instance;
                MicSoundLevel.Value = _recordingAudioStates[AudioSource.Mic] ? SoundLevel.Low.Instance : SoundLevel.Disabled.Instance;
            }
        }

        /// <summary>
        /// Checks the session's audio states as well as the recorder, so a source switched off
        /// shows Disabled even while the recorder reports levels.
        /// </summary>
        private void Recorder_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var recorder = (AutoRecorder)sender;
            if (e.PropertyName == nameof(recorder.SystemSoundLevel))
            {
                if (_recordingAudioStates[AudioSource.System])
                {
                    SystemSoundLevel.Value = recorder.SystemSoundLevel;
                }
                else
                {
                    SystemSoundLevel.Value = SoundLevel.Disabled.Instance;
                }
            }
            else if (e.PropertyName == nameof(recorder.MicSoundLevel))
            {
                if (_recordingAudioStates[AudioSource.Mic])
                {
                    MicSoundLevel.Value = recorder.MicSoundLevel;
                }
                else
                {
                    MicSoundLevel.Value = SoundLevel.Disabled.Instance;
                }
            }
        }

        private async Task<RecordedVideo> EncodeToMp4Async(RecordedVideo video, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Only Motion JPEG input is accepted. Any other format raises ArgumentException, which
            // RecordOnce passes on as is.
            if (video.Format != VideoEncodingFormat.MotionJpeg)
            {
                throw new ArgumentException("Encoding format it not Motion JPEG");
            }
            // Example: a hypothetical "clip.mjpg" becomes "clip.mp4" in the same folder.
            var outputPath = System.IO.Path.ChangeExtension(video.FilePath, ".mp4");
            var sizeCalculator = new VideoSizeCalculator();
            // Output width and height come back through out parameters, bounded by 1920×1080. The
            // video encode is not given the cancellation token; only the audio encodes are.
            sizeCalculator.Calculate(video.Width, video.Height, MaxVideoWidth, MaxVideoHeight, out var outputWidth, out var outputHeight);
            var encodedVideo = await _videoEncoder.EncodeToMp4Async(
                video, outputPath, outputWidth, outputHeight, progress);

            // Each audio track present is encoded to an MP3 beside its source, and the returned
            // video then points at the MP3.
            if (video.HasSystemAudio)
            {
                var mp3Path = System.IO.Path.ChangeExtension(video.SystemAudioFilePath, ".mp3");
                await _audioEncoder.Encode(video.SystemAudioFilePath, mp3Path, Mp3BitRate, cancellationToken);
                encodedVideo.SystemAudioFilePath = mp3Path;
            }
            if (video.HasMicAudio)
            {
                var mp3Path = System.IO.Path.ChangeExtension(video.MicAudioFilePath, ".mp3");
                await _audioEncoder.Encode(video.MicAudioFilePath, mp3Path, Mp3BitRate, cancellationToken);
                encodedVideo.MicAudioFilePath = mp3Path;
            }

            return encodedVideo;
        }

        private async Task<(ImageUrl imageUrl, bool downloadTokenRemain)> UploadVideoAsync(
            RecordedVideo video, Dictionary<string, string> metaData, IProgress<int> progress)
        {
            // The retryer runs the upload and supplies the useIeConfig flag that each attempt
            // passes to the API client.
            var retryer = new AutoProxyRetryer(_settingStore);
            var velretraId = _settingStore.LoadVelretraId("");
            try
            {
                var uploadVideo = new Data.Api.Video
                {
                    FilePath = video.FilePath,
                    SystemAudioFilePath = video.SystemAudioFilePath,
                    MicAudioFilePath = video.MicAudioFilePath,
                    Width = video.Width,
                    Height = video.Height,
                    Scale = video.Scale.X,
                    Duration = video.Duration,
                };
                // Camera use and mic noise reduction are always sent as false. Volume
                // normalization defaults to true when unset.
                var isCameraUsed = false;
                var reduceMicNoise = false;
                var volumeNormalization = _settingStore.LoadReplayVolumeNormalization() ?? true;
                var launchOrigin = _launchOrigin.ToApiValue();
                // Example: 5,000 of 20,000 bytes reports 100L*5000/20000 = 25. The long math keeps
                // large byte counts from overflowing, and the TotalBytes guard avoids dividing by
                // zero.
                var transferProgress = new Progress<VideoUploadProgress>(uploadProgress =>
                {
                    switch (uploadProgress)
                    {
                        case VideoUploadProgress.Sending { TotalBytes: > 0 } sending:
                            progress.Report((int)(100L * sending.TransferredBytes / sending.TotalBytes));
                            break;

                        case VideoUploadProgress.WaitingForResponse:
                            progress.Report(100);
                            break;
                    }
                });
                // Teams sessions use the Teams endpoint and others the standard one. Both get the
                // session token, so CancelCurrentRecording also aborts the upload.
                var result = await retryer.InvokeAsync(useIeConfig =>
                _isTeams
                    ? _apiClient.UploadMp4AsyncForTeams(uploadVideo, isCameraUsed, reduceMicNoise, volumeNormalization,
                        velretraId, metaData, launchOrigin, useIeConfig, transferProgress, _cancellationTokenSource.Token)
                    : _apiClient.UploadMp4AsyncForStandard(uploadVideo, isCameraUsed, reduceMicNoise, volumeNormalization, velretraId, metaData,
                        launchOrigin, useIeConfig, transferProgress, _cancellationTokenSource.Token));

                //初回時のみGyazoIdレスポンスが返される
                bool downloadTokenRemain = true;
                // When the response carries an id, it is saved and the returned flag becomes
                // false; otherwise it stays true.
                if (result.VelretraId != null)
                {
                    downloadTokenRemain = false;
                    _settingStore.StoreVelretraId(result.VelretraId);
                }
                return (new ImageUrl(result.VelretraUrl, result.Token, "mp4", _isTeams, result.TeamName), downloadTokenRemain);
            }
            catch (FailHttpStatusException e)
            {
                // A 403 clears the stored Pro expiry before the exception is rethrown.
                if (e.StatusCode == HttpStatusCode.Forbidden)
                {
                    _settingStore.StoreProExpiresAt(null);
                }
                throw;
            }
        }

        /// <summary>
        /// Tolerates null. File.Exists returns false for null paths, and delete errors are
        /// swallowed, so cleanup never throws.
        /// </summary>
        private void RemoveVideoAndAudioIfExist(RecordedVideo video)
        {
            if (video == null)
            {
                return;
            }

            if (System.IO.File.Exists(video.FilePath))
            {
                try
                {
                    System.IO.File.Delete(video.FilePath);
                }
                catch (Exception)
                {
                    //ignore
                }
            }
            RemoveOnlyAudioIfExist(video);
        }

        /// <summary>
        /// Removes only the system and mic audio files, keeping the video file, with the same
        /// silent handling.
        /// </summary>
        private void RemoveOnlyAudioIfExist(RecordedVideo video)
        {
            if (video == null)
            {
                return;
            }

            if (System.IO.File.Exists(video.SystemAudioFilePath))
            {
                try
                {
                    System.IO.File.Delete(video.SystemAudioFilePath);
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            if (System.IO.File.Exists(video.MicAudioFilePath))
            {
                try
                {
                    System.IO.File.Delete(video.MicAudioFilePath);
                }
                catch (Exception)
                {
                    //ignore
                }
            }
        }
    }
}
