/*
 * Tests capture launching in two ways. Shortcut keys are routed through AppShortcutKeyManager to a
 * recording shell, and the real ShellService starts the installed program with its switches.
 * RegistryScope gives each test empty stored settings and shortcut keys.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.UI.App;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Xunit;

namespace Velretra.Tests.GyStation;

public class LaunchTests : RegistryScope
{
    [Fact]
    public void ShortcutsLaunchTheirCaptureUnlessAGuardIsOn()
    {
        var settings = new SettingStore();
        settings.StoreLaunchByPrintScreen(true);
        // These stored strings replace the default shortcuts of the two captures.
        using (var key = Registry.CurrentUser.CreateSubKey(ShortcutKeysKey))
        {
            key.SetValue("CaptureActiveWindowInverse", "Alt + W");
            key.SetValue("CaptureFullscreen", "Alt + F");
        }
        var shell = new RecordingShell();
        var keys = new ShortcutKeyManager();
        var app = new AppShortcutKeyManager(settings, new ShortcutKeyStore(), shell, keys, _ => new MessageClient(), false);
        app.ApplyCurrentSetting();

        Assert.True(keys.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
        // Print Screen launches a capture only because the setting above turned it on.
        Assert.True(keys.RaiseShortcut(Key.Snapshot, ModifierKeys.None));
        keys.RaiseShortcut(Key.W, ModifierKeys.Alt);
        keys.RaiseShortcut(Key.G, ModifierKeys.Control | ModifierKeys.Shift);
        // While this static guard is on, a shortcut still reports handled but launches nothing.
        // The expected list below therefore has no entry for this press.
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
        // The fullscreen launch is still pending, so this press records nothing.
        keys.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift);

        Assert.Equal(new[]
        {
            "Image ShortcutKey Auto False Region", "Image ShortcutKey Auto False Region",
            "Image ShortcutKey Auto True ForegroundWindow", "Gif ShortcutKey Auto False False",
            "Image ShortcutKey Auto False Fullscreen",
        }, shell.Calls);
        // The shell received a cancelable token, so waiting on the pending launch is bounded.
        Assert.True(shell.Token.CanBeCanceled);
        // Completing the launch releases the pending capture.
        shell.Launch.SetResult(true);
    }

    [Fact]
    public async Task ShellLaunchesTheInstalledVariantWithTheSwitches()
    {
        using var dir = new AppDir("VelretraTeams.exe");
        var clientInfo = new ClientInfo(dir);
        var shell = new ShellService(dir, new RecordingNotifications(), new SettingStore(), clientInfo);

        // The folder holds only the Teams program, so Auto resolves to Teams. The switches come
        // from the ShortcutKey origin (/lsk), the invert flag and the capture mode.
        await shell.LaunchVelretra(LaunchOrigin.ShortcutKey, LaunchVariant.Auto, true, CaptureMode.ForegroundWindow, default);

        Assert.Equal(ClientType.Teams, clientInfo.Type);
        Assert.Equal("VelretraTeams.exe /lsk /invert_open_browser /foreground_window", dir.Log);
        // The Personal program is absent, so this launch throws instead of starting anything.
        await Assert.ThrowsAsync<RequiredFileNotFoundException>(() =>
            shell.LaunchVelretra(LaunchOrigin.TaskTray, LaunchVariant.Personal, false, CaptureMode.Region, default));
    }
}
