using System;
using System.Reflection;
using System.Windows;
using Velretra.Analytics;
using Velretra.Base;
using Velretra.Base.Setting.Store;
using Velretra.Data;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Event;
using Velretra.GyStation.UI.App;
using Velretra.GyStation.UI.App.Notification;
using Velretra.GyStation.UI.App.ProcessWatch;
using Velretra.GyStation.UI.ScreenLauncher;
using Velretra.GyStation.UI.Settings;
using Velretra.GyStation.UI.Upload;
using Velretra.Messaging;
using Velretra.Messaging.Infrastructure;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Velretra.UI.Common;

namespace Velretra.GyStation
{
    /// <summary>
    /// GyStation.exe: creates the program's parts, binds the tray icon to AppViewModel and starts it
    /// in the mode the command line names. It ends only when AppViewModel shuts it down.
    /// </summary>
    public class App : Application
    {
        private AppView _view;
        private AppViewModel _viewModel;

        [STAThread]
        public static void Main()
        {
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var pathProvider = new PathProvider();
            var settingStore = new SettingStore();
            var clientInfo = new ClientInfo(pathProvider);
            var isTeams = clientInfo.Type == ClientType.Teams;

            var errorCollectService = new SentryErrorCollectService(VelretraConfig.SentryDsn, settingStore);
            ErrorTrailLogger.SetErrorCollectService(errorCollectService);
            ErrorCollector.SetErrorCollectService(errorCollectService);
            var errorService = new ErrorService(errorCollectService);
            DispatcherUnhandledException += (_, args) =>
            {
                args.Handled = true;
                errorService.NewError(args.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) => errorService.NewError((Exception)args.ExceptionObject);

            var userAgent = $"GyStation/{Assembly.GetExecutingAssembly().GetName().Version}";
            var errorDisplayer = new ErrorDisplayer(new DialogService(), userAgent);
            var apiClient = new ApiClient(new HttpMessageHandlerFactory(), ApiConstants.ApiBaseUrl, ApiConstants.VideoUploadApiUrlForStandard, ApiConstants.VideoUploadApiUrlForTeams, userAgent);
            var analyticsSender = new AnalyticsSender(settingStore);

            // The tray icon first: the shell service shows its balloons on it.
            _view = new AppView();
            var shellService = new ShellService(pathProvider, _view, settingStore, clientInfo);
            var windowMessageServiceFactory = new WindowMessageServiceFactory();
            Func<string, IWindowMessageClient> windowMessageClientFactory = name => new WindowMessageClient(name);

            var shortcutKeyStore = new ShortcutKeyStore();
            var shortcutManager = new AppShortcutKeyManager(settingStore, shortcutKeyStore, shellService, new ShortcutKeyManager(), windowMessageClientFactory, isTeams);
            var appRegistrar = new AppRegistrar(new ContextMenuService(), new StartupService(), pathProvider, isTeams);
            var eventBus = new EventBus();
            var navigator = new Navigator(tab => SettingsWindow.Open(
                () => new SettingsViewModel(settingStore, appRegistrar, eventBus, windowMessageClientFactory), tab));

            _viewModel = new AppViewModel(
                navigator,
                shortcutManager,
                appRegistrar,
                new CustomUrlSchemeRegistrar(pathProvider),
                settingStore,
                shellService,
                windowMessageServiceFactory,
                windowMessageClientFactory,
                errorService,
                errorDisplayer,
                eventBus,
                new UploaderViewModel(apiClient, settingStore, shellService, errorService),
                new OldShortcutKeyDataMigrater(shortcutKeyStore),
                new GameProcessDetector(),
                new NotificationDisplayDecider(settingStore, apiClient),
                shortcutKeyStore,
                new AnalyticsEventWindowMessageHandler(analyticsSender),
                apiClient,
                analyticsSender,
                clientInfo);
            _view.Bind(
                _viewModel,
                (serviceName, launchOrigin) => new ScreenLauncherViewModel(shellService, windowMessageServiceFactory, windowMessageClientFactory, serviceName, launchOrigin),
                settingStore);

            _viewModel.Start(LaunchOption.Parse(e.Args));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _viewModel?.Dispose();
            _view?.Dispose();
            base.OnExit(e);
        }
    }
}
