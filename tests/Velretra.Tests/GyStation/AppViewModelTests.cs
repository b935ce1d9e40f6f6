using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Velretra.Analytics;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.Error.UI;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Event;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.UI.App;
using Velretra.GyStation.UI.App.Notification;
using Velretra.GyStation.UI.App.ProcessWatch;
using Velretra.GyStation.UI.ScreenLauncher;
using Velretra.GyStation.UI.Settings;
using Velretra.GyStation.UI.Upload;
using Velretra.Messaging;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Velretra.UI.Common;
using Xunit;

namespace Velretra.Tests.GyStation;

public class AppViewModelTests : RegistryScope
{
    private static readonly string Station = MessagingConstants.ServiceNameForGyStation;

    /// <summary>
    /// GyStation as its start wires it, with the shell, message windows, registrations, analytics
    /// and navigation recorded.
    /// </summary>
    private sealed class Program : IDisposable
    {
        public readonly AppDir Dir;
        public readonly SettingStore Settings = new();
        public readonly RecordingShell Shell = new();
        public readonly MessageServices Services = new();
        public readonly Dictionary<string, MessageClient> Clients = new();
        public readonly Fake<IContextMenuService> ContextMenu = new();
        public readonly Fake<IStartupService> Startup = new();
        public readonly Fake<IAnalyticsSender> Analytics = new();
        public readonly Fake<IApiClient> Api = new();
        public readonly List<SettingsTabs> Navigated = new();
        public readonly EventBus Bus = new();
        public readonly AppRegistrar Registrar;
        public readonly AppViewModel ViewModel;

        public Program(params string[] programs)
        {
            Dir = new AppDir(programs);
            Api.Answers["UploadFileForStandard"] = new TaskCompletionSource<FileUploadResult>().Task;
            var errors = new ErrorService();
            var keys = new ShortcutKeyStore();
            Registrar = new AppRegistrar(ContextMenu.Object, Startup.Object, Dir, false);
            ViewModel = new AppViewModel(new Navigator(Navigated.Add),
                new AppShortcutKeyManager(Settings, keys, Shell, new ShortcutKeyManager(), Client, false),
                Registrar, new CustomUrlSchemeRegistrar(Dir), Settings, Shell, Services, Client,
                errors, new ErrorDisplayer(new Fake<IDialogService>().Object, "GyStation/1.0"), Bus,
                new UploaderViewModel(Api.Object, Settings, Shell, errors), new OldShortcutKeyDataMigrater(keys),
                new GameProcessDetector(), new NotificationDisplayDecider(Settings, Api.Object), keys,
                new AnalyticsEventWindowMessageHandler(Analytics.Object), Api.Object, Analytics.Object, new ClientInfo(Dir));
        }

        public MessageClient Client(string name) => Clients.TryGetValue(name, out var client) ? client : Clients[name] = new MessageClient();

        public string Start(params string[] args) => Run(() => ViewModel.Start(LaunchOption.Parse(args)));

        public void Dispose() => Dir.Dispose();
    }

