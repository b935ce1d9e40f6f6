/*
 * Tests CaptureSessionViewModel as its factory builds it over a real session. The shell, speakers,
 * keyboard and key hook record what they are asked to do. Each test opens the view model, records
 * the shared Area, and then finishes, cancels, fails or switches mode. It then checks the shell
 * calls, the played sounds, history and the leftover files. _closing completes when the view model
 * raises ClosingRequest, and the tests await it as the sign that the session is over.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Nito.AsyncEx;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Properties;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Service;
using Xunit;
using static Velretra.Tests.VelretraGIF.Waiting;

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
    /// <summary>
    /// Replaced on each Open, so it always follows the most recently opened view model.
    /// </summary>
    private Task _closing;

    /// <summary>
    /// Launched and shown; _closing ends when the view model asks its window to close.
    /// </summary>
    private CaptureSessionViewModel Open(bool? systemAudio = null)
    {
        // The factory receives a lambda that returns the same _hook, so the tests can raise keys
        // on the hook the view model listens to.
        var vm = new CaptureSessionViewModelFactory(Store, new ShortcutKeyStore(), _shell, new WindowPicker(), _speakers, _keyboard, () => _hook).Create(NewSession());
        vm.ControlPlacer = new Placer();
        var closing = new TaskCompletionSource<bool>();
        // TrySetResult keeps a second close request from throwing on the already completed source.
        vm.ClosingRequest += (_, _) => closing.TrySetResult(true);
        _closing = closing.Task;
        // A null systemAudio leaves the stored system-audio setting in force.
        vm.Prepare(AppLaunchOrigin.ShortcutKey, invertOpenBrowser: false, isFullScreenCaptureMode: false, recordSystemAudioOverride: systemAudio);
        vm.Initialize();
        return vm;
    }

    private static async Task Record(CaptureSessionViewModel vm, bool start = true)
    {
        // Passing start false only waits for elapsed time. It is used after RestartRecording, when
        // recording is already running again.
        if (start) await vm.StartCapture(Area);
        await Until(() => vm.ElapsedTime >= TimeSpan.FromSeconds(0.3));
    }

    private async Task FinishAndUpload(CaptureSessionViewModel vm)
    {
        // The reply is registered before FinishRecording, so the upload finds it waiting. The
        // token header makes the view model build the ?token=tok link.
        var served = Server.Reply(200, Link, "X-Velretra-Session-Token", "tok");
        await vm.FinishRecording();
        await served.Soon();
        await _closing.Soon();
    }

    [Fact]
    public void AnAreaIsRecordedPausedRestartedAndFinishedAndItsLinkGoesToTheClipboardAndTheBalloon() => AsyncContext.Run(async () =>
    {
        Store.StoreOpenBrowser(false);
        using var vm = Open(systemAudio: true);
        // Once Initialize runs, the area selector is shown and the key hook is listening.
        Assert.True(vm.IsCaptureAreaSelectorVisible && _hook.IsStarted);
        Assert.Equal(("Ctrl + Shift + G", "Ctrl + Shift + R"), (vm.CaptureGifShortcutKeyText.Value, vm.CaptureReplayShortcutKeyText.Value));

        await vm.StartCapture(Area);
        Assert.Equal(RecordingState.Recording, vm.RecorderControlRecordingState);
        Assert.False(_hook.IsStarted); // Space and Escape are free again while recording
        vm.PauseRecording();
        await Until(() => vm.RecorderControlRecordingState == RecordingState.Paused);
        vm.ResumeRecording();
        Assert.Equal(RecordingState.Recording, vm.RecorderControlRecordingState);
        // Turning system sound off disables its level and also saves false to the store.
        vm.ToggleSystemSound();
        Assert.IsType<SoundLevel.Disabled>(vm.SystemSoundLevel);
        Assert.False(Store.LoadGifRecordSystemAudio());
        await vm.RestartRecording();
        await Record(vm, start: false);
        await FinishAndUpload(vm);

        // The clipboard gets the plain link and the balloon gets the token link. No browser call
        // is made because OpenBrowser is stored as false.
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
        using var vm = Open();
        // Holding Ctrl at the finish inverts the stored OpenBrowser false, so the browser opens
        // with the token link.
        _keyboard.CtrlHeld = true;

        await Record(vm);
        await FinishAndUpload(vm);

        // Copying and sounds are turned off, so the browser launch is the only shell call and
        // nothing is played.
        Assert.Equal(new[] { $"Browser {Link}?token=tok False" }, _shell.Calls);
        Assert.Empty(_speakers.Played);
    });

    [Fact]
    public void InTheAreaSelectionSpacePicksAWindowAndEscapeCancels() => AsyncContext.Run(async () =>
    {
        using var vm = Open();

        // No window picked: back to the area selection.
        Assert.True(_hook.Raise(Key.Space, KeyStroke.KeyDown) && _hook.Raise(Key.Space, KeyStroke.KeyUp));
        await Until(() => vm.IsRecorderControlVisible && vm.IsCaptureAreaSelectorVisible);
        // Escape in the area selection ends the session without recording, so no file is written.
        Assert.True(_hook.Raise(Key.Escape, KeyStroke.KeyDown));
        await _closing.Soon();

        Assert.Empty(Paths.Files);
    });

    [Fact]
    public void CancellingWhileRecordingClosesTheWindowAndLeavesNoFile() => AsyncContext.Run(async () =>
    {
        Store.StorePlaySound(false);
        using var vm = Open();
        await Record(vm);

        await vm.CancelRecording();
        await _closing.Soon();

        Assert.Empty(Paths.Files);
        Assert.Empty(History.Sent);
    });

    [Fact]
    public void TheMenuLaunchesTheOtherModeBeforeThisSessionEnds() => AsyncContext.Run(async () =>
    {
        using var vm = Open();
        // This handler runs after the one Open registered. The expected call order shows that the
        // other mode was launched before the window closed.
        vm.ClosingRequest += (_, _) => _shell.Calls.Add("Closed");

        await vm.ChangeToCaptureGifWithMicAudio();
        await _closing.Soon();

        Assert.Equal(new[] { "Video MicAudio", "Closed" }, _shell.Calls);
    });

    [Fact]
    public void AFailedUploadTellsWhyCopiesItsDetailsAndARetryFinishes() => AsyncContext.Run(async () =>
    {
        Store.StorePlaySound(false);
        using var vm = Open();
        var progress = vm.UploadProgress;
        await Record(vm);
        // The replies set up here fail the upload, and two failed attempts are awaited.
        var failed = FailTwice();
        await vm.FinishRecording();
        await failed.Soon();

        // The rejection text carries status 500. The failure is shown, and the cancel button is
        // hidden.
        Assert.Equal((Resources.VideoUploadFailedStatus, string.Format(Resources.VideoUploadRejected, 500), true, false),
            (progress.StatusText.Value, progress.DetailText.Value, progress.IsUploadFailed.Value, progress.IsCancelVisible.Value));
        // The copied details are the first shell call, and they include the stage and the HTTP
        // status.
        await progress.CopyProcessingDetails();
        Assert.Contains("Stage: UploadFailed", _shell.Calls[0]);
        Assert.Contains("HttpStatus: 500", _shell.Calls[0]);
        Assert.Equal(Resources.ProcessingDetailsCopied, progress.CopyResultText.Value);

        // This reply carries no token header. After the retry, the clipboard receives the plain
        // link as the second shell call.
        var served = Server.Reply(200, Link);
        await progress.RetryUpload();
        await served.Soon();
        await _closing.Soon();
        Assert.Equal($"Clipboard {Link}", _shell.Calls[1]);
    });

    [Fact]
    public void ProcessingIsCancelledOnlyByASecondPress() => AsyncContext.Run(async () =>
    {
        using var vm = Open();
        var progress = vm.UploadProgress;
        await Record(vm);

        // The server takes the upload and does not answer.
        var finishing = vm.FinishRecording();
        // The status may be uploading or waiting for the server, depending on how far the upload
        // has got.
        await Until(() => progress.StatusText.Value == Resources.VideoUploadingStatus || progress.StatusText.Value == Resources.VideoWaitingForServerStatus);
        var uploading = progress.StatusText.Value;
        Assert.NotNull(progress.ProgressPercent.Value);
        // The first press only turns the button into a confirmation. The status stays what it was.
        await progress.Cancel();
        Assert.Equal((Resources.ConfirmCancelVideoProcessingButton, uploading), (progress.CancelButtonText.Value, progress.StatusText.Value));
        // The second press starts the cancel. Once it finishes, the window closes with no history
        // entry and no file left.
        await progress.Cancel();
        Assert.Equal(Resources.VideoCancellingStatus, progress.StatusText.Value);
        await finishing.Soon();
        await _closing.Soon();

        Assert.Empty(History.Sent);
        Assert.Empty(Paths.Files);
    });
}
