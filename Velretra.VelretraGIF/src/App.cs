/*
 * Builds the services shared by both programs (settings, paths, dialogs, error reporting,
 * analytics, encoders and shortcut keys) once, then hands them to either the replay launcher or
 * the capture launcher, depending on the mode read from the command line. Because shutdown is
 * explicit, the process keeps running until a branch calls Shutdown. Startup failures and
 * unhandled dispatcher exceptions both go through the same path: they are sent to the error
 * collector and shown in a dialog.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using Velretra.Base;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.Messaging.Infrastructure;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Velretra.UI.Common;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.AutoRecording;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Capture.Camera;
using Velretra.VelretraGIF.UI.Init;
using Velretra.VelretraGIF.UI.Service;

namespace Velretra.VelretraGIF
{
    /// <summary>
    /// VelretraVideo.exe and VelretraReplay.exe, and their Teams copies: creates the program's parts
    /// and launches a video capture or the instant replay, as the name it runs under says
    /// (ProgramStart). It ends when its windows are gone, when the launch fails or with the Windows
    /// session.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // With WPF's default OnLastWindowClose, closing a check dialog before any main window
            // exists would end the process, so every exit here is an explicit Shutdown call.
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
        }

        /// <summary>
        /// Because this is async void, the try block must catch every startup failure, including
        /// those thrown after an await.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var args = Environment.GetCommandLineArgs();
            var mode = ProgramStart.Choose(args);
            // This name is also used for the Teams copies. It goes into the user agent and the
            // analytics app name.
            var programName = mode == ProgramStart.Mode.Replay ? "VelretraReplay" : "VelretraVideo";
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // For example, "VelretraVideo/" followed by the four-part assembly version.
            var userAgent = $"{programName}/{version}";

            var settingStore = new SettingStore();
            var pathProvider = new PathProvider();
            var dialogService = new DialogService();
            var errorCollectService = new SentryErrorCollectService(VelretraConfig.SentryDsn, settingStore);
            // This is set before any other service is created, so errors logged during startup can
            // reach the collector.
            ErrorTrailLogger.SetErrorCollectService(errorCollectService);
            var errorDisplayer = new ErrorDisplayer(dialogService, userAgent);
            // The send is not awaited, so the error dialog appears without waiting for the
            // network.
            void ReportError(Exception ex)
            {
                _ = errorCollectService.SendExceptionAsync(ex);
                errorDisplayer.DisplayError(ex, null);
            }
            DispatcherUnhandledException += (_, unhandled) =>
            {
                // Marking the exception handled keeps the process alive after a UI-thread
                // exception; it is reported instead.
                unhandled.Handled = true;
                ReportError(unhandled.Exception);
            };

            try
            {
                // Pinning needs no API client or analytics, so it returns before they are built.
                if (mode == ProgramStart.Mode.PinToTaskbar)
                {
                    await ProgramStart.PinToTaskbar();
                    Shutdown();
                    return;
                }

                var apiClient = new ApiClient(new HttpMessageHandlerFactory(), ApiConstants.ApiBaseUrl, ApiConstants.VideoUploadApiUrlForStandard, ApiConstants.VideoUploadApiUrlForTeams, userAgent);
                var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                // The client is set before either launcher runs, so launch events sent through
                // AnalyticsMeasurement have a client to go to.
                AnalyticsMeasurement.SetClient(new AnalyticsClient(settingStore, new AnalyticsDeviceInfoSource(apiClient, settingStore),
                    new AnalyticsAppInfo { Name = programName, IsTeams = BuildConf.IsTeams, Version = version, UserAgent = userAgent },
                    new AnalyticsSystemInfo { PrimaryScreenResolutionWidth = primaryScreen.Width, PrimaryScreenResolutionHeight = primaryScreen.Height, UserLanguage = CultureInfo.CurrentUICulture.Name }));

                var screenCapturer = new ScreenCapturer();
                // This is a factory, so each capture and each Media Foundation check gets its own
                // encoder instance.
                Func<IVideoEncoder> videoEncoderFactory = () => new MediaFoundationVideoEncoder();
                var audioEncoder = new Mp3Encoder(pathProvider);
                var metadataService = new MetadataService();
                var captureHistorySender = new CaptureHistorySender();
                var shortcutKeyStore = new ShortcutKeyStore();
                var shellService = new ShellService(pathProvider, BuildConf.IsTeams);
                var soundPlayService = new SoundPlayService();
                var versionCheckHandler = new VersionCheckHandler(dialogService);
                var versionChecker = new WindowsVersionChecker();
                // The media feature pack dialog opens modally through the window navigator when
                // the check requires it.
                Func<MediaFoundationCheckHandler> mfCheckHandlerFactory = () => new MediaFoundationCheckHandler(videoEncoderFactory(),
                    new WindowNavigator(versionChecker, dialog => new MediaFeaturePackInfoDialog { DataContext = dialog }.ShowDialog()), versionChecker);
                var windowMessageServiceFactory = new WindowMessageServiceFactory();

                if (mode == ProgramStart.Mode.Replay)
                {
                    var replayLauncher = new AutoRecordingLauncher(
                        new AutoRecordingViewModelFactory(new AutoRecorderFactory(screenCapturer, pathProvider), settingStore, videoEncoderFactory, audioEncoder,
                            apiClient, metadataService, shellService, () => new AutoRecordingShortcutKeyManager(shortcutKeyStore, new ShortcutKeyManager()),
                            errorCollectService, captureHistorySender, windowMessageServiceFactory, soundPlayService,
                            new InstantReplayAvailabilityChecker(apiClient, settingStore, BuildConf.IsTeams), errorDisplayer),
                        versionCheckHandler, mfCheckHandlerFactory, name => new WindowMessageClient(name));
                    // False: a check failed, or the running replay was brought to the front instead.
                    if (!replayLauncher.LaunchAutoRecording(ProgramStart.ParseReplayOptions(args)))
                    {
                        Shutdown();
                        return;
                    }
                    // The launch is expected to have opened exactly one replay window. Single
                    // throws otherwise, which lands in the catch block, reports the error and
                    // shuts down.
                    var replayWindow = Windows.OfType<AutoRecordingWindow>().Single();
                    replayWindow.Closed += (_, _) => Shutdown();
                    // Closing the window at session end raises Closed, and the Closed handler
                    // above then calls Shutdown.
                    SessionEnding += (_, _) => replayWindow.Close();
                    return;
                }

                var captureLauncher = new CaptureSessionLauncher(
                    new CaptureSessionFactory(settingStore, pathProvider, screenCapturer, videoEncoderFactory, audioEncoder, apiClient, metadataService,
                        new AccountFeatureServiceFactory(apiClient, settingStore, new TimeProvider()), errorCollectService, captureHistorySender),
                    new CaptureSessionViewModelFactory(settingStore, shortcutKeyStore, shellService, new WindowSelector(), soundPlayService,
                        new KeyStateService(), () => new KeyHookHandler()),
                    versionCheckHandler, mfCheckHandlerFactory, new CameraWindowFactory(settingStore), windowMessageServiceFactory);
                captureLauncher.AllCaptureWindowClosed += (_, _) => Shutdown();
                // At session end, the capture sessions are finished instead of being dropped.
                SessionEnding += (_, _) => captureLauncher.FinishAllCaptureSession();
                // A failed check or a warm-up that ends without a resume leaves no window to wait for.
                if (await captureLauncher.LaunchCaptureGifSession(new CommandLineParser().Parse(args)) != CaptureSessionLaunchResult.Launched)
                {
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                // An error here, such as a failed launch, leaves no window behind, so after
                // reporting it the process exits.
                ReportError(ex);
                Shutdown();
            }
        }
    }
}
