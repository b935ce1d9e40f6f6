using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.UI.App;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Xunit;

namespace Velretra.Tests.GyStation;

public class LaunchTests : RegistryScope, IDisposable
{
    private const string ShortcutKeys = @"Software\Velretra\Velretra\ShortcutKeys";

    public LaunchTests() => Registry.CurrentUser.DeleteSubKeyTree(ShortcutKeys, false);

    public new void Dispose()
    {
        base.Dispose();
        Registry.CurrentUser.DeleteSubKeyTree(ShortcutKeys, false);
    }

    [Fact]
    public void ShortcutsLaunchTheirCaptureUnlessAGuardIsOn()
    {
        var settings = new SettingStore();
        settings.StoreLaunchByPrintScreen(true);
        using (var key = Registry.CurrentUser.CreateSubKey(ShortcutKeys))
        {
            key.SetValue("CaptureActiveWindowInverse", "Alt + W");
            key.SetValue("CaptureFullscreen", "Alt + F");
        }
        var shell = new RecordingShell();
        var keys = new ShortcutKeyManager();
        var app = new AppShortcutKeyManager(settings, new ShortcutKeyStore(), shell, keys, _ => new MessageClient(), false);
        app.ApplyCurrentSetting();

        Assert.True(keys.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
        Assert.True(keys.RaiseShortcut(Key.Snapshot, ModifierKeys.None));
        keys.RaiseShortcut(Key.W, ModifierKeys.Alt);
        keys.RaiseShortcut(Key.G, ModifierKeys.Control | ModifierKeys.Shift);
        AppShortcutKeyManager.TemporaryDisabled = true;
        try
        {
            Assert.True(keys.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
        }
        finally
        {
            AppShortcutKeyManager.TemporaryDisabled = false;
        }
        // A fullscreen capture still running keeps other shortcuts off; its wait is bounded.
        shell.Launch = new TaskCompletionSource<bool>();
        keys.RaiseShortcut(Key.F, ModifierKeys.Alt);
        keys.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift);

        Assert.Equal(new[]
        {
            "Image ShortcutKey Auto False Region", "Image ShortcutKey Auto False Region",
            "Image ShortcutKey Auto True ForegroundWindow", "Gif ShortcutKey Auto False False",
            "Image ShortcutKey Auto False Fullscreen",
        }, shell.Calls);
        Assert.True(shell.Token.CanBeCanceled);
        shell.Launch.SetResult(true);
    }

    [Fact]
    public async Task ShellLaunchesTheInstalledVariantWithTheSwitches()
    {
        using var dir = new AppDir("VelretraTeams.exe");
        var clientInfo = new ClientInfo(dir);
        var shell = new ShellService(dir, new RecordingNotifications(), new SettingStore(), clientInfo);

        await shell.LaunchVelretra(LaunchOrigin.ShortcutKey, LaunchVariant.Auto, true, CaptureMode.ForegroundWindow, default);

        Assert.Equal(ClientType.Teams, clientInfo.Type);
        Assert.Equal("VelretraTeams.exe /lsk /invert_open_browser /foreground_window", dir.Log);
        await Assert.ThrowsAsync<RequiredFileNotFoundException>(() =>
            shell.LaunchVelretra(LaunchOrigin.TaskTray, LaunchVariant.Personal, false, CaptureMode.Region, default));
    }

    [Fact]
    public void BalloonCarriesTheClickUrlWithTheUrlAndThePendingEvent()
    {
        using var dir = new AppDir();
        var notifications = new RecordingNotifications();
        var shell = new ShellService(dir, notifications, new SettingStore(), new ClientInfo(dir));
        var clickEvent = new PendingAnalyticsEvent { EventName = "notification_click" };
        clickEvent.Parameters["id"] = "welcome";

        // The kernel's version (below 10) stands for an older Windows here, so the balloon is used.
        shell.SendBalloonMessage("Title", "Content", "https://velretra.example/a?b=1", null, true, null, null, clickEvent);

        var (title, content, icon, clickUrl) = Assert.Single(notifications.Shown);
        Assert.Equal(("Title", "Content"), (title, content));
        Assert.Equal(16, icon.Width);
        var click = new Uri(clickUrl);
        Assert.Equal("gystation://notification/click", click.GetLeftPart(UriPartial.Path));
        var query = click.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        Assert.Equal("https://velretra.example/a?b=1", query["url"]);
        var sent = JsonConvert.DeserializeObject<PendingAnalyticsEvent>(Encoding.UTF8.GetString(Convert.FromBase64String(query["analyticsEvent"])));
        Assert.Equal("notification_click", sent.EventName);
        Assert.Equal("welcome", sent.Parameters["id"]);
    }
}