    /// <summary>
    /// Runs as far as Mono goes: ShutdownApp ends the program through WPF's Application, which
    /// Mono lacks ("shutdown"), and a resident start ends at the global keyboard hook ("resident");
    /// anything else keeps running. xunit's context is left, as it would wait for the async
    /// ShutdownApp that never runs.
    /// </summary>
    private static string Run(Action action)
    {
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            action();
            return "running";
        }
        catch (Exception e) when (e.StackTrace.Contains("ShutdownApp"))
        {
            return "shutdown";
        }
        catch (Exception e) when (e.StackTrace.Contains("ShortcutKeyManager.Start"))
        {
            return "resident";
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    [Fact]
    public void TheCommandLineStartsEachModeAndOneResidentOnly()
    {
        using (var program = new Program())
        {
            Assert.Equal("resident", program.Start());
            Assert.True(program.ViewModel.IsNotifyIconVisible.Value);
            Assert.Contains(Station, program.Services.Created.Keys);
        }
        using (var program = new Program())
        {
            program.Client(Station).Exists = true;
            Assert.Equal("shutdown", program.Start());
            Assert.Equal("shutdown", program.Start("/start_resident"));
            Assert.Empty(program.Services.Created);
            Assert.Equal(new[] { "RegisterApp Velretra" }, program.Startup.Calls);

            Assert.Equal("shutdown", program.Start("/option"));
            Assert.Equal("shutdown", program.Start("/upload_file_teams", "/tmp/a.png"));
            Assert.Equal(new[] { "LaunchSettingsWindow", "UploadFileTeams /tmp/a.png" }, program.Client(Station).Sent);
        }
        using (var program = new Program())
        {
            program.Settings.StoreKeepInTaskTray(false);
            Assert.Equal("shutdown", program.Start("/start_resident"));
            Assert.Empty(program.Startup.Calls);
            Assert.Equal("resident", program.Start("/option"));
        }
        using (var program = new Program(AppRegistrar.ExeFileNameStandard))
        {
            Assert.Equal("shutdown", program.Start("/context_menu_on"));
            Assert.Contains("RegisterApp .png", program.ContextMenu.Calls);
            program.ContextMenu.Calls.Clear();
            Assert.Equal("shutdown", program.Start("/context_menu_off"));
            Assert.Equal(new[] { "UnregisterApp", "UnregisterAppOld" }, program.ContextMenu.Calls.Select(c => c.Split(' ')[0]).Distinct());

            Assert.Equal("shutdown", program.Start("/register_custom_scheme_url"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\gystation"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\velretra"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\velretrateams"));
            Assert.Equal("shutdown", program.Start("/unregister_custom_scheme_url"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\gystation"));

            var shown = 0;
            program.ViewModel.ShowScreenLauncherWindowEvent += (_, _) => shown++;
            Assert.Equal("running", program.Start("/screen_launcher", Process.GetCurrentProcess().Id.ToString()));
            Assert.Equal(1, shown);
        }
        using (var program = new Program())
        {
            var file = Path.GetTempFileName();
            Assert.Equal("running", program.Start("/upload_file", file));
            Assert.True(program.ViewModel.IsNotifyIconVisible.Value);
            Assert.Contains(Station, program.Services.Created.Keys);
            Assert.Equal(new[] { $"UploadFileForStandard {file}" }, program.Api.Calls);
            File.Delete(file);
        }
    }

    [Fact]
    public void TrayMenuAndReplayNoticeButtonsReachTheShellAndTheSettings()
    {
        using var program = new Program();
        var vm = program.ViewModel;
        var launchers = 0;
        vm.ShowTasktrayScreenLauncherWindowEvent += (_, _) => launchers++;
        var updates = 0;
        program.Bus.AsObservable<SettingsUpdatedEvent>().Subscribe(_ => updates++);

        vm.OnTasktrayIconClick();
        vm.OnTasktrayCaptureImageClick();
        vm.OnTasktrayCaptureGifClick();
        vm.OnTasktrayCaptureInstantReplayClick();
        vm.OnTasktrayMyImagesClick();
        vm.OnStartVelretraReplayNotificationLaunchClick();
        vm.OnTasktrayIconRightClick();
        vm.OnTasktraySettingsClick();
        vm.OnStartVelretraReplayNotificationOptionClick();
        vm.UpdateDefaultVariant(runAsTeams: false);

        Assert.Equal(new[]
        {
            "Image TaskTray Auto False Region", "Image TaskTray Auto False Region", "Gif TaskTray Auto False False",
            "Replay TaskTray Auto False", "Open https://captures.example/history", "Replay ReplayNotification Auto True",
        }, program.Shell.Calls);
        Assert.Equal(1, launchers);
        Assert.Equal("General PerApplicationSettings", string.Join(" ", program.Navigated));
        Assert.Equal(ShortcutKeyAppVariant.Standard, program.Settings.LoadShortcutKeyAppVariant());
        Assert.Equal(1, updates);
        Assert.Equal("shutdown", Run(vm.OnTasktrayExitClick));
    }

    [Fact]
    public void ANotificationClickOpensItsUrlAndSendsItsAnalyticsEvent()
    {
        using var program = new Program();
        var notifications = new RecordingNotifications();
        IShellService shell = new ShellService(program.Dir, notifications, program.Settings, new ClientInfo(program.Dir));
        var clickEvent = new PendingAnalyticsEvent { EventName = "notice_click" };
        clickEvent.Parameters["id"] = "welcome";
        // The kernel's version (below 10) stands for an older Windows here, so the balloon is used.
        shell.SendBalloonMessage("Uploaded", "Click to open", "https://velretra.example/a?b=c", clickAnalyticsEvent: clickEvent);
        var (title, content, icon, clickUrl) = Assert.Single(notifications.Shown);
        Assert.Equal(("Uploaded", "Click to open", 16), (title, content, icon.Width));
        Assert.StartsWith("gystation://notification/click?", clickUrl);

        var option = LaunchOption.Parse(new[] { clickUrl });
        Assert.Equal(LaunchMode.NotificationClick, option.LaunchMode);
        Assert.Equal("https://velretra.example/a?b=c", option.Arguments[0]);
        var sent = JObject.Parse(option.Arguments[1]);
        Assert.Equal(("notice_click", "welcome"), ((string)sent["EventName"], (string)sent["Parameters"]["id"]));

        program.ViewModel.OnNotificationClick(clickUrl);
        program.ViewModel.OnNotificationClick("https://velretra.example/b");
        Assert.Equal(new[] { "Open https://velretra.example/a?b=c", "Open https://velretra.example/b" }, program.Shell.Calls);
        Assert.Equal(new[] { "SendEvent notice_click" }, program.Analytics.Calls);
        Assert.Equal(new[] { "", "" }, LaunchOption.Parse(new[] { "gystation://notification/click?analyticsEvent=%25%25" }).Arguments);
    }

    [Fact]
    public void WindowMessagesFromTheOtherProgramsReachTheirHandlers()
    {
        var histories = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra", "CaptureHistories.json");
        File.Delete(histories);
        var file = Path.GetTempFileName();
        using var program = new Program();
        try
        {
            Assert.Equal("resident", program.Start());
            var service = program.Services.Created[Station];
            foreach (var name in new[] { Station, MessagingConstants.ServiceNameForScreenLauncher })
            {
                program.Client(name).Exists = true;
                program.Client(name).Window = () => program.Services.Created.TryGetValue(name, out var window) ? window : null;
            }

            service.Receive(ControlMessageType.LaunchSettingsWindow);
            service.Receive(ControlMessageType.UploadFile, file);
            service.Receive(ControlMessageType.AnalyticsSendEvent, "{\"EventName\":\"video_uploaded\"}");
            service.Receive(ControlMessageType.BalloonMessage, "{\"Title\":\"Uploaded\",\"Content\":\"Copied\"}");
            service.Receive(ControlMessageType.BalloonMessage, "{\"Title\":\"Recorded\",\"Content\":\"Copied\",\"FilePath\":\"/tmp/a.png\"}");
            service.Receive(ControlMessageType.AppendCaptureHistory, "{\"VelretraURL\":\"https://velretra.example/v\"}");
            Assert.Equal(SettingsTabs.General, Assert.Single(program.Navigated));
            Assert.Contains($"UploadFileForStandard {file}", program.Api.Calls);
            Assert.Equal(new[] { "SendEvent video_uploaded" }, program.Analytics.Calls);
            Assert.Equal(new[] { "Balloon Uploaded", "Thumbnail Recorded" }, program.Shell.Calls);

            // A launcher asks for the history at its start and removes an item through the station.
            var launcher = new ScreenLauncherViewModel(program.Shell, program.Services, program.Client, MessagingConstants.ServiceNameForScreenLauncher, LaunchOrigin.ScreenTopLauncher);
            launcher.Start();
            var history = Assert.Single(launcher.CaptureHistories.Value);
            launcher.OnCaptureHistoryClick(history);
            launcher.OnCaptureImageClick();
            launcher.OnRemoveCaptureHistoryClick(history);
            service.Receive(ControlMessageType.ScreenLauncherInitialized);
            Assert.Empty(launcher.CaptureHistories.Value);
            Assert.Equal(new[] { "Open https://velretra.example/v", "Image ScreenTopLauncher Auto False Region" }, program.Shell.Calls.Skip(2));
            Assert.Equal("shutdown", Run(() => service.Receive(ControlMessageType.QuitApp)));
        }
        finally
        {
            // The removal is the last write; it is awaited so that no write follows the cleanup.
            SpinWait.SpinUntil(() => File.Exists(histories) && File.ReadAllText(histories) == "[]", 10000);
            File.Delete(histories);
            File.Delete(file);
        }
    }

    [Fact]
    public void SettingsSavedInTheWindowAreReadBackAndAnnounced()
    {
        using var program = new Program(AppRegistrar.ExeFileNameStandard, AppRegistrar.ExeFileNameTeams);
        Assert.Equal("resident", program.Start());
        var visibility = new List<bool>();
        program.ViewModel.ScreenLauncherVisibilityUpdatedEvent += (_, e) => visibility.Add(e.IsVisible);
        var replay = program.Client(MessagingConstants.ServiceNameForVelretraReplay);
        replay.Exists = true;
        Assert.Equal("Velretra Teams", program.ViewModel.NotifyIconTitle.Value);

        program.ContextMenu.Answers["IsAppRegistered"] = program.ContextMenu.Answers["IsAppRegisteredOld"] = false;
        var settings = new SettingsViewModel(program.Settings, program.Registrar, program.Bus, program.Client);
        Assert.Equal(DefaultSetting.ScreenLauncherLocation, settings.ScreenLauncherLocation.Value);
        settings.ScreenLauncherLocation.Value = ScreenLauncherLocationSetting.Disabled;
        settings.ShortcutKeyAppVariant.Value = ShortcutKeyAppVariant.Standard;
        settings.GifMovieResolution.Value = MovieResolution.AvailableResolutions.Last();
        settings.VideoRecordingDurationSec.Value = 120;
        settings.KeepInTaskTray.Value = false;
        settings.Save();

        var store = new SettingStore();
        Assert.Equal(ScreenLauncherLocationSetting.Disabled, store.LoadScreenLauncherLocationSetting());
        Assert.Equal(ShortcutKeyAppVariant.Standard, store.LoadShortcutKeyAppVariant());
        Assert.Equal(new MovieResolution(854, 480), store.LoadGifMovieResolution());
        Assert.Equal(120, store.LoadVideoRecordingDurationSec());
        Assert.False(store.LoadKeepInTaskTray());
        Assert.Null(store.LoadPlaySound());
        Assert.Equal(new[] { "UnregisterApp Velretra" }, program.Startup.Calls);
        Assert.Equal(new[] { "SettingsUpdated" }, replay.Sent);
        Assert.Equal(new[] { false }, visibility);
        Assert.Equal("Velretra", program.ViewModel.NotifyIconTitle.Value);

        settings.VideoRecordingDurationSec.Value = 0;
        settings.Save();
        Assert.Null(new SettingStore().LoadVideoRecordingDurationSec());
    }
}
