using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Nito.AsyncEx;
using Velretra.Base;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.Tests.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Properties;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Service;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// The video program's capture window logic over a real session, as the start wires them.
/// </summary>
public class CaptureViewModelTests : GifScope
{
    private const string Link = "https://velretra.test/v/1";
    private readonly DesktopShell _shell = new();
    private readonly Speakers _speakers = new();
    private readonly Keyboard _keyboard = new();
    private readonly KeyHook _hook = new();
    private readonly WindowPicker _picker = new();

    private CaptureSessionViewModel NewViewModel()
    {
        var session = new CaptureSessionFactory(Store, Paths, new PaintingCapturer(), () => Encoder, new Mp3Encoder(Paths), Api, new FixedMetadata(),
            new AccountFeatureServiceFactory(Api, Store, new TimeProvider()), new RecordingCollector(), History).Create(false);
        var vm = new CaptureSessionViewModelFactory(Store, new ShortcutKeyStore(), _shell, _picker, _speakers, _keyboard, () => _hook).Create(session);
        vm.ControlPlacer = new Placer();
        return vm;
    }

    /// <summary>
    /// Done when the view model asks its window to close (the session's end).
    /// </summary>
    private static Task Closing(CaptureSessionViewModel vm)
    {
        var closing = new TaskCompletionSource<bool>();
        vm.ClosingRequest += (_, _) => closing.TrySetResult(true);
        return closing.Task;
    }

    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            if (i == 400) throw new TimeoutException();
            await Task.Delay(25);
        }
    }

    private async Task RecordAndFinish(CaptureSessionViewModel vm, bool start = true)
    {
        if (start) await vm.StartCapture(Area);
        await Until(() => vm.ElapsedTime >= TimeSpan.FromSeconds(0.3));
        var served = Server.Reply(200, Link, "X-Velretra-Session-Token", "tok");
        await vm.FinishRecording();
        await served;
    }

    [Fact]
    public void AnAreaIsRecordedPausedRestartedAndFinishedAndItsLinkGoesToTheClipboardAndTheBalloon() => AsyncContext.Run(async () =>
    {
        Store.StoreOpenBrowser(false);
        using var vm = NewViewModel();
        var closing = Closing(vm);
        vm.Prepare(AppLaunchOrigin.ShortcutKey, invertOpenBrowser: false, isFullScreenCaptureMode: false, recordSystemAudioOverride: true);
        vm.Initialize();
        Assert.True(vm.IsCaptureAreaSelectorVisible);
        Assert.True(_hook.IsStarted);
        Assert.Equal(("Ctrl + Shift + G", "Ctrl + Shift + R"), (vm.CaptureGifShortcutKeyText.Value, vm.CaptureReplayShortcutKeyText.Value));

        await vm.StartCapture(Area);
        Assert.Equal(RecordingState.Recording, vm.RecorderControlRecordingState);
        Assert.False(_hook.IsStarted); // Space and Escape are free again while recording
        vm.PauseRecording();
        await Until(() => vm.RecorderControlRecordingState == RecordingState.Paused);
        vm.ResumeRecording();
        Assert.Equal(RecordingState.Recording, vm.RecorderControlRecordingState);
        vm.ToggleSystemSound();
        Assert.IsType<SoundLevel.Disabled>(vm.SystemSoundLevel);
        Assert.False(Store.LoadGifRecordSystemAudio());
        await vm.RestartRecording();
        await RecordAndFinish(vm, start: false);
        await closing;

        Assert.Equal(new[] { $"Clipboard {Link}", $"Balloon {Resources.VideoUrlCopiedToClipboard} {Link}?token=tok" }, _shell.Calls);
        Assert.Equal(new[] { "start", "pause", "start", "stop", "upload" }, _speakers.Played);
        Assert.Single(History.Sent);
    });

    [Fact]
    public void CtrlAtTheFinishOpensTheBrowserAgainstTheSettingAndNothingIsCopiedWhenTurnedOff() => AsyncContext.Run(async () =>
    {
        Store.StoreOpenBrowser(false);
        Store.StoreCopyURLToClipboard(false);
        Store.StorePlaySound(false);
        using var vm = NewViewModel();
        var closing = Closing(vm);
        vm.Prepare(AppLaunchOrigin.TaskTray, false, false);
        vm.Initialize();
        _keyboard.CtrlHeld = true;

        await RecordAndFinish(vm);
        await closing;

        Assert.Equal(new[] { $"Browser {Link}?token=tok False" }, _shell.Calls);
        Assert.Empty(_speakers.Played);
    });

    [Fact]
    public void InTheAreaSelectionSpacePicksAWindowAndEscapeCancels() => AsyncContext.Run(async () =>
    {
        using var vm = NewViewModel();
        var closing = Closing(vm);
        vm.Prepare(AppLaunchOrigin.Taskbar, false, false);
        vm.Initialize();

        // No window picked: back to the area selection.
        Assert.True(_hook.Raise(Key.Space, KeyStroke.KeyDown));
        Assert.True(_hook.Raise(Key.Space, KeyStroke.KeyUp));
        await Until(() => vm.IsRecorderControlVisible && vm.IsCaptureAreaSelectorVisible);
        Assert.True(_hook.Raise(Key.Escape, KeyStroke.KeyDown));
        await closing;

        Assert.Empty(Paths.Files);
    });

    [Fact]
    public void TheMenuLaunchesTheOtherModeBeforeThisSessionEnds() => AsyncContext.Run(async () =>
    {
        using var vm = NewViewModel();
        var closing = Closing(vm);
        vm.Prepare(AppLaunchOrigin.Taskbar, false, false);
        vm.Initialize();
        vm.ClosingRequest += (_, _) => _shell.Calls.Add("Closed");

        await vm.ChangeToCaptureGifWithMicAudio();
        await closing;

        Assert.Equal(new[] { "Video MicAudio", "Closed" }, _shell.Calls);
    });
}
