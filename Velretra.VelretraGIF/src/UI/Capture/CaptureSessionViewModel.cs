/*
 * Drives the capture window's view state from an ICaptureSession. The session's PropertyChanged
 * notifications are copied into change-notifying properties, and each change in the type of
 * CurrentState runs one branch of a handler. That branch shows or hides the recorder control,
 * progress bar and area selector, places them through ControlPlacer, plays cues, copies or opens
 * the uploaded URL, and raises ClosingRequest on Exit. User actions from the view, the global
 * Space and Escape hooks and the max-time event all call back into the session, and the key hooks
 * run only while the session waits for area selection. ControlPlacer must be set before recording
 * starts, and Dispose tears down the session, the hooks and the child view models.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Service;
using Velretra.VelretraGIF.Properties;
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.ComponentModel;
using System.Windows.Input;
using Velretra.VelretraGIF.UI.Capture.Camera;
using Velretra.VelretraGIF.UI.Capture.MicSound;

namespace Velretra.VelretraGIF.UI.Capture
{
    public sealed class CaptureSessionViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Embedded sound resources passed to PlaySoundIfNeededAsync on start, pause, finalize and
        /// finished upload. They play only when the play-sound setting is on or unset.
        /// </summary>
        public const string SoundResourceNameStart = "Velretra.VelretraGIF.Resources.start.wav";
        public const string SoundResourceNamePause = "Velretra.VelretraGIF.Resources.pause.wav";
        public const string SoundResourceNameStop = "Velretra.VelretraGIF.Resources.stop.wav";
        public const string SoundResourceNameUploaded = "Velretra.VelretraGIF.Resources.upload.wav";
        /// <summary>
        /// Key code that ShouldOpenBrowser passes to KeyStateService.IsKeyPressed, so holding the
        /// key when finishing flips the open-browser choice.
        /// </summary>
        public const int KeyCodeCtrl = 17;

        bool _isTopmost;
        bool _isRecorderControlVisible;
        /// <summary>
        /// Besides driving the recorder control's display, this is read on entering Recording to
        /// tell a fresh start (any value but Paused) from a resume.
        /// </summary>
        RecordingState _recorderControlRecordingState;
        TimeSpan _elapsedTime;
        TimeSpan _maxRecordingTime;
        bool _isProgressBarVisible;
        bool _isCaptureAreaSelectorVisible;
        SoundLevel _systemSoundLevel;
        SoundLevel _micSoundLevel;

        readonly ICaptureSession _captureSession;
        readonly ISettingStore _settingStore;
        readonly IShortcutKeyStore _shortcutKeyStore;
        readonly IShellService _shellService;
        readonly IWindowSelector _windowSelector;
        readonly SoundPlayService _soundPlayService;
        readonly KeyStateService _keyStateService;
        readonly KeyHookHandler _keyHookHandler;

        /// <summary>
        /// Owns Camera, MicSound and the camera-status subscription made in Initialize. It is
        /// disposed last in Dispose.
        /// </summary>
        readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Its token is handed to the window selector. Dispose cancels it, so a pending selection
        /// ends with OperationCanceledException in HandleSpaceKeyUp.
        /// </summary>
        readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
        /// <summary>
        /// Carries window-selection failures, which ErrorMessageEvent merges with the session's own
        /// errors.
        /// </summary>
        readonly Subject<string> _viewModelError = new Subject<string>();

        /// <summary>
        /// Set by Prepare and read by ShouldOpenBrowser. When set, it inverts the stored
        /// open-browser setting before the Ctrl check is reached.
        /// </summary>
        bool _invertOpenBrowser;
        /// <summary>
        /// Runtime type of the last CurrentState that was handled. It starts null, so a first
        /// notification whose state is null is skipped as a repeat.
        /// </summary>
        Type _lastHandledStateType;

        /// <summary>
        /// Implemented by the view to position controls relative to the capture area. It is called
        /// only from CaptureSession_CurrentStateChanged.
        /// </summary>
        public interface IControlPlacer
        {
            void PlaceRecorderControl(CaptureArea area);
            void PlaceProgressBar(CaptureArea area);
            void ShrinkWindowAndPlaceProgressBarAtScreenCorner();
        }

        /// <summary>
        /// Dereferenced without a null check when the session enters StartingRecording or
        /// RecordingFinalizing, so it has to be assigned before recording starts.
        /// </summary>
        public IControlPlacer ControlPlacer { get; set; }

        /// <summary>
        /// Raised when the session reaches the Exit state. Nothing happens if no handler is
        /// attached.
        /// </summary>
        public event EventHandler ClosingRequest;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by every view-state setter below, and only when the new value differs from the
        /// stored one.
        /// </summary>
        void OnPropertyChanged(string name)
        {
            if (PropertyChanged == null)
            {
                return;
            }
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public bool IsTeams => _captureSession.IsTeams;

        /// <summary>
        /// Like the other view-state properties, a set to the current value is ignored, so bindings
        /// see only real changes.
        /// </summary>
        public bool IsTopmost
        {
            get => _isTopmost;
            set
            {
                if (_isTopmost == value)
                {
                    return;
                }
                _isTopmost = value;
                OnPropertyChanged(nameof(IsTopmost));
            }
        }

        public bool IsRecorderControlVisible
        {
            get => _isRecorderControlVisible;
            set
            {
                if (_isRecorderControlVisible == value)
                {
                    return;
                }
                _isRecorderControlVisible = value;
                OnPropertyChanged(nameof(IsRecorderControlVisible));
            }
        }

        public RecordingState RecorderControlRecordingState
        {
            get => _recorderControlRecordingState;
            set
            {
                if (_recorderControlRecordingState == value)
                {
                    return;
                }
                _recorderControlRecordingState = value;
                OnPropertyChanged(nameof(RecorderControlRecordingState));
            }
        }

        public TimeSpan ElapsedTime
        {
            get => _elapsedTime;
            set
            {
                if (_elapsedTime == value)
                {
                    return;
                }
                _elapsedTime = value;
                OnPropertyChanged(nameof(ElapsedTime));
            }
        }

        public TimeSpan MaxRecordingTime
        {
            get => _maxRecordingTime;
            set
            {
                if (_maxRecordingTime == value)
                {
                    return;
                }
                _maxRecordingTime = value;
                OnPropertyChanged(nameof(MaxRecordingTime));
            }
        }

        public bool IsProgressBarVisible
        {
            get => _isProgressBarVisible;
            set
            {
                if (_isProgressBarVisible == value)
                {
                    return;
                }
                _isProgressBarVisible = value;
                OnPropertyChanged(nameof(IsProgressBarVisible));
            }
        }

        public bool IsCaptureAreaSelectorVisible
        {
            get => _isCaptureAreaSelectorVisible;
            set
            {
                if (_isCaptureAreaSelectorVisible == value)
                {
                    return;
                }
                _isCaptureAreaSelectorVisible = value;
                OnPropertyChanged(nameof(IsCaptureAreaSelectorVisible));
            }
        }

        /// <summary>
        /// The setter is private, so changes come only from the constructor and the session's
        /// SystemSoundLevel notifications. MicSoundLevel below works the same way.
        /// </summary>
        public SoundLevel SystemSoundLevel
        {
            get => _systemSoundLevel;
            private set
            {
                if (_systemSoundLevel == value)
                {
                    return;
                }
                _systemSoundLevel = value;
                OnPropertyChanged(nameof(SystemSoundLevel));
            }
        }

        public SoundLevel MicSoundLevel
        {
            get => _micSoundLevel;
            private set
            {
                if (_micSoundLevel == value)
                {
                    return;
                }
                _micSoundLevel = value;
                OnPropertyChanged(nameof(MicSoundLevel));
            }
        }

        /// <summary>
        /// Read live from the session. It raises no change notification of its own.
        /// </summary>
        public CaptureArea CaptureArea => _captureSession.CaptureArea;

        public CameraControlViewModel Camera { get; }

        public MicSoundControlViewModel MicSound { get; }

        /// <summary>
        /// Each read builds a new merged sequence. Every subscriber gets both the session's errors
        /// and the messages pushed by HandleSpaceKeyUp.
        /// </summary>
        public IObservable<string> ErrorMessageEvent => _captureSession.Error.Merge(_viewModelError);

        /// <summary>
        /// Returns false whenever the checker reports the feature as unsupported. Otherwise the
        /// stored setting decides, and an unset value counts as true.
        /// </summary>
        public bool IsExcludeFromCaptureSupportedAndEnabled
        {
            get
            {
                if (!new VideoFeatureAvailabilityChecker().IsExcludeFromCaptureSupported)
                {
                    return false;
                }
                return _settingStore.LoadExcludeControlBarFromRecording() ?? true;
            }
        }

        public UploadProgressViewModel UploadProgress { get; }

        /// <summary>
        /// Context-menu display text filled in by Initialize. Of the four GIF entries only one
        /// receives text, and the others stay null.
        /// </summary>
        public ReactiveProperty<string> CaptureImageShortcutKeyText { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> CaptureGifShortcutKeyText { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> CaptureGifWithAudioShortcutKeyText { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> CaptureGifWithSystemAudioShortcutKeyText { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> CaptureGifWithMicAudioShortcutKeyText { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> CaptureReplayShortcutKeyText { get; } = new ReactiveProperty<string>();
        /// <summary>
        /// Set by StartCapture to the area about to be recorded.
        /// </summary>
        public ReactiveProperty<CaptureArea> SelectedCaptureArea { get; } = new ReactiveProperty<CaptureArea>();

        /// <summary>
        /// Hooks the session's PropertyChanged and MaxRecordingTimeExceeded events, seeds the
        /// mirrored values, and sets the pre-recording layout: topmost, recorder control shown,
        /// progress bar hidden.
        /// </summary>
        public CaptureSessionViewModel(ICaptureSession captureSession, ISettingStore settingStore, IShortcutKeyStore shortcutKeyStore, IShellService shellService, IWindowSelector windowSelector, SoundPlayService soundPlayService, KeyStateService keyStateService, KeyHookHandler keyHookHandler)
        {
            _captureSession = captureSession;
            _settingStore = settingStore;
            _shortcutKeyStore = shortcutKeyStore;
            _shellService = shellService;
            _windowSelector = windowSelector;
            _soundPlayService = soundPlayService;
            _keyStateService = keyStateService;
            _keyHookHandler = keyHookHandler;
            UploadProgress = new UploadProgressViewModel(_captureSession, _shellService);
            _captureSession.PropertyChanged += CaptureSession_PropertyChanged;
            _captureSession.MaxRecordingTimeExceeded += CaptureSession_MaxRecordingTimeExceeded;
            // Both child view models are built with null for their other dependencies and are
            // owned by _disposables.
            Camera = new CameraControlViewModel(_settingStore, null, null).AddTo(_disposables);
            MicSound = new MicSoundControlViewModel(_settingStore, null).AddTo(_disposables);
            // Unsubscribed in Dispose before the session is disposed.
            MicSound.MicDeviceChanged += OnMicDeviceChanged;
            IsTopmost = true;
            RecorderControlRecordingState = RecordingState.BeforeRecording;
            IsRecorderControlVisible = true;
            IsProgressBarVisible = false;
            // Seeds the mirrored values from the session. After this they change only through
            // CaptureSession_PropertyChanged.
            MaxRecordingTime = _captureSession.MaxRecordingTime;
            SystemSoundLevel = _captureSession.SystemSoundLevel;
            MicSoundLevel = _captureSession.MicSoundLevel;
        }

        /// <summary>
        /// Forwards the launch origin and the optional audio overrides to the session, and
        /// full-screen mode hides the area selector. A non-null mic override is also applied to
        /// MicSound. With recordMicAudioOverride false, both the session and the mic control get
        /// false; with null, MicSound is left untouched.
        /// </summary>
        public void Prepare(AppLaunchOrigin launchOrigin, bool invertOpenBrowser, bool isFullScreenCaptureMode, bool? recordSystemAudioOverride = null, bool? recordMicAudioOverride = null)
        {
            _invertOpenBrowser = invertOpenBrowser;
            IsCaptureAreaSelectorVisible = !isFullScreenCaptureMode;
            _captureSession.Prepare(launchOrigin, recordSystemAudioOverride, recordMicAudioOverride);
            if (recordMicAudioOverride != null)
            {
                MicSound.ApplyMicAudioOverride(recordMicAudioOverride.Value);
            }
        }

        /// <summary>
        /// Registers the global key hooks, fills the shortcut texts and links camera status to the
        /// mic. The hooks are started or stopped here and again on each state change.
        /// </summary>
        public void Initialize()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "Initialize start");
            // Space is swallowed on key-down as well as key-up, and the work happens on release.
            _keyHookHandler.Register(Key.Space, KeyStroke.KeyDown, e =>
            {
                e.Handled = true;
            });
            _keyHookHandler.Register(Key.Space, KeyStroke.KeyUp, e =>
            {
                e.Handled = true;
                HandleSpaceKeyUp();
            });
            // Escape is marked handled before the awaited cancel begins.
            _keyHookHandler.Register(Key.Escape, KeyStroke.KeyDown, async e =>
            {
                e.Handled = true;
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "KeyHook ESC calling _captureSession.Cancel()");
                await _captureSession.Cancel();
            });
            // Starts the hook only if the session is already waiting for area selection.
            UpdateKeyHookState();
            // A stored shortcut wins over the default, and either one is formatted for the context
            // menu.
            CaptureImageShortcutKeyText.Value = (_shortcutKeyStore.LoadCaptureImageShortcutKey() ?? DefaultShortcutKeys.CaptureImage).ToContextMenuDisplayString();
            CaptureReplayShortcutKeyText.Value = (_shortcutKeyStore.LoadFinishAutoRecordingShortcutKey() ?? DefaultShortcutKeys.DoneAutoRecording).ToContextMenuDisplayString();
            // The GIF shortcut text goes to the one menu entry that matches the stored audio
            // settings, with each unset value counting as off. For example, mic on and system off
            // puts it on CaptureGifWithMicAudioShortcutKeyText, while both off puts it on
            // CaptureGifShortcutKeyText.
            string keyText = (_shortcutKeyStore.LoadCaptureGifShortcutKey() ?? DefaultShortcutKeys.CaptureGif).ToContextMenuDisplayString();
            bool micAudioOn = _settingStore.LoadGifRecordMicAudio() ?? false;
            bool systemAudioOn = _settingStore.LoadGifRecordSystemAudio() ?? false;
            if (micAudioOn && systemAudioOn)
            {
                CaptureGifWithAudioShortcutKeyText.Value = keyText;
            }
            else if (micAudioOn)
            {
                CaptureGifWithMicAudioShortcutKeyText.Value = keyText;
            }
            else if (systemAudioOn)
            {
                CaptureGifWithSystemAudioShortcutKeyText.Value = keyText;
            }
            else
            {
                CaptureGifShortcutKeyText.Value = keyText;
            }
            // DistinctUntilChanged drops repeated statuses, and Scan pairs each status with the
            // one before it, seeded with the status at subscription time. Starting at DISABLED, a
            // change to ENABLED yields (DISABLED, ENABLED), and a change back then yields
            // (ENABLED, DISABLED).
            Camera.Status
                .DistinctUntilChanged()
                .Scan((previous: (CameraStatus?)null, current: Camera.Status.Value), (acc, current) => (previous: (CameraStatus?)acc.current, current: current))
                .Subscribe(status =>
                {
                    // Turning the camera on while the mic is disabled switches the mic on and
                    // flags the change as automatic.
                    if (status.current == CameraStatus.ENABLED && _captureSession.MicSoundLevel is SoundLevel.Disabled)
                    {
                        _captureSession.SetMicEnabled(true, auto: true);
                        return;
                    }
                    // The mic is switched back off only when the camera goes from ENABLED to
                    // DISABLED and the session reports the mic was enabled automatically. A mic
                    // the user turned on stays on.
                    if (status.current == CameraStatus.DISABLED && status.previous == CameraStatus.ENABLED && !(_captureSession.MicSoundLevel is SoundLevel.Disabled) && _captureSession.IsMicEnabledAutomatically)
                    {
                        _captureSession.SetMicEnabled(false, auto: true);
                    }
                })
                .AddTo(_disposables);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "Initialize end");
        }

        /// <summary>
        /// Cancels the token before disposing it so a pending window selection stops. It drops the
        /// mic-device handler before the session is disposed, and disposes _disposables last, which
        /// takes Camera, MicSound and the camera subscription with it.
        /// </summary>
        public void Dispose()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "Dispose start");
            UploadProgress.Dispose();
            _disposeCts.Cancel();
            _disposeCts.Dispose();
            _viewModelError.Dispose();
            _keyHookHandler.Dispose();
            MicSound.MicDeviceChanged -= OnMicDeviceChanged;
            _captureSession.Dispose();
            _disposables.Dispose();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "Dispose end");
        }

        /// <summary>
        /// Each ChangeTo method launches another capture mode through the shell first and then
        /// cancels this session, so the new mode is already requested when this one ends.
        /// </summary>
        public async Task ChangeToCaptureImageMode()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureImageMode start");
            await LaunchVelretraWinAndExit();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureImageMode end");
        }

        /// <summary>
        /// The four GIF variants differ only in the AudioRecordingSource they pass: None, MicAudio,
        /// SystemAudio or Both.
        /// </summary>
        public async Task ChangeToCaptureGifWithoutAudio()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithoutAudio start");
            await LaunchVelretraGifAndExit(AudioRecordingSource.None);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithoutAudio end");
        }

        public async Task ChangeToCaptureGifWithMicAudio()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithMicAudio start");
            await LaunchVelretraGifAndExit(AudioRecordingSource.MicAudio);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithMicAudio end");
        }

        public async Task ChangeToCaptureGifWithSystemAudio()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithSystemAudio start");
            await LaunchVelretraGifAndExit(AudioRecordingSource.SystemAudio);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithSystemAudio end");
        }

        public async Task ChangeToCaptureGifWithAudio()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithAudio start");
            await LaunchVelretraGifAndExit(AudioRecordingSource.Both);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToCaptureGifWithAudio end");
        }

        public async Task ChangeToInstantReplayMode()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToInstantReplayMode start");
            await LaunchInstantReplayAndExit();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ChangeToInstantReplayMode end");
        }

        /// <summary>
        /// Records the chosen area before asking the session to start recording it.
        /// </summary>
        public async Task StartCapture(CaptureArea area)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "StartCapture start");
            SelectedCaptureArea.Value = area;
            await _captureSession.StartRecording(area, false);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "StartCapture end");
        }

        public async Task CancelCapture()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CancelCapture start");
            await _captureSession.Cancel();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CancelCapture end");
        }

        /// <summary>
        /// Waits for the cancel to finish before the settings are opened.
        /// </summary>
        public async Task CancelCaptureAndOpenSettings()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CancelCaptureAndOpenSettings start");
            await CancelCapture();
            _shellService.LaunchGyStationSetting();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CancelCaptureAndOpenSettings end");
        }

        public void PauseRecording()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "PauseRecording start");
            _captureSession.PauseRecording();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "PauseRecording end");
        }

        public void ResumeRecording()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ResumeRecording start");
            _captureSession.ResumeRecording();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ResumeRecording end");
        }

        /// <summary>
        /// Returns early when the session reports it cannot finish, so both the stop action and the
        /// max-time event can call this. The browser choice is computed at this moment, which means
        /// the Ctrl state is read when finishing is requested.
        /// </summary>
        public async Task FinishRecording()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "FinishRecording start");
            if (!_captureSession.CanFinishRecording)
            {
                return;
            }
            bool openBrowser = ShouldOpenBrowser();
            await _captureSession.FinishRecording(openBrowser, Camera.IsCameraEnabledAfterStarted.Value);
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "FinishRecording end");
        }

        public async Task CancelRecording()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CancelRecording start");
            await _captureSession.Cancel();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CancelRecording end");
        }

        public async Task RestartRecording()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "RestartRecording start");
            await _captureSession.RestartRecording();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "RestartRecording end");
        }

        /// <summary>
        /// Ends the session directly through FinishSession, bypassing both the cancel path and the
        /// finish-recording path.
        /// </summary>
        public void ForceFinishCapture()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ForceFinishCapture start");
            _captureSession.FinishSession();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ForceFinishCapture end");
        }

        public void ToggleSystemSound()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ToggleSystemSound start");
            _captureSession.ToggleSystemSound();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ToggleSystemSound end");
        }

        public void ToggleMicSound()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ToggleMicSound start");
            _captureSession.ToggleMicSound();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "ToggleMicSound end");
        }

        /// <summary>
        /// Because this is async void, exceptions from the cancel are not returned to the caller.
        /// While the session waits for area selection, the capture is cancelled before settings
        /// open; in any other state, settings open and the session is left as is.
        /// </summary>
        public async void OnSettingsButtonClick()
        {
            if (_captureSession.CurrentState is CaptureSessionState.WatingForAreaSelect)
            {
                await CancelCaptureAndOpenSettings();
            }
            else
            {
                _shellService.LaunchGyStationSetting();
            }
        }

        /// <summary>
        /// Hides the recorder control while the area is dragged, and entering the Recording state
        /// shows it again.
        /// </summary>
        public void OnDragStarted()
        {
            IsRecorderControlVisible = false;
        }

        /// <summary>
        /// Routes session notifications by property name, either into the mirrored properties or
        /// into the state handler. Only CurrentState and MaxRecordingTime changes are traced.
        /// ElapsedTime and sound-level updates are copied without a trace, and any other name is
        /// ignored.
        /// </summary>
        void CaptureSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentState")
            {
                // States are compared by runtime type only. Two notifications that both carry a
                // Recording state run the handler once, while Recording followed by
                // RecordingPaused runs it twice. A later state of the same type with different
                // data is therefore not handled.
                var newStateType = _captureSession.CurrentState?.GetType();
                if (newStateType == _lastHandledStateType)
                {
                    return;
                }
                _lastHandledStateType = newStateType;
            }
            bool shouldTraceCaptureSessionChange = false;
            if (e.PropertyName == "CurrentState" || e.PropertyName == "MaxRecordingTime")
            {
                shouldTraceCaptureSessionChange = true;
            }
            if (shouldTraceCaptureSessionChange)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), $"CaptureSession_PropertyChanged PropertyName={e.PropertyName} start");
            }
            if (e.PropertyName == "CurrentState")
            {
                CaptureSession_CurrentStateChanged();
            }
            else if (e.PropertyName == "ElapsedTime")
            {
                ElapsedTime = _captureSession.ElapsedTime;
            }
            else if (e.PropertyName == "MaxRecordingTime")
            {
                MaxRecordingTime = _captureSession.MaxRecordingTime;
            }
            else if (e.PropertyName == "SystemSoundLevel")
            {
                SystemSoundLevel = _captureSession.SystemSoundLevel;
            }
            else if (e.PropertyName == "MicSoundLevel")
            {
                MicSoundLevel = _captureSession.MicSoundLevel;
            }
            if (shouldTraceCaptureSessionChange)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), $"CaptureSession_PropertyChanged PropertyName={e.PropertyName} end");
            }
        }

        /// <summary>
        /// Started as async void from the PropertyChanged handler, so it returns to that handler at
        /// its first await. A new state can be handled while an earlier one is still awaiting a
        /// sound, and exceptions surface on the synchronization context rather than in the session.
        /// </summary>
        async void CaptureSession_CurrentStateChanged()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged start");
            // Re-evaluated on every handled state change, so the Space and Escape hooks run only
            // while the session waits for area selection.
            UpdateKeyHookState();
            var state = _captureSession.CurrentState;
            if (state is CaptureSessionState.StartingRecording)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged StartingRecording start");
                // Controls are placed against the session's capture area before the start sound
                // plays.
                ControlPlacer.PlaceRecorderControl(_captureSession.CaptureArea);
                ControlPlacer.PlaceProgressBar(_captureSession.CaptureArea);
                await PlaySoundIfNeededAsync(SoundResourceNameStart);
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged StartingRecording end");
            }
            else if (state is CaptureSessionState.Recording)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged Recording start");
                // Recording shows the recorder control and hides the progress bar.
                IsRecorderControlVisible = true;
                IsProgressBarVisible = false;
                // Only a start, not a resume after a pause, begins the camera's and mic's recording:
                // the camera keeps whether it was used before the pause.
                if (RecorderControlRecordingState != RecordingState.Paused)
                {
                    Camera.OnRecordingStarted();
                    MicSound.OnRecordingStarted();
                }
                // Set after the check above, so that check still sees the previous value.
                RecorderControlRecordingState = RecordingState.Recording;
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged Recording end");
            }
            else if (state is CaptureSessionState.RecordingPausing)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingPausing start");
                // Pausing, Restarting and Cancelling only relabel the recorder control and play no
                // sound.
                RecorderControlRecordingState = RecordingState.Pausing;
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingPausing end");
            }
            else if (state is CaptureSessionState.RecordingPaused)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingPaused start");
                // The label changes before the pause sound is awaited, so the control shows Paused
                // first.
                RecorderControlRecordingState = RecordingState.Paused;
                await PlaySoundIfNeededAsync(SoundResourceNamePause);
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingPaused end");
            }
            else if (state is CaptureSessionState.RecordingRestarting)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingRestarting start");
                RecorderControlRecordingState = RecordingState.Restarting;
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingRestarting end");
            }
            else if (state is CaptureSessionState.RecordingFinalizing)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingFinalizing start");
                // Finalizing ends camera and mic recording and replaces the selector and recorder
                // control with the progress bar in a shrunken window, then plays the stop sound.
                Camera.OnRecordingFinished();
                MicSound.OnRecordingFinished();
                IsCaptureAreaSelectorVisible = false;
                IsRecorderControlVisible = false;
                IsProgressBarVisible = true;
                ControlPlacer.ShrinkWindowAndPlaceProgressBarAtScreenCorner();
                await PlaySoundIfNeededAsync(SoundResourceNameStop);
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingFinalizing end");
            }
            else if (state is CaptureSessionState.Encoding || state is CaptureSessionState.PreparingUpload || state is CaptureSessionState.Uploading || state is CaptureSessionState.WaitingForServer || state is CaptureSessionState.UploadFailed)
            {
                // Encoding and upload states only leave a trace. The progress bar set up in
                // RecordingFinalizing stays as it is.
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), $"CaptureSession_CurrentStateChanged {state.GetType().Name}");
            }
            else if (state is CaptureSessionState.WatingForFinish)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged WatingForFinish start");
                // Upload finished: the URL is copied if requested, the uploaded sound plays, the
                // URL is opened or announced, and the session is finished last.
                var waitingState = (CaptureSessionState.WatingForFinish)state;
                var imageUrl = waitingState.ImageUrl;
                var openBrowser = waitingState.OpenBrowser;
                if (waitingState.CopyURLToClipboard)
                {
                    // PageURL copies UrlForClipboard and FileURL copies FileUrl. Any other format
                    // value throws NotImplementedException.
                    var url = waitingState.CopyURLFormat switch
                    {
                        CopyURLFormat.PageURL => imageUrl.UrlForClipboard,
                        CopyURLFormat.FileURL => imageUrl.FileUrl,
                        _ => throw new NotImplementedException()
                    };
                    // Awaited so the clipboard holds the URL before the sound plays and before the
                    // browser or balloon appears.
                    await _shellService.SetClipboardText(url);
                }
                await PlaySoundIfNeededAsync(SoundResourceNameUploaded);
                if (openBrowser)
                {
                    _shellService.OpenUrlInBrowser(imageUrl.UrlForBrowser);
                }
                else
                {
                    // The balloon text says whether the URL was copied, and the balloon carries
                    // the browser URL.
                    var message = waitingState.CopyURLToClipboard ? Resources.VideoUrlCopiedToClipboard : Resources.VideoUploaded;
                    _shellService.SendBalloonMessage("Velretra", message, imageUrl.UrlForBrowser, BuildConf.IsTeams);
                }
                // Called only after the user has been shown or told the upload result.
                _captureSession.FinishSession();
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged WatingForFinish end");
            }
            else if (state is CaptureSessionState.RecordingCancelling)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingCancelling start");
                RecorderControlRecordingState = RecordingState.Cancelling;
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged RecordingCancelling end");
            }
            else if (state is CaptureSessionState.Exit)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged Exit start");
                ClosingRequest?.Invoke(this, EventArgs.Empty);
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged Exit end");
            }
            else
            {
                // Any state type not matched above throws after a trace entry. This includes a
                // null state that follows a non-null one.
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged else");
                throw new NotImplementedException();
            }
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_CurrentStateChanged end");
        }

        /// <summary>
        /// Handled the same way as a user finish, including the CanFinishRecording guard and the
        /// open-browser choice.
        /// </summary>
        async void CaptureSession_MaxRecordingTimeExceeded(object sender, EventArgs e)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_MaxRecordingTimeExceeded start");
            await FinishRecording();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "CaptureSession_MaxRecordingTimeExceeded end");
        }

        /// <summary>
        /// Acts only while the session waits for area selection. The selector and the recorder
        /// control are both hidden while the window picker runs. A failed pick, an unusable area or
        /// an error shows them again, while cancellation through Dispose leaves them hidden.
        /// </summary>
        public async void HandleSpaceKeyUp()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "HandleSpaceKeyUp start");
            if (!(_captureSession.CurrentState is CaptureSessionState.WatingForAreaSelect))
            {
                return;
            }
            IsCaptureAreaSelectorVisible = false;
            IsRecorderControlVisible = false;
            try
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "HandleSpaceKeyUp launching WindowSelector");
                var result = await _windowSelector.SelectWindowAsync(_disposeCts.Token);
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), $"HandleSpaceKeyUp WindowSelector result: {result.Success}");
                if (result.Success)
                {
                    // A null area, or one that IsValidCaptureArea rejects, restores the layout and
                    // returns without starting capture.
                    var area = WindowRectHelper.GetCaptureAreaFromHWnd(result.HWnd);
                    if (area == null || !WindowRectHelper.IsValidCaptureArea(area))
                    {
                        ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "HandleSpaceKeyUp invalid area size");
                        IsCaptureAreaSelectorVisible = true;
                        IsRecorderControlVisible = true;
                        return;
                    }
                    // The selector comes back, but the recorder control stays hidden until the
                    // Recording state shows it. Failures from StartCapture fall into the catch
                    // below.
                    IsCaptureAreaSelectorVisible = true;
                    await StartCapture(area);
                }
                else
                {
                    IsCaptureAreaSelectorVisible = true;
                    IsRecorderControlVisible = true;
                }
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "HandleSpaceKeyUp end");
            }
            catch (OperationCanceledException)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "HandleSpaceKeyUp cancelled");
            }
            catch (Exception ex)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "HandleSpaceKeyUp failed: " + ex.Message);
                // The message reaches subscribers through ErrorMessageEvent.
                _viewModelError.OnNext(ex.Message);
                IsCaptureAreaSelectorVisible = true;
                IsRecorderControlVisible = true;
            }
        }

        /// <summary>
        /// Forwards the new device only when the session is a concrete CaptureSession; otherwise
        /// the change is ignored. Failures are traced and not reported to the user.
        /// </summary>
        async void OnMicDeviceChanged(object sender, MicDeviceChangedEventArgs e)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "OnMicDeviceChanged start - DeviceId: " + e.DeviceId);
            try
            {
                var captureSession = _captureSession as CaptureSession;
                if (captureSession != null)
                {
                    await captureSession.UpdateMicDevice(e.DeviceId);
                }
            }
            catch (Exception ex)
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "OnMicDeviceChanged failed: " + ex.Message);
            }
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "OnMicDeviceChanged end");
        }

        /// <summary>
        /// An unset play-sound setting counts as on.
        /// </summary>
        async Task PlaySoundIfNeededAsync(string resourceName)
        {
            if (_settingStore.LoadPlaySound() ?? true)
            {
                await _soundPlayService.PlaySoundAsync(resourceName);
            }
        }

        /// <summary>
        /// Called from Initialize and on every handled state change.
        /// </summary>
        void UpdateKeyHookState()
        {
            if (_captureSession.CurrentState is CaptureSessionState.WatingForAreaSelect)
            {
                _keyHookHandler.Start();
            }
            else
            {
                _keyHookHandler.Stop();
            }
        }

        /// <summary>
        /// Returns the stored setting (unset counts as true), inverted by either Prepare's flag or
        /// a held Ctrl key, never both. With the setting true and the flag set, the result is false
        /// whether or not Ctrl is held. With the setting true and no flag, the result is false only
        /// while Ctrl is held.
        /// </summary>
        bool ShouldOpenBrowser()
        {
            bool loadOpenBrowser = _settingStore.LoadOpenBrowser() ?? true;
            if (_invertOpenBrowser)
            {
                return !loadOpenBrowser;
            }
            if (_keyStateService.IsKeyPressed(KeyCodeCtrl))
            {
                return !loadOpenBrowser;
            }
            return loadOpenBrowser;
        }

        /// <summary>
        /// Launches the other mode before cancelling this capture. LaunchVelretraGifAndExit and
        /// LaunchInstantReplayAndExit follow the same order.
        /// </summary>
        async Task LaunchVelretraWinAndExit()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "LaunchVelretraWinAndExit start");
            _shellService.LaunchVelretra();
            await CancelCapture();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "LaunchVelretraWinAndExit end");
        }

        async Task LaunchVelretraGifAndExit(AudioRecordingSource audioRecordingSource)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "LaunchVelretraGifAndExit start");
            _shellService.LaunchVelretraGif(audioRecordingSource);
            await CancelCapture();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "LaunchVelretraGifAndExit end");
        }

        async Task LaunchInstantReplayAndExit()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "LaunchInstantReplayAndExit start");
            _shellService.LaunchInstantReplay();
            await CancelCapture();
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionViewModel), "LaunchInstantReplayAndExit end");
        }
    }
}
