/*
 * View model behind the auto-recording window. Initialize hooks up the finish shortcut and the
 * replay window-message service. It may ask once about system audio, checks replay availability,
 * and then starts RecordLoop. That loop records one clip at a time through the session, waits for
 * its upload, then plays a sound, raises notifications, and may open the browser and copy the URL.
 * The shown status is built by combining IsInitialized, IsStopping and the session status.
 * Callback must be set before Initialize, because the loop and the error path both call it.
 * Dispose ends the loop and releases every derived property collected in _disposables.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Service;
using Velretra.Model;
using Reactive.Bindings.Extensions;
using Reactive.Bindings;
using Velretra.VelretraGIF.UI.Service;
using Velretra.Messaging;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.VelretraGIF.Model;
using System.Windows.Forms;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.VelretraGIF.Properties;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    public sealed class AutoRecordingViewModel : IDisposable
    {
        private const string SoundResourceNameStop = "Velretra.VelretraGIF.Resources.stop.wav";
        private const string SoundResourceNameUploaded = "Velretra.VelretraGIF.Resources.upload.wav";
        /// <summary>
        /// Played in place of finishing when the finish shortcut is pressed while the session is
        /// still encoding or uploading.
        /// </summary>
        private const string SoundResourceNameUnaccepted = "Velretra.VelretraGIF.Resources.pause.wav";

        public ReactiveProperty<string> WindowTitle { get; } = new ReactiveProperty<string?>();

        /// <summary>
        /// When true, it takes precedence over every other state in CurrentStatus.
        /// </summary>
        public ReactiveProperty<bool> IsStopping { get; } = new ReactiveProperty<bool>(mode: ReactivePropertyMode.Default);

        public ReactiveProperty<bool> IsInitialized { get; } = new ReactiveProperty<bool>(mode: ReactivePropertyMode.Default);

        /// <summary>
        /// Raised by FinishRecording right after the session is told to finish, before the stop
        /// sound plays.
        /// </summary>
        public event EventHandler NotifyUploadStartIfNotActive;

        /// <summary>
        /// Raised after each successful upload and carries the browser URL, before any browser
        /// opening or clipboard copy.
        /// </summary>
        public event EventHandler<NotifyUploadCompleteEventArgs> NotifyUploadCompleteIfNotActive;

        private readonly AutoRecordingSession _autoRecordingSession;

        private readonly IShellService _shellService;

        private readonly ISettingStore _settingStore;

        private readonly AutoRecordingShortcutKeyManager _shortcutKeyManager;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        private readonly IWindowMessageServiceFactory _windowMessageServiceFactory;

        private readonly SoundPlayService _soundPlayService;

        private readonly InstantReplayAvailabilityChecker _instantReplayAvailabilityChecker;

        private readonly ErrorDisplayer _errorDisplayer;
        private readonly IErrorCollectService _errorCollectService;

        /// <summary>
        /// Checked once at the start of each loop pass, so setting it lets the current pass finish
        /// before the loop exits.
        /// </summary>
        private bool _isDisposed = false;

        private Task? _loopTask;

        private IWindowMessageService? _windowMessageService;

        public AutoRecordingViewModel(
            AutoRecordingSession autoRecordingSession,
            IShellService shellService,
            ISettingStore settingStore,
            AutoRecordingShortcutKeyManager shortcutKeyManager,
            IWindowMessageServiceFactory windowMessageServiceFactory, 
            SoundPlayService soundPlayService,
            InstantReplayAvailabilityChecker instantReplayAvailabilityChecker, 
            ErrorDisplayer errorDisplayer,
            IErrorCollectService errorCollectService)
        {
            _autoRecordingSession = autoRecordingSession;
            _shellService = shellService;
            _settingStore = settingStore;
            _shortcutKeyManager = shortcutKeyManager;
            _windowMessageServiceFactory = windowMessageServiceFactory;
            _soundPlayService = soundPlayService;
            _instantReplayAvailabilityChecker = instantReplayAvailabilityChecker;
            _errorDisplayer = errorDisplayer;
            _errorCollectService = errorCollectService;
        }

        /// <summary>
        /// RecordLoop, the Initialize error path and the topmost message all call this without a
        /// null check.
        /// </summary>
        public ICallback Callback { get; set; }

        public ReactiveProperty<int> Progress
        {
            get { return _autoRecordingSession.Progress; }
        }

        public ReactiveProperty<Status> CurrentStatus
        {
            get
            {
                // Stopping wins whenever IsStopping is true. Otherwise the status stays
                // Initializing until IsInitialized is set, then shows Recording while the session
                // records and Uploading for any other session status. For example, initialized,
                // not stopping, and session EncodingAndUploading gives Uploading. Each access
                // builds a new subscription, and _disposables releases it on Dispose.
                return Observable
                        .CombineLatest(
                            IsInitialized,
                            IsStopping,
                            _autoRecordingSession.Status,
                            (isInitialized, isStopping, sessionStatus) =>
                                !isStopping
                                    ? isInitialized ? sessionStatus != AutoRecordingSession.RecordingStatus.Recording
                                    ? Status.Uploading : Status.Recording : Status.Initializing : Status.Stopping)
                        .ToReactiveProperty(Status.Initializing)
                        .AddTo(_disposables);
            }
        }

        private ReactiveProperty<bool> IsEncodingAndUploading
        {
            // True only for Uploading. The three getters below return this, so the upload status,
            // progress bar and cancel button show and hide together.
            get { return CurrentStatus.Select(x => x == Status.Uploading).ToReactiveProperty().AddTo(_disposables); }
        }

        public ReactiveProperty<bool> IsRecordingStatusVisible
        {
            get
            {
                return CurrentStatus.Select(x => x == Status.Recording).ToReactiveProperty().AddTo(_disposables);
            }
        }

        public ReactiveProperty<bool> IsInitializingStatusVisible
        {
            get
            {
                return CurrentStatus.Select(x => x == Status.Initializing).ToReactiveProperty().AddTo(_disposables);
            }
        }

        public ReactiveProperty<bool> IsUploadingStatusVisible
        {
            get { return IsEncodingAndUploading; }
        }

        public ReactiveProperty<bool> IsProgressVisible
        {
            get { return IsEncodingAndUploading; }
        }

        public ReactiveProperty<bool> IsCancelButtonVisible
        {
            get { return IsEncodingAndUploading; }
        }

        public ReactiveProperty<bool> IsFinishButtonVisible
        {
            // Negates the upload flag, so the finish button shows in Initializing and Stopping as
            // well as in Recording.
            get { return IsEncodingAndUploading.Select(x => !x).ToReactiveProperty().AddTo(_disposables); }
        }

        public ReactiveProperty<bool> IsShortcutKeyTextVisible
        {
            get { return IsEncodingAndUploading.Select(x => !x).ToReactiveProperty().AddTo(_disposables); }
        }

        public ReactiveProperty<string> ShortcutKeyName
        {
            // A disabled shortcut, or none yet before Initialize starts the manager, shows as an
            // empty name.
            get
            {
                return _shortcutKeyManager.ShortcutKeyFinish
                    .Select(x => x == null || x.IsDisabled ? "" : x.ToString())
                    .ToReactiveProperty()
                    .AddTo(_disposables);
            }
        }

        public ReactiveProperty<SoundLevel?> SystemSoundLevel
        {
            get { return _autoRecordingSession.SystemSoundLevel; }
        }

        public ReactiveProperty<SoundLevel?> MicSoundLevel
        {
            get { return _autoRecordingSession.MicSoundLevel; }
        }

        /// <summary>
        /// The sound icons are enabled only while recording; they are disabled during initializing,
        /// uploading and stopping.
        /// </summary>
        public ReactiveProperty<bool> IsSystemSoundIconEnabled
        {
            get
            {
                return CurrentStatus.Select(x => x == Status.Recording).ToReactiveProperty().AddTo(_disposables);
            }
        }

        public ReactiveProperty<bool> IsMicSoundIconEnabled
        {
            get
            {
                return CurrentStatus.Select(x => x == Status.Recording).ToReactiveProperty().AddTo(_disposables);
            }
        }

        /// <summary>
        /// The flag is set first so RecordLoop stops at its next check. The handler is removed
        /// before the service is disposed. The service is null if Initialize never ran, which is
        /// why it is checked first.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            if (_windowMessageService != null)
            {
                _windowMessageService.ControlMessageReceived -= WindowMessageServiceOnControlMessageReceived;
                _windowMessageService.Dispose();
            }
            _shortcutKeyManager.Stop();
            _autoRecordingSession.Dispose();
            _disposables.Dispose();
        }

        public async Task Initialize()
        {
            WindowTitle.Value = "EvsaLio";

            _shortcutKeyManager.OnFinishShortcutPressed += ShortcutKeyManager_OnFinishShortcutPressed;
            _shortcutKeyManager.Start();

            // Registers under the name AutoRecordingLauncher checks for, which lets later launches
            // find this instance and message it.
            _windowMessageService =
                _windowMessageServiceFactory.Create(MessagingConstants.ServiceNameForVelretraReplay);
            _windowMessageService.ControlMessageReceived += WindowMessageServiceOnControlMessageReceived;

            // Asks only once: a null setting means the user has never answered, and the answer is
            // stored. The session was built without system audio (the unset setting), so a yes
            // turns it on at once, which stores it too.
            if (_settingStore.LoadReplayRecordSystemAudio() == null)
            {
                var result =
                    MessageBox.Show(Resources.ReplayRecordAudioConfirmation, "EvsaLio",
                        MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                    _autoRecordingSession.ToggleSystemSound();
                else
                    _settingStore.StoreReplayRecordSystemAudio(false);
            }

            // IsInitialized is set only after the loop task exists. If the availability check
            // fails, the status stays Initializing and the window is closed through Callback.
            try
            {
                var availability = await _instantReplayAvailabilityChecker.CheckAvailability();
                _loopTask = RecordLoop(availability);
                IsInitialized.Value = true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to check InstantReplay availability : {e}");
                MessageBox.Show(Multilingual.Search(Multilingual.Key.ErrorProxy), "EvsaLio", MessageBoxButtons.OK);
                Callback.CloseWindow();
            }
        }
        
        /// <summary>
        /// Only two message types act here. SettingsUpdated re-reads the finish key, and
        /// MakeInstantReplayTopMost brings the window forward; any other type is ignored.
        /// </summary>
        private void WindowMessageServiceOnControlMessageReceived(object sender, ControlMessage controlMessage)
        {
            switch (controlMessage.MessageType)
            {
                case ControlMessageType.SettingsUpdated:
                    _shortcutKeyManager.ReloadSettings();
                    break;
                case ControlMessageType.MakeInstantReplayTopMost:
                    Callback.MakeTopMost();
                    break;
            }
        }

        private async void ShortcutKeyManager_OnFinishShortcutPressed(object sender, EventArgs eventArgs)
        {
            // While the session is encoding and uploading, a finish press only plays the rejection
            // sound and is otherwise ignored.
            if (_autoRecordingSession.Status.Value == AutoRecordingSession.RecordingStatus.EncodingAndUploading)
            {
                await _soundPlayService.PlaySoundAsync(SoundResourceNameUnaccepted);
            }
            else
            {
                FinishRecording();
            }
        }

        public async void FinishRecording()
        {
            _autoRecordingSession.FinishRecording();
            NotifyUploadStartIfNotActive?.Invoke(this, EventArgs.Empty);
            await PlaySoundIfNeededAsync(SoundResourceNameStop);
        }

        public void CancelUploading()
        {
            _autoRecordingSession.CancelCurrentRecording();
        }

        private async Task RecordLoop(InstantReplayAvailability availability)
        {
            while (!_isDisposed)
            {
                // The display area is read again on every pass, so each recording uses the main
                // display as it is at that moment.
                var captureArea = Callback.GetMainDisplayArea();
                // A TaskCanceledException from this block is swallowed, and the loop goes straight
                // to the next recording. Any other exception is reported and shown, and the loop
                // continues as well.
                try
                {
                    // RecordOnce completes only after the upload finishes. It returns the URLs and
                    // whether a user was found for the device id.
                    var (imageUrl, isUserForDeviceIdFound) =
                        await _autoRecordingSession.RecordOnce(captureArea, availability);
                    await PlaySoundIfNeededAsync(SoundResourceNameUploaded);

                    NotifyUploadCompleteIfNotActive?.Invoke(this,
                        new NotifyUploadCompleteEventArgs
                        {
                            Url = imageUrl.UrlForBrowser
                        });

                    if (ShouldOpenBrowser(isUserForDeviceIdFound))
                        _shellService.OpenUrlInBrowser(imageUrl.UrlForBrowser, true);

                    if (ShouldCopyURL())
                    {
                        // Teams sessions read the Teams format and others read the personal one,
                        // and an unset value falls back to the default. On FreeFeature
                        // availability the default is used whatever is stored.
                        var copyUrlFormat = (_autoRecordingSession.IsTeams
                                                ? _settingStore.LoadCopyURLFormatTeams()
                                                : _settingStore.LoadCopyURLFormatPersonal()) ??
                                            DefaultSetting.CopyURLFormat;
                        if (availability == InstantReplayAvailability.FreeFeature)
                        {
                            copyUrlFormat = DefaultSetting.CopyURLFormat;
                        }
                        // PageURL copies the clipboard URL and FileURL copies the file URL; any other
                        // value throws, which the general handler below reports.
                        var urlForCopy = copyUrlFormat switch
                        {
                            CopyURLFormat.PageURL => imageUrl.UrlForClipboard,
                            CopyURLFormat.FileURL => imageUrl.FileUrl,
                            _ => throw new ArgumentOutOfRangeException(nameof(copyUrlFormat))
                        };
                        await _shellService.SetClipboardText(urlForCopy);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Do nothing
                }
                catch (Exception e)
                {
                    // The error is sent to the collector before it is shown to the user.
                    await _errorCollectService.SendExceptionAsync(e);
                    _errorDisplayer.DisplayError(e, null);
                }
            }
        }

        /// <summary>
        /// Opens the browser when the setting is unset or true, and always when no user was found
        /// for the device id. For example, a setting of false with isUserForDeviceIdFound false
        /// still opens it.
        /// </summary>
        private bool ShouldOpenBrowser(bool isUserForDeviceIdFound)
        {
            return (_settingStore.LoadOpenBrowser() ?? true) || !isUserForDeviceIdFound;
        }

        private bool ShouldCopyURL()
        {
            // An unset setting counts as true, so the URL is copied by default.
            return _settingStore.LoadCopyURLToClipboard() ?? true;
        }

        private async Task PlaySoundIfNeededAsync(string resourceName)
        {
            // An unset setting counts as true, so sounds play by default.
            if (_settingStore.LoadPlaySound() ?? true)
            {
                await _soundPlayService.PlaySoundAsync(resourceName);
            }
        }

        public void OnSettingIconClick()
        {
            _shellService.LaunchGyStationSetting();
        }

        public void ToggleSystemSound()
        {
            _autoRecordingSession.ToggleSystemSound();
        }

        public void ToggleMicSound()
        {
            _autoRecordingSession.ToggleMicSound();
        }

        public void OnUrlNotificationClick(string url)
        {
            _shellService.OpenUrlInBrowser(url, false);
        }

        /// <summary>
        /// Derived only by CurrentStatus, which checks Stopping first, then Initializing, then
        /// picks Recording or Uploading.
        /// </summary>
        public enum Status
        {
            Initializing,
            Recording,
            Uploading,
            Stopping,
        }

        /// <summary>
        /// Host hooks the view model calls: the capture area for each recording, bringing the
        /// window to the top, and closing it after a failed initialization.
        /// </summary>
        public interface ICallback
        {
            CaptureArea GetMainDisplayArea();
            void MakeTopMost();
            void CloseWindow();
        }

        public class NotifyUploadCompleteEventArgs : EventArgs
        {
            public string Url { get; init; }
        }
    }
}
