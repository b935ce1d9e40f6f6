/*
 * Runs the tray-resident station process. Start chooses a path by LaunchMode: it either does a
 * one-shot job (registration, balloon, upload hand-off, capture-history append) and exits, or
 * becomes the resident instance through RunInBackground. Paths that could clash with a running
 * instance first check, through the client for the station's own service name, whether another
 * process already serves it; if one does, they forward a ControlMessage and exit. While resident,
 * WindowMessageService_ControlMessageReceived dispatches requests from other processes, EventBus
 * events re-apply settings, and each new capture-history list goes to the screen-launcher windows
 * and the notification scheduler. Exits go through ShutdownApp, which disposes this object, closes
 * the scheduler and shuts the WPF application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Velretra.Analytics;
using Velretra.Base.Utils;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.CaptureHistory;
using Velretra.GyStation.Model.Event;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.Properties;
using Velretra.GyStation.UI.App;
using Velretra.GyStation.UI.App.Notification;
using Velretra.GyStation.UI.App.Notification.Definitions;
using Velretra.GyStation.UI.App.ProcessWatch;
using Velretra.GyStation.UI.App.Video;
using Velretra.GyStation.UI.Settings;
using Velretra.GyStation.UI.Upload;
using Velretra.Messaging;
using Velretra.Model;
using Velretra.ShortcutKey.Model.Settings;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using Newtonsoft.Json;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Velretra.Base.Setting.Store;
using Velretra.Base.Setting;
using System.Windows;

namespace Velretra.GyStation.UI.App
{
    /// <summary>
    /// AppView にて Binding するための ViewModel クラスです。
    /// </summary>
    public class AppViewModel : IDisposable
    {
        private readonly Navigator _navigator;
        private readonly AppShortcutKeyManager _shortcutManager;
        private readonly AppRegistrar _appRegistrar;
        private readonly CustomUrlSchemeRegistrar _customUrlSchemeRegistrar;
        private readonly ISettingStore _settingStore;
        private readonly IShellService _shellService;
        private readonly IWindowMessageServiceFactory _windowMessageServiceFactory;
        /// <summary>
        /// Stored alongside the four clients below; those clients are built once in the
        /// constructor, one per fixed service name.
        /// </summary>
        private readonly Func<string, IWindowMessageClient> _windowMessageClientFactory;
        /// <summary>
        /// Null until RunInBackground or RunUntilAllFilesUploaded creates it for the station's own
        /// service name. Dispose disposes it and sets it back to null, so a second Dispose skips
        /// it.
        /// </summary>
        private IWindowMessageService? _windowMessageService;
        /// <summary>
        /// Client for this process's own service name: a live service under that name means another
        /// instance is already resident, and work is forwarded to it.
        /// </summary>
        private readonly IWindowMessageClient _windowMessageClient;
        private readonly IWindowMessageClient _windowMessageClientForReplay;
        /// <summary>
        /// The two screen-launcher clients only receive messages after a check that their window
        /// service exists.
        /// </summary>
        private readonly IWindowMessageClient _windowMessageClientForScreenLauncher;
        private readonly IWindowMessageClient _windowMessageClientForTasktrayScreenLauncher;
        /// <summary>
        /// Set at the top of Start. It stays null if an error is resolved before Start, and the
        /// error handler treats that case as a reason to shut down.
        /// </summary>
        private LaunchOption _launchOption;
        private readonly EventBus _eventBus;
        private readonly UploaderViewModel _uploaderViewModel;
        private readonly OldShortcutKeyDataMigrater _oldShortcutKeyDataMigrater;
        private readonly GameProcessDetector _gameProcessDetector;
        private readonly NotificationDisplayDecider _notificationDisplayDecider;
        private readonly IShortcutKeyStore _shortcutKeyStore;

        private readonly IAnalyticsSender _analyticsSender;
        private readonly ClientInfo _clientInfo;
        private readonly AnalyticsEventWindowMessageHandler _analyticsEventWindowMessageHandler;
        private readonly AggregateVideoWarmupProcessKeeper _videoWarmupProcessKeeper;

        private readonly CaptureHistoryManager _captureHistoryManager;
        private readonly NotificationSchedulerController _notificationSchedulerController;

        /// <summary>
        /// Owns the reactive properties, the settings and history subscriptions, and the warmup
        /// keeper. Dispose releases it whatever the disposing flag is.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public ReactiveProperty<string> NotifyIconTitle { get; }
        public ReactiveProperty<Icon> IconForNotifyIcon { get; }
        /// <summary>
        /// Starts false. Only the balloon, background and upload paths set it true, so one-shot
        /// modes never show a tray icon.
        /// </summary>
        public ReactiveProperty<bool> IsNotifyIconVisible { get; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Private source of the tray title, tray icon and both variant-selector flags. It is
        /// recomputed from settings on each SettingsUpdatedEvent.
        /// </summary>
        private ReactiveProperty<bool> RunAsTeamsMode { get; } = new ReactiveProperty<bool>();

        public ReactiveProperty<bool> IsDefaultVariantSelectorVisible { get; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// This flag and IsDefaultVariantTeamsSelected both come from RunAsTeamsMode, so exactly
        /// one of them is true at any time.
        /// </summary>
        public ReactiveProperty<bool> IsDefaultVariantPersonalSelected { get; }
        public ReactiveProperty<bool> IsDefaultVariantTeamsSelected { get; }

        public UploaderViewModel UploaderViewModel => _uploaderViewModel;

        public AppViewModel(
            Navigator navigator,
            AppShortcutKeyManager shortcutManager,
            AppRegistrar appRegistrar,
            CustomUrlSchemeRegistrar customUrlSchemeRegistrar,
            ISettingStore settingStore,
            IShellService shellService,
            IWindowMessageServiceFactory windowMessageServiceFactory,
            Func<string, IWindowMessageClient> windowMessageClientFactory,
            IErrorService errorService,
            ErrorDisplayer errorDisplayer,
            EventBus eventBus,
            UploaderViewModel uploaderViewModel,
            OldShortcutKeyDataMigrater oldShortcutKeyDataMigrater,
            GameProcessDetector gameProcessDetector,
            NotificationDisplayDecider notificationDisplayDecider,
            IShortcutKeyStore shortcutKeyStore,
            AnalyticsEventWindowMessageHandler analyticsEventWindowMessageHandler,
            IApiClient apiClient,
            IAnalyticsSender analyticsSender,
            ClientInfo clientInfo)
        {
            _navigator = navigator;
            _shortcutManager = shortcutManager;
            _appRegistrar = appRegistrar;
            _customUrlSchemeRegistrar = customUrlSchemeRegistrar;
            _settingStore = settingStore;
            _shellService = shellService;

            _windowMessageServiceFactory = windowMessageServiceFactory;
            _windowMessageClientFactory = windowMessageClientFactory;
            _windowMessageClient = windowMessageClientFactory(MessagingConstants.ServiceNameForGyStation);
            _windowMessageClientForReplay = windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraReplay);
            _windowMessageClientForScreenLauncher = windowMessageClientFactory(MessagingConstants.ServiceNameForScreenLauncher);
            _windowMessageClientForTasktrayScreenLauncher = windowMessageClientFactory(MessagingConstants.ServiceNameForTasktrayScreenLauncher);

            _eventBus = eventBus;
            _uploaderViewModel = uploaderViewModel;
            _oldShortcutKeyDataMigrater = oldShortcutKeyDataMigrater;
            _gameProcessDetector = gameProcessDetector;
            _notificationDisplayDecider = notificationDisplayDecider;
            _shortcutKeyStore = shortcutKeyStore;
            _analyticsSender = analyticsSender;
            _clientInfo = clientInfo;
            _analyticsEventWindowMessageHandler = analyticsEventWindowMessageHandler;

            // The keeper is given the client type and is owned by this object through
            // _disposables, so it is released on Dispose together with the subscriptions.
            _videoWarmupProcessKeeper = new AggregateVideoWarmupProcessKeeper(shellService, windowMessageClientFactory, clientInfo.Type);

            _captureHistoryManager = new CaptureHistoryManager();

            // The scheduler is wrapped by the controller, and ShutdownApp awaits CloseAsync on the
            // controller before the application shuts down.
            _notificationSchedulerController = new NotificationSchedulerController(
                new NotificationScheduler(
                    settingStore,
                    apiClient,
                    shellService,
                    analyticsSender,
                    clientInfo
                ));
            _disposables.Add(_videoWarmupProcessKeeper);

            SubscribeErrorService(errorService, errorDisplayer);

            // Assigned before the derived properties are built. The projections read the
            // property's current value when they subscribe, so each one starts from the resolved
            // variant rather than the false default.
            RunAsTeamsMode.Value = ShouldRunAsTeamsMode();
            NotifyIconTitle = RunAsTeamsMode
                .Select(runAsTeams => runAsTeams ? Velretra.GyStation.Properties.Resources.TasktrayToolTipTeams : Velretra.GyStation.Properties.Resources.TasktrayToolTipStandard)
                .ToReactiveProperty()
                .AddTo(_disposables);
            IconForNotifyIcon = RunAsTeamsMode
                .Select(runAsTeams => GetNotificationIconForVariant(runAsTeams))
                .ToReactiveProperty()
                .AddTo(_disposables);
            // The selector is shown only for ClientType.Both, the only type whose variant depends
            // on a stored setting.
            IsDefaultVariantSelectorVisible.Value = clientInfo.Type == ClientType.Both;
            IsDefaultVariantPersonalSelected = RunAsTeamsMode
                .Select(runAsTeams => !runAsTeams)
                .ToReactiveProperty()
                .AddTo(_disposables);
            IsDefaultVariantTeamsSelected = RunAsTeamsMode
                .ToReactiveProperty()
                .AddTo(_disposables);
        }

        /// <summary>
        /// Each reported error is displayed and then resolved at once through ResolveCurrentError.
        /// On resolution, the process exits if Start has not run yet or if the mode is short-lived.
        /// Resident modes keep running after an error.
        /// </summary>
        private void SubscribeErrorService(IErrorService errorService, ErrorDisplayer errorDisplayer)
        {
            //エラー発生機構の購読
            errorService.OnNewError += (sender, args) =>
            {
                errorDisplayer.DisplayError(args.Exception, args.Message);
                errorService.ResolveCurrentError();
            };
            //エラー解決機構の購読
            errorService.OnErrorResolved += (sender, args) =>
            {
                if (_launchOption == null)
                {
                    ShutdownApp();
                }
                else
                {
                    // Balloon and the two upload modes exit on a resolved error. Other modes, such
                    // as Normal or StartResident, carry on.
                    switch (_launchOption.LaunchMode)
                    {
                        case LaunchMode.Balloon:
                        case LaunchMode.UploadFile:
                        case LaunchMode.UploadFileTeams:
                            ShutdownApp();
                            break;
                        default:
                            break;
                    }
                }
            };
        }

        /// <summary>
        /// Normal gives false and Teams gives true. Both reads the stored variant and falls back to
        /// DefaultSetting.ShortcutKeyAppVariant when none is stored, so Both with nothing stored
        /// follows the default. Any other enum value throws.
        /// </summary>
        private bool ShouldRunAsTeamsMode()
        {
            switch (_clientInfo.Type)
            {
                case ClientType.Normal:
                    return false;
                case ClientType.Teams:
                    return true;
                case ClientType.Both:
                    return (_settingStore.LoadShortcutKeyAppVariant() ?? DefaultSetting.ShortcutKeyAppVariant) == ShortcutKeyAppVariant.Teams;
                default:
                    throw new ArgumentException("Unexptected clientInfo.Type");
            }
        }

        /// <summary>
        /// Stores the variant and then posts SettingsUpdatedEvent. The subscription made in
        /// RunInBackground then reruns ShouldRunAsTeamsMode, which updates the title, the icon and
        /// the selector flags; before RunInBackground nothing reacts except the store.
        /// </summary>
        public void UpdateDefaultVariant(bool runAsTeams)
        {
            _settingStore.StoreShortcutKeyAppVariant(runAsTeams ? ShortcutKeyAppVariant.Teams : ShortcutKeyAppVariant.Standard);
            _eventBus.Post(new SettingsUpdatedEvent());
        }

        /// <summary>
        /// 変種アプリケーションに応じて、TaskTray に表示する通知アイコンを返す
        /// </summary>
        /// <param name="isTeams"></param>
        /// <returns></returns>
        private Icon GetNotificationIconForVariant(bool isTeams)
        {
            // A major version of 10 or higher picks the notification-styled icon resources;
            // earlier systems get the regular icons. The isTeams flag picks the variant within
            // each pair.
            if (Environment.OSVersion.Version.Major >= 10) // WindowsNTのVersion 10.0 = Windows10
            {
                return isTeams ? Resources.IconVelretraTeamsNotification : Resources.IconGyazowinNotification;
            }
            else
            {
                return isTeams ? Resources.IconVelretraTeams : Resources.IconGyazowin;
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Guards against repeat calls, since several shutdown paths can reach Dispose more than
        /// once.
        /// </summary>
        private bool _disposedValue = false;

        /// <summary>
        /// On the first call with disposing true, this stops the shortcut manager, disposes the
        /// message service and the game detector, and removes the static display-settings handler.
        /// The handler must be removed, or the static event keeps this object reachable. Later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _shortcutManager.Stop();

                    if (_windowMessageService != null)
                    {
                        _windowMessageService.Dispose();
                        _windowMessageService = null;
                    }
                    _gameProcessDetector.Dispose();
                    SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
                }

                _disposables.Dispose();

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// The launch option is stored before any branch so that the error handler can see the mode
        /// even if a branch fails partway through.
        /// </summary>
        public void Start(LaunchOption launchOption)
        {
            _launchOption = launchOption;
            switch (launchOption.LaunchMode)
            {
                case LaunchMode.Balloon:
                    HandleBalloonMode(launchOption.Arguments);
                    break;
                // If a resident instance exists, it is asked to open its settings window and this
                // process exits. Otherwise this process becomes resident itself and then opens the
                // window.
                case LaunchMode.Option:
                    if (_windowMessageClient.DoesWindowMessageServiceExist())
                    {
                        _windowMessageClient.SendControlMessage(new ControlMessage(ControlMessageType.LaunchSettingsWindow));
                        ShutdownApp();
                        break;
                    }
                    RunInBackground();
                    _navigator.NavigateToSettingsEditWindow(SettingsTabs.General);
                    break;
                case LaunchMode.StartResident:
                    HandleStartResident();
                    break;
                case LaunchMode.Normal:
                    RunInBackground();
                    break;
                case LaunchMode.ContextMenuOn:
                    _appRegistrar.RegisterToContextMenu();
                    ShutdownApp();
                    break;
                case LaunchMode.ContextMenuOff:
                    _appRegistrar.UnregisterFromContextMenu();
                    ShutdownApp();
                    break;
                // Per-variant schemes follow the client type. For example, Both registers
                // personal, Teams and station schemes, and Teams registers only Teams and station.
                // The station scheme is always registered.
                case LaunchMode.RegisterCustomSchemeUrl:
                    if (_clientInfo.Type == ClientType.Normal || _clientInfo.Type == ClientType.Both)
                    {
                        _customUrlSchemeRegistrar.RegisterPersonal();
                    }
                    if (_clientInfo.Type == ClientType.Teams || _clientInfo.Type == ClientType.Both)
                    {
                        _customUrlSchemeRegistrar.RegisterTeams();
                    }
                    _customUrlSchemeRegistrar.RegisterGyStation();
                    ShutdownApp();
                    break;
                // Unregistration ignores the client type and removes all three schemes, so it also
                // clears a scheme left by a different type.
                case LaunchMode.UnregisterCustomSchemeUrl:
                    _customUrlSchemeRegistrar.UnregisterPersonal();
                    _customUrlSchemeRegistrar.UnregisterTeams();
                    _customUrlSchemeRegistrar.UnregisterGyStation();
                    try
                    {
                        ToastNotificationManagerCompat.Uninstall();
                    }
                    catch (Exception)
                    {
                        // 通知センター登録の削除に失敗しても、他の処理で問題がないため、処理を継続する
                    }
                    ShutdownApp();
                    break;
                // Arguments[0] holds the file path. Both upload modes differ only in the isTeams
                // flag passed along.
                case LaunchMode.UploadFile:
                    HandleUploadFileLaunchMode(launchOption.Arguments[0], false);
                    break;
                case LaunchMode.UploadFileTeams:
                    HandleUploadFileLaunchMode(launchOption.Arguments[0], true);
                    break;
                // Arguments[0] holds the id of the parent process this window lives alongside.
                case LaunchMode.ScreenLauncher:
                    HandleScreenLauncherMode(launchOption.Arguments[0]);
                    break;
                case LaunchMode.AppendCaptureHistory:
                    HandleAppendCaptureHistoryLaunchMode(launchOption.Arguments[0]);
                    break;
                case LaunchMode.NotificationClick:
                    // The wait gives the analytics event time to be sent before the exit.
                    OnNotificationClick(launchOption.Arguments[0]);
                    // Arguments[1] carries the analytics payload, and Arguments[0] the click URL
                    // already handled by OnNotificationClick, so this mode needs both arguments.
                    _analyticsEventWindowMessageHandler.HandleEventMessage(launchOption.Arguments[1]);
                    SleepAndShutdownApp();
                    break;
                default:
                    throw new ArgumentException($"Unsupported LaunchMode = ${launchOption.LaunchMode}");
            }
        }

        /// <summary>
        /// A non-numeric argument exits without showing anything; for example "abc" fails TryParse.
        /// Otherwise the launcher window is requested and the process lives until the parent exits.
        /// If the parent cannot be found or the wait fails, the error is dropped and the process
        /// exits straight away.
        /// </summary>
        private async void HandleScreenLauncherMode(string parentProcessIdArg)
        {
            if (!int.TryParse(parentProcessIdArg, out var parentProcessId))
            {
                ShutdownApp();
                return;
            }

            ShowScreenLauncherWindowEvent?.Invoke(this, EventArgs.Empty);
            try
            {
                var parentProcess = Process.GetProcessById(parentProcessId);
                await parentProcess.WaitForExitAsync(
                    ProcessExtensions.CancelBehavior.CancelWaiting);
            }
            catch (Exception)
            { /* 親プロセスの終了までのエラーは捨てておく */ }
            ShutdownApp();
        }

        public event EventHandler? ShowScreenLauncherWindowEvent;
        public event EventHandler? ShowTasktrayScreenLauncherWindowEvent;

        /// <summary>
        /// When a resident instance exists, the path is forwarded as UploadFile or UploadFileTeams
        /// and this process exits. Otherwise this process starts its own service before uploading,
        /// so the completion handler is attached and later upload launches can forward to it.
        /// </summary>
        private void HandleUploadFileLaunchMode(string filePath, bool isTeams)
        {
            if (_windowMessageClient.DoesWindowMessageServiceExist())
            {
                var messageType = ControlMessageType.UploadFile;
                if (isTeams)
                {
                    messageType = ControlMessageType.UploadFileTeams;
                }
                _windowMessageClient.SendControlMessage(new ControlMessage(messageType, filePath));
                ShutdownApp();
            }
            else
            {
                RunUntilAllFilesUploaded();
                OnUploadFileRequested(filePath, isTeams);
            }
        }

        /// <summary>
        /// Parses the request, appends it, then waits up to 60 seconds for the manager to close.
        /// The finally block makes every outcome, including a parse failure or a timeout, end with
        /// ShutdownApp. The token source is released when the method returns.
        /// </summary>
        private async void HandleAppendCaptureHistoryLaunchMode(string requestData)
        {
            using var cts = new System.Threading.CancellationTokenSource();
            try
            {
                var request = AppendCaptureHistoryRequest.ParseJSON(requestData);
                _captureHistoryManager.AppendHistory(request);
                var timeout = TimeSpan.FromSeconds(60);
                cts.CancelAfter(timeout);
                await _captureHistoryManager.Close(cts.Token);
            }
            catch (TaskCanceledException) { /* 履歴変更イベントが処理されきれなかったとしても、中途半端に処理されたままアプリケーションが終了しても問題がない */ }
            catch (Exception) { /* 想定外のエラーは全て徹底的に握りつぶす */ }
            finally
            {
                ShutdownApp();
            }
        }

        /// <summary>
        /// An unset value counts as true and is written back, so after the first start the setting
        /// is stored explicitly. True registers the app for startup and becomes resident; false
        /// exits.
        /// </summary>
        private void HandleStartResident()
        {
            bool keepInTaskTray = (_settingStore.LoadKeepInTaskTray() ?? true); //注:keepInTaskTrayの標準値はtrue
            _settingStore.StoreKeepInTaskTray(keepInTaskTray);
            if (keepInTaskTray)
            {
                _appRegistrar.RegisterToStartupApps();
                RunInBackground();
            }
            else
            {
                ShutdownApp();
            }
        }

        /// <summary>
        /// balloonメッセージを表示するモード
        /// </summary>
        /// <param name="args"></param>
        private async void HandleBalloonMode(List<string> args)
        {
            IsNotifyIconVisible.Value = true;
            await Task.Delay(TimeSpan.FromMilliseconds(1500));

            ParseAndDisplayBalloonMessage(args.FirstOrDefault() ?? "");
            SleepAndShutdownApp();
        }

        /// <summary>
        /// メッセージをパースし、通知を表示します。
        /// </summary>
        /// <param name="rawMessage"></param>
        private void ParseAndDisplayBalloonMessage(string rawMessage)
        {
            var balloonMessage = BalloonMessage.Parse(rawMessage);
            if (balloonMessage != null)
            {
                // A file path selects the thumbnail variant.
                if (balloonMessage.FilePath != null)
                {
                    _shellService.SendBalloonMessageWithThumbnail(
                        balloonMessage.Title,
                        balloonMessage.Content,
                        balloonMessage.Url,
                        isTeams: balloonMessage.IsTeams,
                        option: balloonMessage.Option,
                        filePath: balloonMessage.FilePath);
                }
                else
                {
                    _shellService.SendBalloonMessage(
                        balloonMessage.Title,
                        balloonMessage.Content,
                        balloonMessage.Url,
                        isTeams: balloonMessage.IsTeams,
                        option: balloonMessage.Option);
                }
            }
        }

        /// <summary>
        /// Dispose runs first, stopping shortcuts, the message service, the detector and the
        /// subscriptions. The scheduler close is then awaited before the WPF application shuts
        /// down. Because the method is async void, callers continue immediately and do not observe
        /// its failures.
        /// </summary>
        private async void ShutdownApp()
        {
            Dispose();
            await _notificationSchedulerController.CloseAsync();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// 3秒待機してから、アプリケーションを終了する。
        /// 3秒以下で終了すると、パターンによって通知バルーンが表示されないタイミングが発生する
        /// </summary>
        private async void SleepAndShutdownApp()
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            ShutdownApp();
        }


        /// <summary>
        /// The order matters: old shortcut data is migrated before ApplyCurrentSetting so that the
        /// migrated keys are the ones applied, and every handler is attached before the shortcut
        /// manager and the detector start.
        /// </summary>
        private void RunInBackground()
        {
            // One resident instance: when another process owns the station's message window, this
            // start leaves the work to it and exits.
            if (_windowMessageClient.DoesWindowMessageServiceExist())
            {
                ShutdownApp();
                return;
            }

            _oldShortcutKeyDataMigrater.MigrateIfNeeded();

            IsNotifyIconVisible.Value = true;
            _shortcutManager.ApplyCurrentSetting();

            // Registers this process under the same service name that the existence check above
            // looks for.
            _windowMessageService = _windowMessageServiceFactory.Create(MessagingConstants.ServiceNameForGyStation);
            _windowMessageService.ControlMessageReceived += WindowMessageService_ControlMessageReceived;

            _shortcutManager.OnFinishInstantReplayWhenNotRunning += ShortcutManager_OnFinishInstantReplayWhenNotRunning;

            // Each settings change re-applies shortcuts, restarts the warmup process if fast
            // startup is still on, recomputes the variant and refreshes launcher visibility.
            _eventBus.AsObservable<SettingsUpdatedEvent>()
                .Subscribe(_ =>
                {
                    _shortcutManager.ApplyCurrentSetting();
                    ApplyVideoFastStartupSetting(restartWarmupProcess: true);
                    RunAsTeamsMode.Value = ShouldRunAsTeamsMode();
                    UpdateScreenLauncherVisibility();
                })
                .AddTo(_disposables);
            _eventBus.AsObservable<ExitStationRequestedEvent>()
                .Subscribe(_ =>
                {
                    _shortcutManager.Stop();
                    ShutdownApp();
                });

            _shortcutManager.Start();

            _gameProcessDetector.GameDetected += GameProcessDetector_OnGameDetected;
            _gameProcessDetector.Start();

            UpdateScreenLauncherVisibility();
            // On the first application, false starts the warmup process instead of restarting it.
            ApplyVideoFastStartupSetting(restartWarmupProcess: false);
            // Runs without being awaited; the delay inside does not hold up the rest of this
            // start.
            PrefetchDeviceInfoAfterDelay();

            // This static SystemEvents handler is removed in Dispose.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            _analyticsSender.SendEvent("session_start", new Dictionary<string, object>());

            // The scheduler is handed the full definition list at each resident start.
            _notificationSchedulerController.ReplaceNotifications(NotificationDefinitions.AllNotifications);

            // Each new history list is first pushed to any open launchers and then given to the
            // scheduler. The async lambda is not awaited by the source, so a slow scheduler does
            // not block later lists.
            _captureHistoryManager.CaptureHistories
                .Subscribe(async (histories) =>
                {
                    NotifyNewCaptureHistoriesToScreenLauncher(histories);
                    await _notificationSchedulerController.HandleNewHistories(histories);
                })
                .AddTo(_disposables);
        }

        public event EventHandler<VisibilityEventArgs>? ScreenLauncherVisibilityUpdatedEvent;

        /// <summary>
        /// Listeners first get a hidden state and then the current setting, so a visible launcher
        /// is hidden and shown again after a display change.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
        {
            ScreenLauncherVisibilityUpdatedEvent?.Invoke(this, new VisibilityEventArgs { IsVisible = false });
            UpdateScreenLauncherVisibility();
        }

        /// <summary>
        /// An unset value counts as enabled. Disabled stops the warmup process. Enabled restarts it
        /// after a settings change and starts it at the first call.
        /// </summary>
        private void ApplyVideoFastStartupSetting(bool restartWarmupProcess)
        {
            var isFastStartupActive = _settingStore.LoadVideoFastStartup() ?? true;
            if (!isFastStartupActive)
            {
                _videoWarmupProcessKeeper.Stop();
                return;
            }

            if (restartWarmupProcess)
            {
                _videoWarmupProcessKeeper.Restart();
            }
            else
            {
                _videoWarmupProcessKeeper.Start();
            }
        }

        private async void PrefetchDeviceInfoAfterDelay()
        {
            /*メインプロセス起動後、最初はプロセス 起動のほうを優先する。
            1分たったら端末情報チェックチェックを起動する。*/
            await Task.Delay(TimeSpan.FromSeconds(60));
            await _notificationDisplayDecider.PrefetchDeviceInfo();
        }

        /// <summary>
        /// Carries the launcher visibility. Its value is fixed when the args are created.
        /// </summary>
        public class VisibilityEventArgs : EventArgs
        {
            public bool IsVisible { get; init; }
        }

        private void UpdateScreenLauncherVisibility()
        {
            // Anything other than Disabled counts as visible. An unset value falls back to the
            // default location.
            bool visible = (_settingStore.LoadScreenLauncherLocationSetting() ?? DefaultSetting.ScreenLauncherLocation) != ScreenLauncherLocationSetting.Disabled;
            ScreenLauncherVisibilityUpdatedEvent?.Invoke(this, new VisibilityEventArgs { IsVisible = visible });
        }

        /// <summary>
        /// Raised only when the decider allows the shortcut-press notification. The Teams flag
        /// follows IsTeamsReplayLaunched.
        /// </summary>
        private void ShortcutManager_OnFinishInstantReplayWhenNotRunning(object? o, EventArgs eventArgs)
        {
            if (!_notificationDisplayDecider.ShouldDisplayShortcutKeyPressedNotification())
                return;

            StartVelretraReplayNotificationViaShortcutKeyPressedEvent?.Invoke(this, new MessageEventArgs { Message = Velretra.GyStation.Properties.Resources.AppLaunchInstantReplayConfirmation, IsTeams = IsTeamsReplayLaunched() });
        }

        /// <summary>
        /// Each detection is marked handled first. If the replay service exists, a notice is raised
        /// only when a finish-recording key is stored and not disabled, and the key's ToString is
        /// placed in the message. If the service does not exist, the start prompt is raised when
        /// the decider allows it.
        /// </summary>
        private void GameProcessDetector_OnGameDetected(object? o, GameProcessDetector.GameProcessDetectedEventArgs gameProcessDetectedEventArgs)
        {
            gameProcessDetectedEventArgs.Handled = true;

            // Velretra Replayの起動有無の判定
            if (_windowMessageClientForReplay.DoesWindowMessageServiceExist()) // Velretra Replayが起動済みの場合の処理
            {
                var shortcutKeyForFinalizeRecord = _shortcutKeyStore.LoadFinishAutoRecordingShortcutKey();
                if (shortcutKeyForFinalizeRecord != null && !shortcutKeyForFinalizeRecord.IsDisabled) // ショートカットキーが設定されている場合の処理
                {
                    // ショートカットで操作できるという案内
                    var notificationMessage = string.Format(Velretra.GyStation.Properties.Resources.ReplayNotificationShortcutKeyInfo, shortcutKeyForFinalizeRecord.ToString());
                    VelretraReplayShortcutKeyNotificationEvent?.Invoke(this, new MessageEventArgs { Message = notificationMessage, IsTeams = IsTeamsReplayLaunched() });
                }
            }
            else // Velretra Replay未起動の場合の処理
            {
                if (_notificationDisplayDecider.ShouldDisplayStartVelretraReplayNotification())
                {
                    StartVelretraReplayNotificationEvent?.Invoke(this, new MessageEventArgs { Message = Velretra.GyStation.Properties.Resources.ReplayNotificationStartConfirmation, IsTeams = IsTeamsReplayLaunched() });
                }
            }
        }

        public event EventHandler<MessageEventArgs>? StartVelretraReplayNotificationEvent;

        public event EventHandler<MessageEventArgs>? StartVelretraReplayNotificationViaShortcutKeyPressedEvent;

        public event EventHandler<MessageEventArgs>? VelretraReplayShortcutKeyNotificationEvent;

        /// <summary>
        /// Message defaults to an empty string, so handlers never get null from an unset value.
        /// </summary>
        public class MessageEventArgs : EventArgs
        {
            public string Message { get; set; } = "";
            public bool IsTeams { get; set; }
        }

        /// <summary>
        /// The list is serialized once, and the same JSON goes to each launcher whose service
        /// exists. Any exception from serialization or sending is swallowed, so neither caller sees
        /// it.
        /// </summary>
        private void NotifyNewCaptureHistoriesToScreenLauncher(List<CaptureHistory> histories)
        {
            try
            {
                var historiesJson = JsonConvert.SerializeObject(histories);

                if (_windowMessageClientForScreenLauncher.DoesWindowMessageServiceExist())
                {
                    _windowMessageClientForScreenLauncher.SendControlMessage(
                        new ControlMessage(ControlMessageType.CaptureHistoryUpdated, historiesJson)
                    );
                }
                if (_windowMessageClientForTasktrayScreenLauncher.DoesWindowMessageServiceExist())
                {
                    _windowMessageClientForTasktrayScreenLauncher.SendControlMessage(
                        new ControlMessage(ControlMessageType.CaptureHistoryUpdated, historiesJson)
                    );
                }
            }
            catch (Exception) { /* NOP */ }
        }

        /// <summary>
        /// Like ShouldRunAsTeamsMode, except that the default branch covers Both and every other
        /// value. It reads the stored variant instead of throwing.
        /// </summary>
        private bool IsTeamsReplayLaunched()
        {
            switch (_clientInfo.Type)
            {
                case ClientType.Normal:
                    return false;
                case ClientType.Teams:
                    return true;
                // NOTE: ShortcutKeyAppVariant で指定されたチャンネルのアプリケーションが URLScheme 経由で起動される。
                default:
                    var shortcutKeyAppVariant = _settingStore.LoadShortcutKeyAppVariant() ?? DefaultSetting.ShortcutKeyAppVariant;
                    return shortcutKeyAppVariant == ShortcutKeyAppVariant.Teams;
            }
        }

        /// <summary>
        /// Launched in the background with the Auto variant, after a click on the start prompt.
        /// </summary>
        public void OnStartVelretraReplayNotificationLaunchClick()
        {
            _shellService.LaunchInstantReplay(LaunchOrigin.ReplayNotification, LaunchVariant.Auto, isBackground: true);
        }

        public void OnStartVelretraReplayNotificationOptionClick()
        {
            _navigator.NavigateToSettingsEditWindow(SettingsTabs.PerApplicationSettings);
        }

        /// <summary>
        /// A lighter form of RunInBackground for uploads: a tray icon and a message service so that
        /// later upload launches forward here, with no shortcuts, detector or history. The process
        /// exits 3 seconds after all files are uploaded.
        /// </summary>
        private void RunUntilAllFilesUploaded()
        {
            IsNotifyIconVisible.Value = true;
            _windowMessageService = _windowMessageServiceFactory.Create(MessagingConstants.ServiceNameForGyStation);
            _windowMessageService.ControlMessageReceived += WindowMessageService_ControlMessageReceived;
            UploaderViewModel.OnAllFilesUploadedEvent += (_, __) => SleepAndShutdownApp();
        }

        public void OnTasktrayIconClick()
        {
            _shellService.LaunchVelretra(LaunchOrigin.TaskTray, LaunchVariant.Auto);
        }

        /// <summary>
        /// A right click opens the screen-launcher window instead of a capture.
        /// </summary>
        public void OnTasktrayIconRightClick()
        {
            ShowTasktrayScreenLauncherWindowEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same call as a left click on the tray icon.
        /// </summary>
        public void OnTasktrayCaptureImageClick()
        {
            _shellService.LaunchVelretra(LaunchOrigin.TaskTray, LaunchVariant.Auto);
        }

        public void OnTasktrayCaptureGifClick()
        {
            _shellService.LaunchVelretraGif(LaunchOrigin.TaskTray, LaunchVariant.Auto);
        }

        public void OnTasktrayCaptureInstantReplayClick()
        {
            _shellService.LaunchInstantReplay(LaunchOrigin.TaskTray, LaunchVariant.Auto);
        }

        public void OnTasktrayMyImagesClick()
        {
            _shellService.OpenUrlInBrowser("https://captures.example/history");
        }

        public void OnTasktraySettingsClick()
        {
            _navigator.NavigateToSettingsEditWindow(SettingsTabs.General);
        }

        /// <summary>
        /// The string is parsed as a launch option. When it is a NotificationClick, its first
        /// argument replaces url and its second is sent as analytics; any other mode leaves the
        /// string as it is. A null url skips the browser because IsNullOrEmpty is true.
        /// </summary>
        public void OnNotificationClick(string url)
        {
            // A balloon's click URL is the notification click URL: its url is opened and its
            // analytics event sent, as in the NotificationClick launch mode.
            var clickOption = LaunchOption.Parse(new[] { url ?? "" });
            if (clickOption.LaunchMode == LaunchMode.NotificationClick)
            {
                url = clickOption.Arguments[0];
                _analyticsEventWindowMessageHandler.HandleEventMessage(clickOption.Arguments[1]);
            }
            if (!string.IsNullOrEmpty(url))
                _shellService.OpenUrlInBrowser(url);
        }

        /// <summary>
        /// Only the exact culture name "ja-JP" gets the Japanese page; every other culture gets the
        /// English one.
        /// </summary>
        public void OnTasktrayHelpClick()
        {
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "ja-JP")
            {
                _shellService.OpenUrlInBrowser("https://help.example/ja/");
            }
            else
            {
                _shellService.OpenUrlInBrowser("https://help.example/en/");
            }
        }

        public void OnTasktrayExitClick()
        {
            ShutdownApp();
        }

        /// <summary>
        /// Shared by the upload launch mode and the upload control messages.
        /// </summary>
        private void OnUploadFileRequested(string filePath, bool isTeams)
        {
            _uploaderViewModel.UploadFile(filePath, isTeams);
        }

        /// <summary>
        /// Blank data is ignored, and parse or append failures are swallowed. Unlike the
        /// launch-mode path, nothing is closed and the process keeps running.
        /// </summary>
        private void ProcessAppendCaptureHistory(string messageData)
        {
            if (string.IsNullOrWhiteSpace(messageData))
            {
                // 不正な履歴更新リクエストを受け取った場合は何もしない
                return;
            }
            try
            {
                var request = AppendCaptureHistoryRequest.ParseJSON(messageData);
                _captureHistoryManager.AppendHistory(request);
            }
            catch (Exception) { /* 想定外のエラーは全て徹底的に握りつぶす */ }
        }

        /// <summary>
        /// Runs only while the message service exists. Upload messages carry the file path in Data.
        /// ScreenLauncherInitialized resends the current list so that a new launcher gets histories
        /// without waiting for a change. RemoveCaptureHistory needs non-blank Data. Unknown types
        /// are ignored.
        /// </summary>
        private void WindowMessageService_ControlMessageReceived(object? sender, ControlMessage e)
        {
            switch (e.MessageType)
            {
                case ControlMessageType.QuitApp:
                    ShutdownApp();
                    break;
                //この処理は、他サービスからのキャプチャ画面等の中断を想定しない
                case ControlMessageType.LaunchSettingsWindow:
                    _navigator.NavigateToSettingsEditWindow(SettingsTabs.General);
                    break;
                case ControlMessageType.UploadFile:
                    OnUploadFileRequested(e.Data, false);
                    break;
                case ControlMessageType.UploadFileTeams:
                    OnUploadFileRequested(e.Data, true);
                    break;
                case ControlMessageType.AnalyticsSendEvent:
                    _analyticsEventWindowMessageHandler.HandleEventMessage(e.Data);
                    break;
                case ControlMessageType.BalloonMessage:
                    ParseAndDisplayBalloonMessage(e.Data);
                    break;
                case ControlMessageType.AppendCaptureHistory:
                    ProcessAppendCaptureHistory(e.Data);
                    break;
                case ControlMessageType.ScreenLauncherInitialized:
                    NotifyNewCaptureHistoriesToScreenLauncher(_captureHistoryManager.CaptureHistories.Value);
                    break;
                case ControlMessageType.RemoveCaptureHistory:
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        _captureHistoryManager.RemoveHistory(e.Data);
                    }
                    break;
                default:
                    // NOP
                    break;
            }
        }
    }
}
