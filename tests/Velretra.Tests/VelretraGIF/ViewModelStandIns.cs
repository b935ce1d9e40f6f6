/*
 * Test doubles that let the video program's view models run without Windows: each records what it
 * was asked to do, or answers from values the test gives it. The desktop, speakers and dialogs
 * append each request to a public list, so a test can compare the sequence afterwards. The camera
 * finder hands out prepared search results in turn. Extension methods also set the shortcut
 * manager's private hook field by reflection, and helpers wait on a task or a condition with a
 * time limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Velretra.ShortcutKey.UI;
using Velretra.UI.Common;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.AutoRecording;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Capture.Camera;
using Velretra.VelretraGIF.UI.Capture.MicSound;
using Velretra.VelretraGIF.UI.Service;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// The desktop: keeps each request as text; the clipboard takes the text.
/// </summary>
internal sealed class DesktopShell : IShellService
{
    /// <summary>
    /// Requests are kept in call order as short text, so one list comparison checks both which
    /// requests were made and their order.
    /// </summary>
    public readonly List<string> Calls = new();
    public void LaunchVelretra() => Calls.Add("Image");
    public void LaunchVelretraGif(AudioRecordingSource audioRecordingSource) => Calls.Add($"Video {audioRecordingSource}");
    public void LaunchInstantReplay() => Calls.Add("Replay");
    public void LaunchGyStationSetting() => Calls.Add("Settings");
    public Task<bool> SetClipboardText(string text) { Calls.Add($"Clipboard {text}"); return Task.FromResult(true); }
    public void OpenUrlInBrowser(string url, bool isAfterUpload = false) => Calls.Add($"Browser {url} {isAfterUpload}");
    /// <summary>
    /// The title and the Teams flag are not recorded, so tests cannot tell balloons apart by them.
    /// </summary>
    public void SendBalloonMessage(string title, string message, string url, bool isTeams) => Calls.Add($"Balloon {message} {url}");
}

/// <summary>
/// The speakers: keep the name of each embedded sound played, which must exist.
/// </summary>
internal sealed class Speakers : SoundPlayService
{
    public readonly List<string> Played = new();

    public override Task PlaySoundAsync(string manifestResourceName)
    {
        // Fails the test when the assembly embeds no resource by that name; the stream is disposed
        // at once because only its existence matters.
        using (var sound = typeof(SoundPlayService).Assembly.GetManifestResourceStream(manifestResourceName)) Assert.NotNull(sound);
        // Keeps the fourth dot-separated segment, so "a.b.c.d.wav" is recorded as "d"; a name with
        // fewer than four segments throws IndexOutOfRangeException.
        Played.Add(manifestResourceName.Split('.')[3]);
        return Task.CompletedTask;
    }
}

internal sealed class Keyboard : KeyStateService
{
    public bool CtrlHeld;
    /// <summary>
    /// 17 is the Windows virtual-key code for Ctrl; every other key reads as released.
    /// </summary>
    public override bool IsKeyPressed(int virtualKey) => virtualKey == 17 && CtrlHeld;
}

/// <summary>
/// The keyboard hook (Windows'): keys are raised by the test.
/// </summary>
internal sealed class KeyHook : KeyHookHandler
{
    public bool IsStarted;
    public override void Start() => IsStarted = true;
    public override void Stop() => IsStarted = false;
}

internal sealed class Placer : CaptureSessionViewModel.IControlPlacer
{
    public void PlaceRecorderControl(CaptureArea area) { }
    public void PlaceProgressBar(CaptureArea area) { }
    public void ShrinkWindowAndPlaceProgressBarAtScreenCorner() { }
}

/// <summary>
/// The user gives up picking a window.
/// </summary>
internal sealed class WindowPicker : IWindowSelector
{
    public Task<WindowSelectionResult> SelectWindowAsync(CancellationToken cancellationToken) => Task.FromResult(new WindowSelectionResult(false, IntPtr.Zero));
}

/// <summary>
/// The cameras found on each search, in turn.
/// </summary>
internal sealed class Cameras : CameraDeviceFinder
{
    private readonly Queue<string[]> _searches;
    public Cameras(params string[][] searches) => _searches = new(searches);
    /// <summary>
    /// Each search dequeues the next list of ids, so "c1" becomes "Camera c1"; searching more often
    /// than the constructor was given lists throws InvalidOperationException.
    /// </summary>
    public override Task<ImmutableList<CameraDevice>> FindCameraDevices() =>
        Task.FromResult(_searches.Dequeue().Select(id => new CameraDevice(id, "Camera " + id)).ToImmutableList());
}

internal sealed class Microphones : MicSoundDeviceFinder
{
    public override IEnumerable<MicSoundDevice> FindMicSoundDevices() => new[] { new MicSoundDevice("m1", 0, "Mic 1"), new MicSoundDevice("m2", 1, "Mic 2") };
}

internal sealed class Dialogs : IDialogService
{
    public readonly List<string> Shown = new();
    public void ShowErrorDialog(string message) => Shown.Add(message);
}

/// <summary>
/// The global shortcut hook is Windows': the manager counts as started without it.
/// </summary>
internal static class HookFreeShortcutKeys
{
    /// <summary>
    /// GetField returns null if the private field is absent, and SetValue then throws.
    /// </summary>
    private static readonly FieldInfo Hook = typeof(ShortcutKeyManager).GetField("_hook", BindingFlags.NonPublic | BindingFlags.Instance);

    public static ShortcutKeyManager Started(this ShortcutKeyManager keys)
    {
        // Stores a nonzero handle and returns the same manager, so the call can be chained after
        // construction.
        Hook.SetValue(keys, (IntPtr)1);
        return keys;
    }

    /// <summary>
    /// Writes zero back, undoing Started.
    /// </summary>
    public static void Unhook(this ShortcutKeyManager keys) => Hook.SetValue(keys, IntPtr.Zero);
}

internal static class Waiting
{
    /// <summary>
    /// Fails instead of hanging when what the test waits for never comes.
    /// </summary>
    public static async Task Soon(this Task task)
    {
        // Whichever finishes first wins; if the 20 s delay wins, the task keeps running while the
        // test fails.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(20))) != task) throw new TimeoutException();
        // Awaiting again rethrows the task's own exception, which Task.WhenAny does not.
        await task;
    }

    internal static async Task Until(Func<bool> condition, [CallerLineNumber] int line = 0)
    {
        for (var i = 0; !condition(); i++)
        {
            // 400 failed checks with 25 ms between them give about 10 s before the line number
            // from CallerLineNumber is reported.
            if (i == 400) throw new TimeoutException($"Waited in vain at line {line}.");
            await Task.Delay(25);
        }
    }
}
