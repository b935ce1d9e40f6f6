using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Nito.AsyncEx;
using Reactive.Bindings;
using Velretra.Error.UI;
using Velretra.Messaging;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Velretra.Tests.Error;
using Velretra.Tests.GyStation;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.AutoRecording;
using Xunit;
using static Velretra.Tests.VelretraGIF.Waiting;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// The replay program's window logic over a real session, as the start wires them.
/// </summary>
public class ReplayViewModelTests : GifScope, AutoRecordingViewModel.ICallback
{
    /// <summary>
    /// Counts MakeTopMost calls made by the view model.
    /// </summary>
    private int _madeTopMost;

    public CaptureArea GetMainDisplayArea() => Area;
    public void MakeTopMost() => _madeTopMost++;
    public void CloseWindow() => throw new InvalidOperationException("closed");

    [Fact]
    public void TheReplayRecordsUntilTheShortcutUploadsWithThePlansAvailabilityAndGoesOn() => AsyncContext.Run(async () =>
    {
        Store.StoreVelretraId("dev1");
        Store.StoreReplayRecordSystemAudio(false);
        var capturer = new PaintingCapturer();
        var (shell, speakers, windows, dialogs) = (new DesktopShell(), new Speakers(), new MessageServices(), new Dialogs());
        // The global hook is started here and must be released in the finally block.
        var keys = new ShortcutKeyManager().Started();
        var vm = new AutoRecordingViewModelFactory(new AutoRecorderFactory(capturer, Paths), Store, () => Encoder, new Mp3Encoder(Paths), Api,
            new FixedMetadata(), shell, () => new AutoRecordingShortcutKeyManager(new ShortcutKeyStore(), keys), new RecordingCollector(), History,
            windows, speakers, new InstantReplayAvailabilityChecker(Api, Store, false), new ErrorDisplayer(dialogs, "VelretraTests/1.0"))
            .Create(false, AppLaunchOrigin.ReplayNotification);
        vm.Callback = this;
        var shortcutText = vm.ShortcutKeyName;
        var status = vm.CurrentStatus;
        // The shortcut name stays empty until Initialize loads it.
        Assert.Equal("", shortcutText.Value);
        try
        {
            // A plan without long_video is the free plan, which later shows up as watermarked
            // frames.
            var plan = Server.Reply(200, "{\"long_video\":false}");
            await vm.Initialize();
            await plan.Soon();
            // Initialize asked the device endpoint for the plan and created exactly one messaging
            // window, under the replay service name.
            Assert.Equal(("/devices/dev1", MessagingConstants.ServiceNameForVelretraReplay), (Server.Path, Assert.Single(windows.Created).Key));
            Assert.Equal("Ctrl + Shift + R", shortcutText.Value);
            await Recording(status);

            // The session token header is what the browser URL gets as its token query.
            var served = Server.Reply(200, "https://velretra.test/v/4", "X-Velretra-Session-Token", "tok");
            // True means the hook recognised Ctrl+Shift+R and handled it.
            Assert.True(keys.RaiseShortcut(Key.R, ModifierKeys.Control | ModifierKeys.Shift));
            await served.Soon();
            // Both shell calls can land after the server reply, so the test waits for them.
            await Until(() => shell.Calls.Count == 2);
            Assert.Equal(new[] { "Browser https://velretra.test/v/4?token=tok True", "Clipboard https://velretra.test/v/4" }, shell.Calls);
            Assert.Equal(new[] { "stop", "upload" }, speakers.Played);
            Assert.True(capturer.Watermarked); // the free plan's replay

            // The tray program asks for the window and announces new settings.
            windows.Created[MessagingConstants.ServiceNameForVelretraReplay].Receive(ControlMessageType.MakeInstantReplayTopMost);
            // Writes a new shortcut to the registry; only the SettingsUpdated message below makes
            // the view model reread it.
            using (var key = Registry.CurrentUser.CreateSubKey(ShortcutKeysKey)) key.SetValue("FinishAutoRecording", "Alt + F");
            windows.Created[MessagingConstants.ServiceNameForVelretraReplay].Receive(ControlMessageType.SettingsUpdated);
            // One topmost request and the new shortcut name show that both messages were handled.
            Assert.Equal((1, "Alt + F"), (_madeTopMost, shortcutText.Value));

            // A cancel while the next clip uploads (the server keeps it waiting) drops it, and the
            // loop records on.
            await Recording(status);
            vm.FinishRecording();
            // No reply is queued, so the upload stays pending until it is cancelled.
            await Until(() => status.Value == AutoRecordingViewModel.Status.Uploading);
            vm.CancelUploading();
            await Recording(status);
            // The cancelled clip never reaches the history, and the cancel shows no error dialog.
            Assert.Single(History.Sent);
            Assert.Empty(dialogs.Shown);
        }
        finally
        {
            keys.Unhook();
            // Disposed after the hook is removed, so no shortcut reaches a disposed view model.
            vm.Dispose();
        }
    });

    /// <summary>
    /// A clip is being recorded, long enough to make a video of it.
    /// </summary>
    private static async Task Recording(ReactiveProperty<AutoRecordingViewModel.Status> status)
    {
        await Until(() => status.Value == AutoRecordingViewModel.Status.Recording);
        // Gives the capturer time to paint frames before the clip is finished.
        await Task.Delay(300);
    }
}
