/*
 * Tests cover the resident station's background services: capture history persistence, forwarding
 * of window-message analytics events, one-time shortcut migration, game process detection, and
 * notice deciding and scheduling. They also cover video warm-up keeping and uploading. Services
 * are built against real stores under a cleared registry, the fakes from Fakes.cs, and Fake<T>.
 * Fake<T> is a RealProxy that answers interface methods by name and records each call as "Name
 * firstArgument". Listener stands in for the HTTP server: a test awaits its reply and then reads
 * the path and body it captured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Velretra.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.CaptureHistory;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.UI.App;
using Velretra.GyStation.UI.App.Notification;
using Velretra.GyStation.UI.App.Notification.Definitions;
using Velretra.GyStation.UI.App.ProcessWatch;
using Velretra.GyStation.UI.App.Video;
using Velretra.GyStation.UI.Upload;
using Velretra.Messaging;
using Velretra.Model;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.Tests.DataApi;
using Xunit;

namespace Velretra.Tests.GyStation;

public class ResidentServiceTests : RegistryScope
{
    [Fact]
    public async Task AHistoryIsShownWrittenOnCloseReadBackAndRemovedById()
    {
        // This is the real history file. It is deleted first so the manager starts empty, and
        // again in finally so nothing is left behind.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra", "CaptureHistories.json");
        File.Delete(file);
        try
        {
            var manager = new CaptureHistoryManager();
            manager.AppendHistory(new AppendCaptureHistoryRequest { VelretraURL = "https://velretra.example/a", Metadata = new CaptureMetadata("Game", "Level 1", null) });
            var history = Assert.Single(manager.CaptureHistories.Value);
            // Close writes the histories. A new manager reads them back when it is constructed.
            await manager.Close(CancellationToken.None);

            var readBack = Assert.Single(new CaptureHistoryManager().CaptureHistories.Value);
            Assert.Equal((history.Id, "https://velretra.example/a", "Level 1"), (readBack.Id, readBack.VelretraURL, readBack.Metadata.Title));
            manager.RemoveHistory(history.Id);
            Assert.Empty(manager.CaptureHistories.Value);
            // The second Close writes the emptied list, so the removal also persists.
            await manager.Close(CancellationToken.None);
            Assert.Empty(new CaptureHistoryManager().CaptureHistories.Value);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task AWindowMessageEventReachesTheEndpointWithTheStoredClientId()
    {
        using var listener = new Listener();
        var endpoint = AnalyticsSender.Endpoint;
        // Endpoint is static, so it is redirected to the listener only for this test and restored
        // in finally.
        AnalyticsSender.Endpoint = new Uri(listener.Url + "mp/collect");
        try
        {
            var store = new SettingStore();
            var handler = new AnalyticsEventWindowMessageHandler(new AnalyticsSender(store));
            // The text is not JSON, and the request checked below comes from the second message
            // only.
            handler.HandleEventMessage("not json");
            handler.HandleEventMessage("{\"EventName\":\"notice_click\",\"Parameters\":{\"id\":\"welcome\"}}");
            await listener.Reply(204, "");

            Assert.Equal("/mp/collect?measurement_id=&api_secret=", listener.Path);
            var body = JObject.Parse(listener.Body);
            // The event carries the client id stored for this user.
            Assert.Equal(store.LoadGoogleAnalyticsClientId(null), (string)body["client_id"]);
            // EventName and Parameters are renamed to name and params in the first entry of
            // events.
            Assert.Equal("{\"name\":\"notice_click\",\"params\":{\"id\":\"welcome\"}}", body["events"][0].ToString(Newtonsoft.Json.Formatting.None));
        }
        finally
        {
            AnalyticsSender.Endpoint = endpoint;
        }
    }

    [Fact]
    public void OldShortcutsAreMovedOnce()
    {
        // The shortcut is written at its old location under Settings.
        using (var settings = Registry.CurrentUser.CreateSubKey(SettingsKey)) settings.SetValue("CaptureGif", "Ctrl + Alt + G");
        var store = new ShortcutKeyStore();
        var migrater = new OldShortcutKeyDataMigrater(store);
        migrater.MigrateIfNeeded();
        Assert.Equal("Ctrl + Alt + G", store.LoadCaptureGifShortcutKey().ToString());
        // Migration moves the value, so the old location no longer holds it.
        using (var settings = Registry.CurrentUser.OpenSubKey(SettingsKey)) Assert.Null(settings.GetValue("CaptureGif"));

        store.Store("CaptureGif", ShortcutKeyStore.Parse("Shift + F9"));
        // A second run leaves the newer "Shift + F9" in place, which shows that the migration
        // happens once.
        migrater.MigrateIfNeeded();
        Assert.Equal("Shift + F9", store.LoadCaptureGifShortcutKey().ToString());
    }

    [Fact]
    public void AProcessOfAGameBarGameIsDetectedUntilHandled()
    {
        // This is a test-only game store under HKCU, removed in finally.
        const string games = @"Software\Velretra\Tests\GameConfigStore";
        var path = Process.GetCurrentProcess().MainModule.FileName;
        try
        {
            // The only game entry names another program, so the current process matches nothing
            // and no event is raised.
            using (var game = Registry.CurrentUser.CreateSubKey(games + @"\other")) game.SetValue("MatchedExeFullPath", "/opt/other/game.exe");
            var raised = 0;
            var notAGame = new GameProcessDetector(() => new[] { Process.GetCurrentProcess() }, games);
            notAGame.GameDetected += (_, _) => raised++;
            notAGame.Check();
            Assert.Equal(0, raised);

            // The path is upper-cased, so a match must ignore case.
            using (var game = Registry.CurrentUser.CreateSubKey(games + @"\this")) game.SetValue("MatchedExeFullPath", path.ToUpperInvariant());
            var detector = new GameProcessDetector(() => new[] { Process.GetCurrentProcess() }, games);
            // Handled is set only on the second raise. The first Check raises unhandled (1), the
            // second raises and handles (2), and the third raises nothing, so the count stays 2.
            detector.GameDetected += (_, e) => e.Handled = ++raised == 2;
            detector.Check();
            detector.Check();
            detector.Check();
            Assert.Equal(2, raised);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(games, false);
        }
    }

    [Fact]
    public async Task ReplayNoticesFollowTheirSettingsAndTheGameNoticeThePlan()
    {
        var settings = new Fake<ISettingStore>();
        var api = new Fake<IApiClient>();
        // Fake returns this completed task for every FetchDeviceInfo call.
        api.Answers["FetchDeviceInfo"] = Task.FromResult(new DeviceResult { LongVideo = true });
        var decider = new NotificationDisplayDecider(settings.Object, api.Object);

        Assert.True(decider.ShouldDisplayShortcutKeyPressedNotification());
        // No device id is stored yet, so this prefetch makes no API call. Calls below holds only
        // the later one.
        await decider.PrefetchDeviceInfo();
        Assert.False(decider.ShouldDisplayStartVelretraReplayNotification());
        settings.Answers["LoadVelretraId"] = "device1";
        await decider.PrefetchDeviceInfo();
        // Fake records the first argument, so the recorded call shows the device id.
        Assert.Equal(new[] { "FetchDeviceInfo device1" }, api.Calls);
        Assert.True(decider.ShouldDisplayStartVelretraReplayNotification());

        // Once both settings answer false, both notices are turned off.
        settings.Answers["LoadDisplayGameStartNotification"] = false;
        settings.Answers["LoadDisplayReplayNotRunningNotification"] = false;
        Assert.False(decider.ShouldDisplayStartVelretraReplayNotification());
        Assert.False(decider.ShouldDisplayShortcutKeyPressedNotification());
    }

    [Fact]
    public async Task ANoticeIsShownOnceWhenItsInstallationAgeAndCapturesAreReached()
    {
        var settings = new Fake<ISettingStore>();
        // The installation is ten days old: past the 7-day notice, short of the 30-day one.
        settings.Answers["LoadInstallationTimes"] = new InstallationTimes(DateTimeOffset.Now.AddDays(-10), null, null);
        var shell = new RecordingShell();
        var analytics = new Fake<IAnalyticsSender>();
        var controller = new NotificationSchedulerController(new NotificationScheduler(settings.Object, null, shell, analytics.Object, null));
        controller.ReplaceNotifications(new[]
        {
            new NotificationDefinition { Id = "week", Title = "A week", SinceInstallation = TimeSpan.FromDays(7), MinCaptureCount = 2, AnalyticsEventName = "week_shown" },
            new NotificationDefinition { Id = "month", Title = "A month", SinceInstallation = TimeSpan.FromDays(30) },
        });
        // Replacing the definitions shows nothing yet, because the week notice also needs two
        // captures.
        Assert.Empty(shell.Calls);

        var history = new CaptureHistory();
        // Two histories reach MinCaptureCount 2, so the week notice is shown. The next three do
        // not show it again, and the month notice stays too young.
        await controller.HandleNewHistories(new List<CaptureHistory> { history, history });
        await controller.HandleNewHistories(new List<CaptureHistory> { history, history, history });
        await controller.CloseAsync();
        Assert.Equal(new[] { "Balloon A week" }, shell.Calls);
        Assert.Equal(new[] { "SendEvent week_shown" }, analytics.Calls);
    }

    [Fact]
    public async Task TheKeeperWarmsUpEachVariantResumesItWithALaunchAndAbortsOnStop()
    {
        // The two app programs and both video programs are scripts that log each start.
        using var dir = new AppDir(AppRegistrar.ExeFileNameStandard, AppRegistrar.ExeFileNameTeams, "VelretraVideo.exe", "VelretraTeamsVideo.exe");
        var clients = new Dictionary<string, MessageClient>();
        IShellService shell = new ShellService(dir, new RecordingNotifications(), new SettingStore(), new ClientInfo(dir));
        // ClientType.Both keeps one warm-up per variant. Each creates its message client by
        // service name, and the dictionary captures them.
        using var keeper = new AggregateVideoWarmupProcessKeeper(shell, name => clients[name] = new MessageClient(), ClientType.Both);
        var personal = clients[MessagingConstants.ServiceNameForVelretraVideo];
        var teams = clients[MessagingConstants.ServiceNameForVelretraTeamsVideo];

        keeper.Start();
        // The windows appear only after Start, so Start finds none and begins each video program
        // with /warmup. The launch below can then reach the running warm-up window instead.
        personal.Exists = teams.Exists = true;
        await shell.LaunchVelretraGif(LaunchOrigin.ShortcutKey, LaunchVariant.Personal, captureFullscreen: true);
        keeper.Stop();

        // The personal warm-up is resumed with the launch switches and then aborted by Stop. Teams
        // is only aborted.
        Assert.Equal(new[] { "WarmupResume /lsk /fullscreen", "WarmupAbort" }, personal.Sent);
        Assert.Equal(new[] { "WarmupAbort" }, teams.Sent);
        // The scripts run asynchronously, so the test waits up to 10 s for three log lines and
        // sorts them before comparing. The personal video program is started with /warmup twice.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir.GetAssemblyContainingDirectory(), "log")) && dir.Log.Split('\n').Length == 3, 10000));
        Assert.Equal(new[] { "VelretraTeamsVideo.exe /warmup", "VelretraVideo.exe /warmup", "VelretraVideo.exe /warmup" }, dir.Log.Split('\n').OrderBy(l => l));
    }

    [Fact]
    public async Task AnUploadedFileHandsItsUrlOnAndReportsCompletion()
    {
        using var listener = new Listener();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "image");
        var errors = new Fake<IErrorService>();
        var shell = new RecordingShell();
        var uploader = new UploaderViewModel(new ApiClient(new HttpMessageHandlerFactory(), listener.Url, "", "", "Velretra/1.0"), new SettingStore(), shell, errors.Object);
        var done = new TaskCompletionSource<bool>();
        // IsUploading is read when completion is reported, and it must already be false.
        uploader.OnAllFilesUploadedEvent += (_, _) => done.SetResult(uploader.IsUploading.Value);
        try
        {
            uploader.UploadFile(file, false);
            // The reply supplies the uploaded URL and a session token in a header.
            await listener.Reply(200, "{\"image_uri\":\"https://velretra.example/f1\"}", "X-Velretra-Session-Token", "t1");

            Assert.False(await done.Task);
            Assert.Equal("/files", listener.Path);
            // The clipboard gets the bare URL, and the browser gets it with the token as a query.
            Assert.Equal(new[] { "Clipboard https://velretra.example/f1", "Open https://velretra.example/f1?token=t1" }, shell.Calls);
            // Progress may reach 100 after the completion event, so the test polls for it.
            Assert.True(SpinWait.SpinUntil(() => uploader.Progress.Value == 100, 10000));
            Assert.Empty(errors.Calls);
        }
        finally
        {
            File.Delete(file);
        }
    }
}

/// <summary>
/// An implementation of T that answers each method by name from Answers (null when absent) and
/// records the calls with their first argument.
/// </summary>
public sealed class Fake<T> : RealProxy
{
    /// <summary>
    /// RealProxy builds a transparent proxy for T, so T must be an interface or a
    /// MarshalByRefObject.
    /// </summary>
    public Fake() : base(typeof(T))
    {
    }

    public Dictionary<string, object> Answers { get; } = new();
    public List<string> Calls { get; } = new();
    /// <summary>
    /// Every call on Object arrives at Invoke.
    /// </summary>
    public T Object => (T)GetTransparentProxy();

    public override IMessage Invoke(IMessage msg)
    {
        var call = (IMethodCallMessage)msg;
        // For example, FetchDeviceInfo("device1") is recorded as "FetchDeviceInfo device1". A call
        // without arguments keeps only its name after Trim.
        Calls.Add($"{call.MethodName} {call.InArgs.FirstOrDefault()}".Trim());
        Answers.TryGetValue(call.MethodName, out var answer);
        // A missing answer returns null, with no out arguments.
        return new ReturnMessage(answer, null, 0, call.LogicalCallContext, call);
    }
}
