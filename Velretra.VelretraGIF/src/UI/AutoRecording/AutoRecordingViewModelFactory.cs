/*
 * Gathers the services a replay recording window needs and assembles its view model on request.
 * AutoRecordingLauncher calls Create once per launch, after the environment checks pass and no
 * running instance is found, passing the Teams flag from the capture options and the guessed
 * launch origin. Create builds the session with the encoder, API, metadata and history services,
 * then wraps it in the view model with the UI-side services. The setting store and error collector
 * go to both the session and the view model, so both read and write the same settings.
 */
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Service;
using Velretra.VelretraGIF.Model.Service;
using Velretra.Messaging;
using System;
using Velretra.Error;
using Velretra.Error.UI;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    /// <summary>
    /// Builds a view model with its own session, video encoder and shortcut manager; the other
    /// dependencies are passed along shared.
    /// </summary>
    public class AutoRecordingViewModelFactory
    {
        private readonly IApiClient _apiClient;
        private readonly AutoRecorderFactory _autoRecorderFactory;
        private readonly IErrorCollectService _errorCollectService;
        private readonly IMetadataService _metadataService;
        private readonly ISettingStore _settingStore;
        private readonly IShellService _shellService;
        private readonly CaptureHistorySender _captureHistorySender;
        /// <summary>
        /// Invoked in Create, so each view model gets its own manager, which the view model starts
        /// in Initialize and stops in Dispose.
        /// </summary>
        private readonly Func<AutoRecordingShortcutKeyManager> _shortcutKeyManagerFactory;
        /// <summary>
        /// Invoked once per Create, whereas the audio encoder below is a single instance handed to
        /// every session.
        /// </summary>
        private readonly Func<IVideoEncoder> _videoEncoderFactory;
        private readonly IAudioEncoder _audioEncoder;
        private readonly IWindowMessageServiceFactory _windowMessageServiceFactory;
        private readonly SoundPlayService _soundPlayService;
        private readonly InstantReplayAvailabilityChecker _instantReplayAvailabilityChecker;
        private readonly ErrorDisplayer _errorDisplayer;

        /// <summary>
        /// Only stores its arguments; nothing is invoked or checked here, so a failing factory
        /// delegate surfaces only when Create runs.
        /// </summary>
        public AutoRecordingViewModelFactory(
            AutoRecorderFactory autoRecorderFactory,
            ISettingStore settingStore,
            Func<IVideoEncoder> videoEncoderFactory,
            IAudioEncoder audioEncoder,
            IApiClient apiClient,
            IMetadataService metadataService,
            IShellService shellService,
            Func<AutoRecordingShortcutKeyManager> shortcutKeyManagerFactory,
            IErrorCollectService errorCollectService, 
            CaptureHistorySender captureHistorySender,
            IWindowMessageServiceFactory windowMessageServiceFactory,
            SoundPlayService soundPlayService,
            InstantReplayAvailabilityChecker instantReplayAvailabilityChecker,
            ErrorDisplayer errorDisplayer)
        {
            _autoRecorderFactory = autoRecorderFactory;
            _settingStore = settingStore;
            _videoEncoderFactory = videoEncoderFactory;
            _audioEncoder = audioEncoder;
            _apiClient = apiClient;
            _metadataService = metadataService;
            _shellService = shellService;
            _captureHistorySender = captureHistorySender;
            _shortcutKeyManagerFactory = shortcutKeyManagerFactory;
            _errorCollectService = errorCollectService;
            _windowMessageServiceFactory = windowMessageServiceFactory;
            _soundPlayService = soundPlayService;
            _instantReplayAvailabilityChecker = instantReplayAvailabilityChecker;
            _errorDisplayer = errorDisplayer;
        }

        /// <summary>
        /// Each call makes a new session and invokes both factories, so view models never share
        /// encoder or shortcut state.
        /// </summary>
        public AutoRecordingViewModel Create(bool isTeams, AppLaunchOrigin launchOrigin)
        {
            // Session arguments are positional: isTeams later decides whether the view model loads
            // the Teams or the personal copy-URL format, and the two trailing nulls fill the
            // session's last parameters.
            return new AutoRecordingViewModel(
                new AutoRecordingSession(
                    _autoRecorderFactory, _settingStore, _videoEncoderFactory.Invoke(), 
                    _audioEncoder, _apiClient, _metadataService, _errorCollectService, 
                    _captureHistorySender, isTeams, launchOrigin, null, null),
                _shellService,
                _settingStore,
                _shortcutKeyManagerFactory.Invoke(),
                _windowMessageServiceFactory,
                _soundPlayService,
                _instantReplayAvailabilityChecker,
                _errorDisplayer,
                _errorCollectService);
        }
    }
}
