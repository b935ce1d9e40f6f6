/*
 * Runs one screen-recording session from area selection to an uploaded video link, and publishes
 * its progress as a CurrentState object that observers follow through PropertyChanged. Prepare
 * settles the audio choices. StartRecording starts audio and then a screen recorder, falling back
 * to _swScreenRecorder when the chosen recorder fails to start. Pause, Resume, Restart and Cancel
 * move between the recording states. FinishRecording collects the recorder outputs, converts them
 * to MP4 when needed, reads capture metadata and stores a PendingUpload; UploadPendingVideoAsync
 * sends it, and on failure leaves an UploadFailed state that RetryUpload can resume. A single
 * cancellation token, the pending upload and the per-source audio flags are shared across these
 * paths, and temporary files are deleted as each path ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reactive.Subjects;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.VelretraGIF.Analytics;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Capture.MicSound;
using Velretra.Model;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model;

public sealed class CaptureSession : ICaptureSession, INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Raised when whichever screen recorder is wired up reports its own MaxRecordingTimeExceeded;
    /// the constructor forwards that event with this session as the sender.
    /// </summary>
    public event EventHandler<EventArgs> MaxRecordingTimeExceeded;
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Carries user-facing error text to subscribers of Error; in this class only the
    /// VelretraIdStoreException branch of UploadPendingVideoAsync pushes to it.
    /// </summary>
    private readonly Subject<string> _error = new Subject<string>();

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private CaptureSessionState _currentState;
    private TimeSpan _elapsedTime;
    private TimeSpan _maxRecordingTime;
    private SoundLevel _systemSoundLevel;
    private SoundLevel _micSoundLevel;
    private bool _isMicEnabledAutomatically;

    public CaptureSessionState CurrentState
    {
        get => _currentState;
        set
        {
            // A value that compares equal to the current one raises no PropertyChanged, so
            // observers see only real transitions.
            if (_currentState == value)
            {
                return;
            }

            // The trail is written only when the runtime type of the state changes. Percent
            // updates within Encoding, or repeated Uploading progress reports, therefore update
            // the property without adding trail entries. A null on one side and a state on the
            // other counts as a type change.
            if (_currentState?.GetType() != value?.GetType())
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSession), $"CurrentState changed : {_currentState} -> {value}");
            }
            _currentState = value;
            OnPropertyChanged(nameof(CurrentState));
        }
    }

    public TimeSpan ElapsedTime
    {
        get => _elapsedTime;
        set
        {
            if (Equals(_elapsedTime, value))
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

    public SoundLevel SystemSoundLevel
    {
        get => _systemSoundLevel;
        // Only UpdateSystemSoundLevel and AudioRecordingSession_PropertyChanged assign this, so it
        // always reflects the enabled flag in _recordingAudioStates.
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

    public bool IsMicEnabledAutomatically
    {
        get => _isMicEnabledAutomatically;
        // Set to true only by SetMicEnabled for an automatic enable, and cleared by
        // UpdateMicRecordingAudioState whenever the mic is turned off.
        private set
        {
            if (_isMicEnabledAutomatically == value)
            {
                return;
            }

            _isMicEnabledAutomatically = value;
            OnPropertyChanged(nameof(IsMicEnabledAutomatically));
        }
    }

    public bool IsTeams => _isTeams;
    /// <summary>
    /// Cancel itself does not consult this property; in the finalizing and upload states it works
    /// through the cancellation token instead.
    /// </summary>
    public bool CanCancel => IsRecordingStep || CurrentState is CaptureSessionState.WatingForAreaSelect;
    public bool CanFinishRecording => IsRecordingStep;

    public IObservable<string> Error => _error;

    public CaptureArea CaptureArea { get; private set; }

    /// <summary>
    /// RecordingPausing counts as a recording step, so finishing, cancelling and mic device changes
    /// stay allowed while a pause is still completing.
    /// </summary>
    private bool IsRecordingStep =>
        CurrentState is CaptureSessionState.Recording or CaptureSessionState.RecordingPaused or CaptureSessionState.RecordingPausing;

    private readonly ISettingStore _settingStore;
    private readonly IPathProvider _pathProvider;
    private AudioRecordingSession _audioRecordingSession;
    /// <summary>
    /// The recorder in use. It starts as the second recorder when ShouldUseNewEncoder allows one,
    /// and StartRecording can swap it to _swScreenRecorder if starting fails.
    /// </summary>
    private IScreenRecorder _screenRecorder;
    private readonly IScreenRecorder _swScreenRecorder;
    /// <summary>
    /// Records which recorder kind was picked and whether that came from a fallback; it is passed
    /// into RecordingFinalizing and VideoProcessingContext so that later states carry it.
    /// </summary>
    private RecorderSelection _recorderSelection;
    private readonly IVideoEncoder _videoEncoder;
    private readonly IAudioEncoder _audioEncoder;
    private readonly IApiClient _apiClient;
    private readonly IMetadataService _metadataService;
    private readonly IAccountFeatureService _accountFeatureService;
    private readonly IErrorCollectService _errorCollectService;
    private readonly CaptureHistorySender _captureHistorySender;
    private readonly MicSoundDeviceFinder _micSoundDeviceFinder;
    private readonly bool _isTeams;
    /// <summary>
    /// Per-launch overrides set by Prepare; null means the saved setting is used instead.
    /// </summary>
    private bool? _recordSystemAudioOverride;
    private bool? _recordMicAudioOverride;
    private readonly MovieResolution _maxMovieResolution;
    private AppLaunchOrigin _launchOrigin = AppLaunchOrigin.Unkown;
    /// <summary>
    /// Null until Prepare runs; StartRecording awaits it only when asked to and when it has been
    /// set.
    /// </summary>
    private Task _fetchContractInfoTask;
    /// <summary>
    /// Holds the encoded video and its upload inputs between FinishRecording and a successful
    /// upload, so that RetryUpload can resend without encoding again; its files are deleted once it
    /// is cleared.
    /// </summary>
    private PendingUpload _pendingUpload;
    /// <summary>
    /// Counter that identifies the current upload attempt; progress callbacks compare against it to
    /// drop reports from an attempt that has already ended.
    /// </summary>
    private int _uploadAttemptId;

    /// <summary>
    /// The single record of which audio sources are enabled. Copies of it are handed to the audio
    /// session, so later toggles must pass a fresh copy to take effect there.
    /// </summary>
    private readonly Dictionary<AudioSource, bool> _recordingAudioStates = new Dictionary<AudioSource, bool>
    {
        { AudioSource.System, false },
        { AudioSource.Mic, false }
    };

    /// <summary>
    /// One token source for the whole session; it is never replaced, so once Cancel signals it,
    /// every later EnsureNotCanceled and FinishCanceledUploadIfRequested check sees the
    /// cancellation.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// Only _swScreenRecorder is always built. The other factory runs only when ShouldUseNewEncoder
    /// returns true, so a session holds one or two recorders, each wired to forward ElapsedTime
    /// changes and MaxRecordingTimeExceeded. _swScreenRecorder stays subscribed as the fallback
    /// target.
    /// </summary>
    public CaptureSession(ISettingStore settingStore, IPathProvider pathProvider, Func<IScreenRecorder> swScreenRecorderFactory, Func<IScreenRecorder> hwScreenRecorderFactory,
        IVideoEncoder videoEncoder, IAudioEncoder audioEncoder, IApiClient apiClient, IMetadataService metadataService, IAccountFeatureService accountFeatureService,
        IErrorCollectService errorCollectService, CaptureHistorySender captureHistorySender, bool isTeams, MicSoundDeviceFinder micSoundDeviceFinder = null)
    {
        _settingStore = settingStore;
        _pathProvider = pathProvider;
        _audioRecordingSession = new AudioRecordingSession(pathProvider);
        _audioRecordingSession.PropertyChanged += AudioRecordingSession_PropertyChanged;

        _swScreenRecorder = swScreenRecorderFactory();
        _swScreenRecorder.PropertyChanged += ScreenRecorder_PropertyChanged;
        _swScreenRecorder.MaxRecordingTimeExceeded += (s, e) => MaxRecordingTimeExceeded?.Invoke(this, EventArgs.Empty);

        _screenRecorder = _swScreenRecorder;
        _recorderSelection = new RecorderSelection.NormallySelected(_screenRecorder.Kind);

        if (ShouldUseNewEncoder(settingStore))
        {
            var hwScreenRecorder = hwScreenRecorderFactory();
            hwScreenRecorder.PropertyChanged += ScreenRecorder_PropertyChanged;
            hwScreenRecorder.MaxRecordingTimeExceeded += (s, e) => MaxRecordingTimeExceeded?.Invoke(this, EventArgs.Empty);
            _screenRecorder = hwScreenRecorder;

            _recorderSelection = new RecorderSelection.NormallySelected(_screenRecorder.Kind);
        }
        _videoEncoder = videoEncoder;
        _audioEncoder = audioEncoder;
        _apiClient = apiClient;
        _metadataService = metadataService;
        _accountFeatureService = accountFeatureService;
        _errorCollectService = errorCollectService;
        _captureHistorySender = captureHistorySender;
        _micSoundDeviceFinder = micSoundDeviceFinder ?? new MicSoundDeviceFinder();
        _isTeams = isTeams;

        // The levels are first copied straight from the audio session, then recomputed through the
        // saved enabled flags by InitializeAudioStatesFromSettings.
        SystemSoundLevel = _audioRecordingSession.SystemSoundLevel;
        MicSoundLevel = _audioRecordingSession.MicSoundLevel;
        // The saved GIF movie resolution, or the default when none is saved; EncodeToMp4Async uses
        // it as the size limit for Motion JPEG conversion.
        _maxMovieResolution = settingStore.LoadGifMovieResolution() ?? DefaultSetting.GifMaxMovieResolution;

        InitializeAudioStatesFromSettings();

        // Every session starts waiting for an area, which is one of the two states in which
        // StartRecording is accepted.
        CurrentState = new CaptureSessionState.WatingForAreaSelect();
    }

    /// <summary>
    /// Applies only the persisted flags, treating a missing value as off; launch overrides are
    /// applied later by Prepare through InitAudioRecording.
    /// </summary>
    private void InitializeAudioStatesFromSettings()
    {
        var systemAudio = _settingStore.LoadGifRecordSystemAudio() ?? false;
        var micAudio = _settingStore.LoadGifRecordMicAudio() ?? false;

        _recordingAudioStates[AudioSource.System] = systemAudio;
        _recordingAudioStates[AudioSource.Mic] = micAudio;

        UpdateSystemSoundLevel();
        UpdateMicSoundLevel();
    }

    /// <summary>
    /// Must run before StartRecording to have any effect there. It starts the contract fetch that
    /// StartRecording may await and records the launch origin that UploadVideoAsync sends. It also
    /// re-applies the audio flags with the given overrides.
    /// </summary>
    public void Prepare(AppLaunchOrigin launchOrigin, bool? recordSystemAudioOverride, bool? recordMicAudioOverride)
    {
        _fetchContractInfoTask = _accountFeatureService.StartFetchingContractInfoIfNeeded();

        _launchOrigin = launchOrigin;
        _recordSystemAudioOverride = recordSystemAudioOverride;
        _recordMicAudioOverride = recordMicAudioOverride;

        InitAudioRecording();
    }

    /// <summary>
    /// Two gates must both pass. The saved LoadUseNewVideoEncoder value, or the beta default when
    /// nothing is saved, must be true, and realtime encoding must be supported. Example: saved
    /// null, beta default true and no realtime support returns false, so only _swScreenRecorder is
    /// used.
    /// </summary>
    private bool ShouldUseNewEncoder(ISettingStore settingStore)
    {
        var betaDefault = new BetaDefaultSettingProvider();
        var newEncoderSetting = settingStore.LoadUseNewVideoEncoder();
        if (!(newEncoderSetting ?? betaDefault.UseNewVideoEncoder))
        {
            return false;
        }

        return new VideoFeatureAvailabilityChecker().IsRealtimeEncodingSupported;
    }

    /// <summary>
    /// Overrides win over settings and are not written back. The mic goes through
    /// UpdateMicRecordingAudioState so that turning it off also clears IsMicEnabledAutomatically,
    /// while system audio is written directly.
    /// </summary>
    private void InitAudioRecording()
    {
        if (_recordSystemAudioOverride.HasValue)
        {
            _recordingAudioStates[AudioSource.System] = _recordSystemAudioOverride.Value;
        }
        else
        {
            var isSystemAudioEnabled = _settingStore.LoadGifRecordSystemAudio() ?? false;
            _recordingAudioStates[AudioSource.System] = isSystemAudioEnabled;
        }

        if (_recordMicAudioOverride.HasValue)
        {
            UpdateMicRecordingAudioState(_recordMicAudioOverride.Value);
        }
        else
        {
            var isMicAudioEnabled = _settingStore.LoadGifRecordMicAudio() ?? false;
            UpdateMicRecordingAudioState(isMicAudioEnabled);
        }

        UpdateSystemSoundLevel();
        UpdateMicSoundLevel();
    }

    /// <summary>
    /// Deletes any files kept for a retry and disposes the token source; it does not stop the
    /// screen recorder or the audio session.
    /// </summary>
    public void Dispose()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Dispose start");
        CleanupPendingUpload();
        _cancellationTokenSource.Dispose();
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Dispose end");
    }

    /// <summary>
    /// Order matters: the audio session starts before the screen recorder, and the first frame
    /// timestamp from the screen recorder is then handed to the audio session. MaxRecordingTime is
    /// read after the optional contract wait so that it can reflect freshly fetched contract info.
    /// </summary>
    public async Task StartRecording(CaptureArea area, bool waitForLatestContractInfo)
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "StartRecording start");
        // RecordingRestarting is accepted because RestartRecording sets it just before calling
        // this method again with the stored CaptureArea.
        if (CurrentState is not (CaptureSessionState.WatingForAreaSelect or CaptureSessionState.RecordingRestarting))
        {
            throw new InvalidOperationException($"StartRecording can be called when CurrentState is WaitingForAreaSelect. CurrentState = {CurrentState}");
        }

        if (waitForLatestContractInfo && _fetchContractInfoTask != null)
        {
            await _fetchContractInfoTask;
        }

        MaxRecordingTime = _accountFeatureService.GetMaxRecordingTime();

        CaptureArea = area;
        CurrentState = new CaptureSessionState.StartingRecording();

        MicSoundDevice selectedMicDevice = null;
        // The device lookup runs only when the mic is enabled. The last saved device id is
        // preferred, then the first device found. Any lookup failure leaves the device null, and
        // the mic flag itself is kept.
        if (_recordingAudioStates[AudioSource.Mic])
        {
            try
            {
                var micDevices = _micSoundDeviceFinder.FindMicSoundDevices();
                var selectedDeviceId = _settingStore.LoadLastMicSoundDeviceId();
                selectedMicDevice = micDevices.FirstOrDefault(d => d.Id == selectedDeviceId) ?? micDevices.FirstOrDefault();
            }
            catch (Exception)
            {
            }
        }

        // A copy of the flags is passed so that the audio session does not share this dictionary
        // with the later toggle methods.
        _audioRecordingSession.SetupAudioSources(new Dictionary<AudioSource, bool>(_recordingAudioStates), selectedMicDevice);
        _audioRecordingSession.StartRecording();
        var isMicRecordingEnabled = _recordingAudioStates[AudioSource.Mic];
        if (isMicRecordingEnabled)
        {
            // Waits for the mic to be ready before screen capture starts, with 3000 as the limit
            // argument; this wait is skipped when the mic is off.
            await _audioRecordingSession.WaitForMicRecordingReady(isMicRecordingEnabled, 3000);
        }

        TimeSpan initialFrameTimestamp;
        try
        {
            initialFrameTimestamp = await _screenRecorder.StartRecording(area, MaxRecordingTime);
        }
        catch (Exception)
        {
            // On a start failure the session switches to _swScreenRecorder and records a Fallback
            // selection naming both kinds and the reason. If _swScreenRecorder was already in use,
            // the same recorder is simply tried a second time.
            var originalKind = _screenRecorder.Kind;
            _screenRecorder = _swScreenRecorder;
            _recorderSelection = new RecorderSelection.Fallback(originalKind, _screenRecorder.Kind, RecorderFallbackReason.StartRecordingFailed);

            try
            {
                initialFrameTimestamp = await _screenRecorder.StartRecording(area, MaxRecordingTime);
            }
            catch (Exception)
            {
                // With no screen recording the sound already started is stopped and its files go.
                await _audioRecordingSession.CancelRecording();
                throw;
            }
        }

        // The audio session receives the timestamp of the first captured frame only after the
        // screen recorder has started successfully.
        _audioRecordingSession.OnScreenRecordingStarted(initialFrameTimestamp);

        CurrentState = new CaptureSessionState.Recording();
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "StartRecording end");
    }

    public async Task PauseRecording()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "PauseRecording start");
        if (CurrentState is not CaptureSessionState.Recording)
        {
            throw new InvalidOperationException("PauseRecording can be called when CurrentState is Recording");
        }

        // Entering RecordingPausing before the awaits makes a second PauseRecording call fail the
        // Recording check, while IsRecordingStep still allows finishing or cancelling.
        CurrentState = new CaptureSessionState.RecordingPausing();

        // Audio is paused synchronously, before awaiting the screen recorder's pause.
        _audioRecordingSession.PauseRecording();
        await _screenRecorder.PauseRecording();

        CurrentState = new CaptureSessionState.RecordingPaused();
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "PauseRecording end");
    }

    public void ResumeRecording()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "ResumeRecording start");
        if (CurrentState is not CaptureSessionState.RecordingPaused)
        {
            throw new InvalidOperationException("ResumeRecording can be called when CurrentState is RecordingPaused");
        }

        // Both resumes are synchronous, and the state returns to Recording immediately after them.
        _audioRecordingSession.ResumeRecording();
        _screenRecorder.ResumeRecording();
        CurrentState = new CaptureSessionState.Recording();
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "ResumeRecording end");
    }

    /// <summary>
    /// When system audio is enabled but the audio session still reports Disabled (for example,
    /// before capture begins), Low is shown so the indicator reads as on. When system audio is
    /// disabled, Disabled is shown whatever the session reports.
    /// </summary>
    private void UpdateSystemSoundLevel()
    {
        if (_recordingAudioStates[AudioSource.System])
        {
            SystemSoundLevel = _audioRecordingSession.SystemSoundLevel is SoundLevel.Disabled
                ? SoundLevel.Low.Instance
                : _audioRecordingSession.SystemSoundLevel;
            return;
        }

        SystemSoundLevel = SoundLevel.Disabled.Instance;
    }

    private void UpdateMicSoundLevel()
    {
        if (_recordingAudioStates[AudioSource.Mic])
        {
            MicSoundLevel = _audioRecordingSession.MicSoundLevel is SoundLevel.Disabled
                ? SoundLevel.Low.Instance
                : _audioRecordingSession.MicSoundLevel;
            return;
        }

        MicSoundLevel = SoundLevel.Disabled.Instance;
    }

    /// <summary>
    /// Flips the flag, updates the displayed level, pushes a fresh copy of the flags to the audio
    /// session, and persists the new value. This works both before and during recording.
    /// </summary>
    public void ToggleSystemSound()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "ToggleSystemSound start");
        _recordingAudioStates[AudioSource.System] = !_recordingAudioStates[AudioSource.System];
        UpdateSystemSoundLevel();

        _audioRecordingSession.UpdateAudioRecordingState(new Dictionary<AudioSource, bool>(_recordingAudioStates));


        _settingStore.StoreGifRecordSystemAudio(_recordingAudioStates[AudioSource.System]);
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "ToggleSystemSound end");
    }

    public void ToggleMicSound()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "ToggleMicSound start");
        var shouldEnable = !_recordingAudioStates[AudioSource.Mic];
        SetMicEnabled(shouldEnable, false);
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "ToggleMicSound end");
    }

    /// <summary>
    /// An automatic enable marks IsMicEnabledAutomatically without persisting anything. A manual
    /// change is saved to settings. Any disable clears the automatic flag through
    /// UpdateMicRecordingAudioState. Example: (true, true) enables the mic for this session only,
    /// and a later manual toggle off both saves false and clears the flag.
    /// </summary>
    public void SetMicEnabled(bool isEnabled, bool isAutomatically)
    {
        UpdateMicRecordingAudioState(isEnabled);
        UpdateMicSoundLevel();

        _audioRecordingSession.UpdateAudioRecordingState(new Dictionary<AudioSource, bool>(_recordingAudioStates));

        if (isEnabled && isAutomatically)
        {
            IsMicEnabledAutomatically = true;
        }

        if (!isAutomatically)
        {
            _settingStore.StoreGifRecordMicAudio(_recordingAudioStates[AudioSource.Mic]);
        }
    }

    public async Task UpdateMicDevice(string deviceId)
    {
        // Outside a recording step this does nothing; the device chosen at start comes from
        // LoadLastMicSoundDeviceId instead.
        if (!IsRecordingStep)
        {
            return;
        }

        try
        {
            var micDevices = _micSoundDeviceFinder.FindMicSoundDevices();
            // An unknown device id is ignored, and any exception from the lookup or the switch is
            // swallowed, so recording continues on the current device.
            var selectedDevice = micDevices.FirstOrDefault(d => d.Id == deviceId);

            if (selectedDevice != null)
            {
                var isMicEnabled = _recordingAudioStates[AudioSource.Mic];
                await _audioRecordingSession.UpdateMicDevice(selectedDevice, isMicEnabled);
            }
        }
        catch (Exception)
        {
        }
    }

    private void UpdateMicRecordingAudioState(bool isEnabled)
    {
        _recordingAudioStates[AudioSource.Mic] = isEnabled;
        if (!isEnabled)
        {
            IsMicEnabledAutomatically = false;
        }
    }

    /// <summary>
    /// Two phases. First, a running recorder is cancelled, screen before audio. Then, if a
    /// post-recording step is in progress, only the token is signalled and that running
    /// FinishRecording or upload ends the session itself; otherwise the session ends here.
    /// </summary>
    public async Task Cancel()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel start");
        if (_screenRecorder.IsRecording)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel _screenRecorder.IsRecording start");
            CurrentState = new CaptureSessionState.RecordingCancelling();

            await _screenRecorder.CancelRecording();
            await _audioRecordingSession.CancelRecording();
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel _screenRecorder.IsRecording end");
        }

        // These states are set only after the recorders have finished, so in them cancellation has
        // to go through the token that FinishRecording and UploadPendingVideoAsync check.
        if (CurrentState is CaptureSessionState.RecordingFinalizing or CaptureSessionState.Encoding or CaptureSessionState.PreparingUpload
            or CaptureSessionState.Uploading or CaptureSessionState.WaitingForServer)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel _cancellationTokenSource.Cancel() before");
            _cancellationTokenSource.Cancel();
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel _cancellationTokenSource.Cancel() after");
        }
        else
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel FinishSession before");
            FinishSession();
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel FinishSession after");
        }
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "Cancel end");
    }

    /// <summary>
    /// Does nothing unless the screen recorder is running. The previous recordings are discarded
    /// and StartRecording is called again with the same area and without waiting for contract info.
    /// </summary>
    public async Task RestartRecording()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "RestartRecording start");
        if (_screenRecorder.IsRecording)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "RestartRecording _screenRecorder.IsRecording start");
            CurrentState = new CaptureSessionState.RecordingRestarting();

            await _screenRecorder.CancelRecording();
            await _audioRecordingSession.CancelRecording();
            await StartRecording(CaptureArea, waitForLatestContractInfo: false);
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "RestartRecording _screenRecorder.IsRecording end");
        }
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "RestartRecording end");
    }

    /// <summary>
    /// Flow: finalize both recorders, build the raw RecordedVideo, choose Encoding or
    /// PreparingUpload, run encoding while fetching metadata, store a PendingUpload and try the
    /// upload. A cancellation seen through EnsureNotCanceled ends the session here. Other
    /// exceptions still run the file cleanup and then propagate.
    /// </summary>
    public async Task FinishRecording(bool openBrowser, bool isCameraUsed)
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "FinishRecording start");
        if (!CanFinishRecording)
        {
            throw new InvalidOperationException($"FinishRecording can not be called when current state is '{CurrentState}'");
        }

        RecordedVideo recordedVideo = null;
        try
        {
            CurrentState = new CaptureSessionState.RecordingFinalizing(_recorderSelection);

            var videoResult = await _screenRecorder.FinishRecordingAsync();
            var audioResult = await _audioRecordingSession.FinishRecordingAsync();

            recordedVideo = new RecordedVideo(
                videoResult.Format,
                videoResult.FilePath,
                videoResult.Width,
                videoResult.Height,
                videoResult.Scale,
                videoResult.Duration,
                videoResult.Fps,
                audioResult.SystemAudioFilePath,
                audioResult.MicAudioFilePath);

            // Cancellation is checked only at fixed points, after finalizing and after starting
            // encoding; a Cancel that arrives during an await takes effect at the next check.
            EnsureNotCanceled();

            var processingContext = new VideoProcessingContext(_recorderSelection, videoResult.Format, videoResult.Duration);
            // Only Motion JPEG output needs real encoding, so only that format shows an Encoding
            // state starting at 0 percent; other formats go straight to PreparingUpload.
            CurrentState = videoResult.Format != VideoEncodingFormat.MotionJpeg
                ? new CaptureSessionState.PreparingUpload(processingContext)
                : new CaptureSessionState.Encoding(processingContext, 0);

            // Progress reports are applied only while the state is still Encoding, so a late
            // report cannot pull the state back from PreparingUpload or Uploading.
            var progressForEncode = new Progress<int>(percent =>
            {
                if (CurrentState is CaptureSessionState.Encoding encodingState)
                {
                    CurrentState = encodingState with { Percent = percent };
                }
            });

            // Encoding is started without awaiting it so that the metadata fetch below overlaps
            // with it.
            var encodeTask = EncodeToMp4Async(recordedVideo, progressForEncode);

            EnsureNotCanceled();

            var metaData = await _metadataService.GetMetadataAsync(CaptureArea);

            var encodedVideo = await encodeTask;
            _pendingUpload = new PendingUpload(
                encodedVideo,
                isCameraUsed,
                metaData,
                openBrowser,
                processingContext,
                videoResult.Width,
                videoResult.Height,
                videoResult.Scale.X);

            // UploadPendingVideoAsync handles its own failures by setting states, so reaching the
            // finally block does not mean the upload succeeded.
            await UploadPendingVideoAsync();
        }
        catch (TaskCanceledException)
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "FinishRecording TaskCanceledException start");
            FinishSession();
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "FinishRecording TaskCanceledException end");
        }
        finally
        {
            // The raw recording is always removed. When a PendingUpload remains (the upload failed
            // and can be retried), the audio files are kept because the encoded video still refers
            // to the same audio paths. When none remains, after success, cancellation or an error,
            // the audio files go too.
            if (_pendingUpload == null)
            {
                RemoveVideoAndAudioIfExist(recordedVideo);
            }
            else
            {
                RemoveOnlyVideoIfExist(recordedVideo);
            }
        }

        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "FinishRecording end");
    }

    /// <summary>
    /// Silently ignored unless the state is UploadFailed and the pending video is still held, so
    /// repeated clicks after a success or an exit do nothing.
    /// </summary>
    public async Task RetryUpload()
    {
        if (CurrentState is not CaptureSessionState.UploadFailed
            || _pendingUpload == null)
        {
            return;
        }

        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "RetryUpload start");
        await UploadPendingVideoAsync();
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "RetryUpload end");
    }

    private async Task UploadPendingVideoAsync()
    {
        var pendingUpload = _pendingUpload
            ?? throw new InvalidOperationException("There is no pending video to upload.");

        // A Cancel that arrived before this point ends the session without starting a transfer.
        if (FinishCanceledUploadIfRequested())
        {
            return;
        }

        var initialProgress = new VideoUploadProgress.Sending(0, 0, new UploadTransferRate.Unavailable());
        VideoUploadProgress lastProgress = initialProgress;
        // Each attempt takes a new id. Example: the first attempt gets 1; if it fails,
        // InvalidateUploadAttempt moves the counter to 2, so a late Sending report from attempt 1
        // is dropped instead of replacing UploadFailed with Uploading; a retry then takes 3.
        var attemptId = Interlocked.Increment(ref _uploadAttemptId);
        CurrentState = new CaptureSessionState.Uploading(pendingUpload.ProcessingContext, initialProgress);

        // Sending reports map to Uploading and WaitingForResponse reports map to WaitingForServer;
        // the last report seen is kept so that a failure state can show how far the transfer got.
        var progressForUpload = new Progress<VideoUploadProgress>(progress =>
        {
            if (Volatile.Read(ref _uploadAttemptId) != attemptId)
            {
                return;
            }

            lastProgress = progress;
            CurrentState = progress switch
            {
                VideoUploadProgress.Sending sending => new CaptureSessionState.Uploading(
                    pendingUpload.ProcessingContext,
                    sending),
                VideoUploadProgress.WaitingForResponse waiting => new CaptureSessionState.WaitingForServer(
                    pendingUpload.ProcessingContext,
                    waiting),
                _ => throw new ArgumentOutOfRangeException(nameof(progress))
            };
        });

        // Filled by UploadVideoAsync with one entry per failed proxy attempt and copied into the
        // UploadFailed state.
        var attemptDiagnostics = new List<UploadAttemptDiagnostic>();

        (ImageUrl Url, bool IsUserForDeviceIdFound) uploadResult;
        try
        {
            uploadResult = await UploadVideoAsync(
                pendingUpload.Video,
                pendingUpload.IsCameraUsed,
                pendingUpload.MetaData,
                progressForUpload,
                attemptDiagnostics);
        }
        catch (FailHttpStatusException e)
        {
            // The attempt is invalidated before the cancel check, so no progress report can
            // overwrite the state that follows.
            InvalidateUploadAttempt(attemptId);

            // A failure caused by the user's Cancel ends the session and deletes the pending files
            // instead of offering a retry.
            if (FinishCanceledUploadIfRequested())
            {
                return;
            }

            CurrentState = CreateUploadFailedState(
                pendingUpload,
                new UploadFailure.HttpStatus(e.StatusCode),
                lastProgress,
                attemptDiagnostics);
            return;
        }
        catch (HttpRequestException)
        {
            InvalidateUploadAttempt(attemptId);

            if (FinishCanceledUploadIfRequested())
            {
                return;
            }

            CurrentState = CreateUploadFailedState(
                pendingUpload,
                new UploadFailure.ConnectionFailed(),
                lastProgress,
                attemptDiagnostics);
            return;
        }
        catch (TaskCanceledException)
        {
            InvalidateUploadAttempt(attemptId);

            if (FinishCanceledUploadIfRequested())
            {
                return;
            }

            CurrentState = CreateUploadFailedState(
                pendingUpload,
                new UploadFailure.TimedOut(),
                lastProgress,
                attemptDiagnostics);
            return;
        }
        catch (VelretraIdStoreException ex)
        {
            InvalidateUploadAttempt(attemptId);
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "UploadPendingVideoAsync VelretraIdStoreException start");
            _ = SendExceptionIgnoringErrorAsync(ex);
            _error.OnNext(
                Multilingual.Search(Multilingual.Key.ErrorVelretraIdStoreFailed) + "\r\n\r\n" + ex.Message + "\r\n" +
                Multilingual.Search(Multilingual.Key.SaveLocation) + ": " + ex.SaveDirectory);
            CleanupPendingUpload();
            FinishSession();
            ErrorTrailLogger.AddTrail(nameof(CaptureSession), "UploadPendingVideoAsync VelretraIdStoreException end");
            return;
        }
        catch (Exception e)
        {
            InvalidateUploadAttempt(attemptId);
            // Reporting is fire-and-forget through SendExceptionIgnoringErrorAsync, so a failing
            // report cannot change the state chosen below.
            _ = SendExceptionIgnoringErrorAsync(e);

            if (FinishCanceledUploadIfRequested())
            {
                return;
            }

            CurrentState = CreateUploadFailedState(
                pendingUpload,
                new UploadFailure.Unexpected(e.ToString()),
                lastProgress,
                attemptDiagnostics);
            return;
        }

        // Success path: stale progress is cut off before CompleteUpload moves the state to
        // WatingForFinish.
        InvalidateUploadAttempt(attemptId);
        CompleteUpload(pendingUpload, uploadResult.Url, uploadResult.IsUserForDeviceIdFound);
    }

    /// <summary>
    /// Returns true, after deleting the pending files and ending the session, only when Cancel has
    /// signalled the token; callers must return immediately when it does.
    /// </summary>
    private bool FinishCanceledUploadIfRequested()
    {
        if (!_cancellationTokenSource.IsCancellationRequested)
        {
            return false;
        }

        CleanupPendingUpload();
        FinishSession();
        return true;
    }

    private void InvalidateUploadAttempt(int attemptId)
    {
        // The compare-and-swap advances the counter only if no newer attempt has taken it, so
        // invalidating an old id never disturbs a newer attempt.
        Interlocked.CompareExchange(ref _uploadAttemptId, attemptId + 1, attemptId);
    }

    private void CompleteUpload(PendingUpload pendingUpload, ImageUrl url, bool isUserForDeviceIdFound)
    {
        // Metadata entries "app", "title" and "url" are passed when present and as null otherwise.
        _captureHistorySender.Send(
            _isTeams,
            url.TeamName,
            HistoryCaptureType.Video,
            url.UrlForClipboard,
            pendingUpload.Video.FilePath,
            DateTimeOffset.UtcNow,
            pendingUpload.Video.Duration,
            pendingUpload.RecordedWidth,
            pendingUpload.RecordedHeight,
            pendingUpload.RecordedScale,
            new CaptureMetadata(
                pendingUpload.MetaData.TryGetValue("app", out var app) ? app : null,
                pendingUpload.MetaData.TryGetValue("title", out var title) ? title : null,
                pendingUpload.MetaData.TryGetValue("url", out var pageUrl) ? pageUrl : null));

        // The team or personal format setting is used, depending on the session kind, with the
        // default when unset; the default also replaces it when the account lacks the file URL
        // clipboard format feature.
        var format = (_isTeams
            ? _settingStore.LoadCopyURLFormatTeams()
            : _settingStore.LoadCopyURLFormatPersonal()) ?? DefaultSetting.CopyURLFormat;
        if (!_accountFeatureService.IsFileURLClipboardFormatAvailable())
        {
            format = DefaultSetting.CopyURLFormat;
        }

        // After success only the audio files are deleted; the encoded video file stays, since its
        // path has just been handed to the history sender.
        RemoveOnlyAudioIfExist(pendingUpload.Video);
        _pendingUpload = null;
        // The browser opens if the user asked for it, or if the server returned a new id, meaning
        // no user was found for this device. Copying to the clipboard defaults to on.
        CurrentState = new CaptureSessionState.WatingForFinish(
            url,
            pendingUpload.OpenBrowser || !isUserForDeviceIdFound,
            _settingStore.LoadCopyURLToClipboard() ?? true,
            format,
            pendingUpload.ProcessingContext);
    }

    /// <summary>
    /// Fire-and-forget helper: a failure to send the report is swallowed so that it cannot surface
    /// as an unobserved error or replace the original failure.
    /// </summary>
    private async Task SendExceptionIgnoringErrorAsync(Exception e)
    {
        try
        {
            await _errorCollectService.SendExceptionAsync(e);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Throws the same exception type that FinishRecording catches, so a cancellation takes the
    /// FinishSession path there.
    /// </summary>
    private void EnsureNotCanceled()
    {
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            throw new TaskCanceledException();
        }
    }

    /// <summary>
    /// Idempotent once Exit is reached. From UploadFailed the retained files are deleted first,
    /// because no retry can happen after exit.
    /// </summary>
    public void FinishSession()
    {
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "FinishSession start");
        if (CurrentState is CaptureSessionState.Exit)
        {
            return;
        }

        if (CurrentState is CaptureSessionState.UploadFailed)
        {
            CleanupPendingUpload();
        }
        CurrentState = new CaptureSessionState.Exit();
        ErrorTrailLogger.AddTrail(nameof(CaptureSession), "FinishSession end");
    }

    /// <summary>
    /// MP4 input is copied, not re-encoded, to a sibling with "_2" added to the name (rec.mp4
    /// becomes rec_2.mp4), so that FinishRecording can delete the raw file while the copy is
    /// uploaded. File.Copy without overwrite throws if that name already exists.
    /// </summary>
    private async Task<RecordedVideo> EncodeToMp4Async(RecordedVideo video, IProgress<int> progress)
    {
        if (video.Format == VideoEncodingFormat.Mp4)
        {
            var outputPath = Path.Combine(
                Path.GetDirectoryName(video.FilePath),
                Path.GetFileNameWithoutExtension(video.FilePath) + "_2.mp4");
            File.Copy(video.FilePath, outputPath);

            return new RecordedVideo(
                VideoEncodingFormat.Mp4,
                outputPath,
                video.Width,
                video.Height,
                video.Scale,
                video.Duration,
                video.Fps,
                video.SystemAudioFilePath,
                video.MicAudioFilePath);
        }

        // Only MP4 and Motion JPEG are accepted; any other format ends FinishRecording with an
        // ArgumentException.
        if (video.Format != VideoEncodingFormat.MotionJpeg)
        {
            throw new ArgumentException("Encoding format it not Motion JPEG");
        }

        var encodedFilePath = Path.ChangeExtension(video.FilePath, ".MP4");
        var sizeCalculator = new VideoSizeCalculator();
        // The size limit follows the orientation of the recording: width at least height, square
        // included, uses the stored resolution, and portrait uses its Swapped form. Example: a
        // 1080×1920 recording is fitted inside the swapped limit.
        var resolution = video.Width >= video.Height ? _maxMovieResolution : _maxMovieResolution.Swapped;
        sizeCalculator.Calculate(video.Width, video.Height, resolution.Width, resolution.Height, out var encodedWidth, out var encodedHeight);
        return await _videoEncoder.EncodeToMp4Async(video, encodedFilePath, encodedWidth, encodedHeight, progress);
    }

    private async Task<(ImageUrl Url, bool IsUserForDeviceIdFound)> UploadVideoAsync(
        RecordedVideo video,
        bool isCameraUsed,
        Dictionary<string, string> metaData,
        IProgress<VideoUploadProgress> progress,
        List<UploadAttemptDiagnostic> attemptDiagnostics)
    {
        // AutoProxyRetryer may run the upload delegate more than once, passing a different
        // useIeProxyConfig value each time.
        var autoProxyRetryer = new AutoProxyRetryer(_settingStore);
        var velretraId = _settingStore.LoadVelretraId("");
        var betaDefault = new BetaDefaultSettingProvider();
        var reduceMicNoise = _settingStore.LoadReduceMicNoise() ?? betaDefault.ReduceMicNoise;
        var launchOrigin = _launchOrigin.ToApiValue();

        try
        {
            var uploadVideo = new Video
            {
                FilePath = video.FilePath,
                SystemAudioFilePath = video.SystemAudioFilePath,
                MicAudioFilePath = video.MicAudioFilePath,
                Width = video.Width,
                Height = video.Height,
                Scale = video.Scale.X,
                Duration = video.Duration
            };

            var volumeNormalization = _settingStore.LoadVideoVolumeNormalization() ?? true;
            // The same pending upload, the same metadata and the session's cancellation token are
            // used on every attempt, so a Cancel stops whichever attempt is running.
            var result = await autoProxyRetryer.InvokeAsync(
                async useIeProxyConfig =>
                {
                    // Attempt numbers count the failures recorded so far. Example: the first try
                    // is 1; if it fails and the retryer tries again, that try is 2.
                    var attemptNumber = attemptDiagnostics.Count + 1;
                    try
                    {
                        return await (_isTeams
                            ? _apiClient.UploadMp4AsyncForTeams(
                                uploadVideo,
                                isCameraUsed,
                                reduceMicNoise,
                                volumeNormalization,
                                velretraId,
                                metaData,
                                launchOrigin,
                                useIeProxyConfig,
                                progress,
                                _cancellationTokenSource.Token)
                            : _apiClient.UploadMp4AsyncForStandard(
                                uploadVideo,
                                isCameraUsed,
                                reduceMicNoise,
                                volumeNormalization,
                                velretraId,
                                metaData,
                                launchOrigin,
                                useIeProxyConfig,
                                progress,
                                _cancellationTokenSource.Token));
                    }
                    catch (Exception e)
                    {
                        attemptDiagnostics.Add(CreateUploadAttemptDiagnostic(attemptNumber, useIeProxyConfig, e));
                        throw;
                    }
                });

            // A non-null id in the result is stored for later uploads and marks the device user as
            // not found, which makes CompleteUpload open the browser.
            var isUserForDeviceIdFound = true;
            if (result.VelretraId != null)
            {
                isUserForDeviceIdFound = false;
                _settingStore.StoreVelretraId(result.VelretraId);
            }

            // The analytics event is sent only after a successful upload.
            VideoAnalytics.SendUploadVideoEvent(video.Duration, video.HasSystemAudio, video.HasMicAudio, isCameraUsed);
            return (new ImageUrl(result.VelretraUrl, result.Token, "mp4", _isTeams, result.TeamName), isUserForDeviceIdFound);
        }
        catch (FailHttpStatusException ex)
        {
            // A Forbidden response clears the stored Pro expiry before the exception reaches the
            // caller's HttpStatus handling.
            if (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                _settingStore.StoreProExpiresAt(null);
            }
            throw;
        }
    }

    private static UploadAttemptDiagnostic CreateUploadAttemptDiagnostic(
        int attemptNumber,
        bool useIeProxyConfig,
        Exception exception)
    {
        var exceptions = new List<Exception>();
        // Walks the InnerException chain from the outermost exception inward, so the HResult list
        // reads from outer to inner.
        for (Exception current = exception; current != null; current = current.InnerException)
        {
            exceptions.Add(current);
        }

        var webException = exceptions.OfType<WebException>().FirstOrDefault();
        var socketException = exceptions.OfType<SocketException>().FirstOrDefault();
        // Each HResult is cast to uint for eight-digit hex, so -1 prints as 0xFFFFFFFF. Web and
        // socket details come from the first such exception in the chain, or null when the chain
        // has none.
        return new UploadAttemptDiagnostic(
            attemptNumber,
            useIeProxyConfig,
            exception.ToString(),
            string.Join(" -> ", exceptions.Select(e => $"0x{(uint)e.HResult:X8}")),
            webException?.Status.ToString(),
            socketException?.SocketErrorCode.ToString());
    }

    /// <summary>
    /// Measured when an upload fails, so the failure state shows which files existed and how large
    /// they were.
    /// </summary>
    private static UploadFileSizes GetUploadFileSizes(RecordedVideo video)
    {
        return new UploadFileSizes(
            GetRequiredFileSize(video.FilePath),
            GetOptionalFileSize(video.SystemAudioFilePath),
            GetOptionalFileSize(video.MicAudioFilePath));
    }

    private static UploadFileSize GetRequiredFileSize(string filePath)
    {
        // A missing path is treated differently by file kind: for the required video file it is
        // Unavailable("PathMissing"), while GetOptionalFileSize reports a missing audio path as
        // NotAttached.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new UploadFileSize.Unavailable("PathMissing");
        }

        return MeasureFileSize(filePath);
    }

    private static UploadFileSize GetOptionalFileSize(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new UploadFileSize.NotAttached();
        }

        return MeasureFileSize(filePath);
    }

    private static UploadFileSize MeasureFileSize(string filePath)
    {
        try
        {
            // FileInfo.Length throws FileNotFoundException, an IOException, when the file is gone,
            // so a deleted file yields Unavailable with that type name and HResult. Exceptions
            // outside the filter still propagate.
            return new UploadFileSize.Measured(new FileInfo(filePath).Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            return new UploadFileSize.Unavailable($"{e.GetType().Name} (HResult=0x{(uint)e.HResult:X8})");
        }
    }

    /// <summary>
    /// Snapshots the failure kind, the last progress report, the file sizes and a copy of the
    /// attempt list into one state object.
    /// </summary>
    private static CaptureSessionState.UploadFailed CreateUploadFailedState(
        PendingUpload pendingUpload,
        UploadFailure failure,
        VideoUploadProgress lastProgress,
        IReadOnlyList<UploadAttemptDiagnostic> attemptDiagnostics)
    {
        return new CaptureSessionState.UploadFailed(
            pendingUpload.ProcessingContext,
            failure,
            lastProgress,
            GetUploadFileSizes(pendingUpload.Video),
            attemptDiagnostics.ToArray());
    }

    private void RemoveVideoAndAudioIfExist(RecordedVideo video)
    {
        if (video == null)
        {
            return;
        }

        RemoveOnlyVideoIfExist(video);
        RemoveOnlyAudioIfExist(video);
    }

    private void RemoveOnlyVideoIfExist(RecordedVideo video)
    {
        if (video == null)
        {
            return;
        }

        // File.Exists returns false for a null or empty path, so absent files and absent audio
        // tracks are skipped. Delete errors are ignored, leaving the file behind.
        if (File.Exists(video.FilePath))
        {
            try
            {
                File.Delete(video.FilePath);
            }
            catch (Exception)
            {
            }
        }
    }

    private void RemoveOnlyAudioIfExist(RecordedVideo video)
    {
        if (video == null)
        {
            return;
        }

        if (File.Exists(video.SystemAudioFilePath))
        {
            try
            {
                File.Delete(video.SystemAudioFilePath);
            }
            catch (Exception)
            {
            }
        }

        if (File.Exists(video.MicAudioFilePath))
        {
            try
            {
                File.Delete(video.MicAudioFilePath);
            }
            catch (Exception)
            {
            }
        }
    }

    private void CleanupPendingUpload()
    {
        // The field is cleared before deleting, so a second call from FinishSession or Dispose
        // finds nothing and deletes nothing.
        var pendingUpload = _pendingUpload;
        _pendingUpload = null;
        RemoveVideoAndAudioIfExist(pendingUpload?.Video);
    }

    /// <summary>
    /// Reads ElapsedTime from the recorder in use, whichever recorder raised the event.
    /// </summary>
    private void ScreenRecorder_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ElapsedTime))
        {
            ElapsedTime = _screenRecorder.ElapsedTime;
        }
    }

    /// <summary>
    /// Live levels pass through unchanged while a source is enabled, unlike the Update methods,
    /// which show Low instead of Disabled; a disabled source always shows Disabled.
    /// </summary>
    private void AudioRecordingSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AudioRecordingSession.SystemSoundLevel))
        {
            if (_recordingAudioStates[AudioSource.System])
            {
                SystemSoundLevel = _audioRecordingSession.SystemSoundLevel;
            }
            else
            {
                SystemSoundLevel = SoundLevel.Disabled.Instance;
            }
        }
        else if (e.PropertyName == nameof(AudioRecordingSession.MicSoundLevel))
        {
            if (_recordingAudioStates[AudioSource.Mic])
            {
                MicSoundLevel = _audioRecordingSession.MicSoundLevel;
            }
            else
            {
                MicSoundLevel = SoundLevel.Disabled.Instance;
            }
        }
    }

    /// <summary>
    /// Everything needed to resend without recording or encoding again, including the recorded size
    /// and scale that CompleteUpload passes to the history sender.
    /// </summary>
    private sealed record PendingUpload(
        RecordedVideo Video,
        bool IsCameraUsed,
        Dictionary<string, string> MetaData,
        bool OpenBrowser,
        VideoProcessingContext ProcessingContext,
        int RecordedWidth,
        int RecordedHeight,
        double RecordedScale);
}
