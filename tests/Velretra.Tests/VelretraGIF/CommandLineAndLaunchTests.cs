/*
 * Checks that the command lines the tray program and the video program write, as logged by AppDir,
 * parse back through CommandLineParser and AppLaunchOriginGuesser into the options and launch
 * origins they carry. It also checks the start-up environment checks. Windows older than 6.1 is
 * refused with one dialog. A missing Media Foundation on an N edition is refused with a Media
 * Feature Pack link that depends on the build, while on other editions its DllNotFoundException
 * propagates.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Error;
using Velretra.GyStation.Model.App;
using Velretra.Tests.GyStation;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Capture;
using Velretra.VelretraGIF.UI.Init;
using Xunit;
using TrayShell = Velretra.GyStation.Infrastructure.Service.ShellService;
using VideoShell = Velretra.VelretraGIF.UI.Service.ShellService;

namespace Velretra.Tests.VelretraGIF;

public class CommandLineAndLaunchTests : RegistryScope
{
    private static (CaptureOptions Options, AppLaunchOrigin Origin) Parse(string commandLine)
    {
        // As in Environment.GetCommandLineArgs and in a warm-up resume: the program first.
        var args = commandLine.Split(' ');
        return (new CommandLineParser().Parse(args), new AppLaunchOriginGuesser().Guess(args));
    }

    [Fact]
    public async Task TheSwitchesTheTrayProgramAndTheVideoProgramWriteAreParsed()
    {
        using var dir = new AppDir("VelretraVideo.exe", "VelretraTeamsVideo.exe");
        var tray = new TrayShell(dir, new RecordingNotifications(), new SettingStore(), new ClientInfo(dir));
        // The single tray launch with both flags set is the first logged line, so the first
        // options expect browser inversion and full-screen mode.
        await tray.LaunchVelretraGif(LaunchOrigin.TaskTray, LaunchVariant.Personal, true, true, default);
        foreach (var origin in new[] { LaunchOrigin.ShortcutKey, LaunchOrigin.ReplayNotification, LaunchOrigin.CustomSchemeUrl, LaunchOrigin.ScreenTopLauncher })
            await tray.LaunchVelretraGif(origin, LaunchVariant.Personal, false, false, default);
        var video = new VideoShell(dir, isTeams: true);
        video.LaunchVelretraGif(AudioRecordingSource.MicAudio);
        // Each video launch waits for the log to grow before the next one, which keeps the order
        // of logged lines fixed.
        await Waiting.Until(() => dir.Log.Split('\n').Length == 6);
        video.LaunchVelretraGif(AudioRecordingSource.None);
        await Waiting.Until(() => dir.Log.Split('\n').Length == 7);

        var launches = dir.Log.Split('\n').Select(Parse).ToList();
        var (first, second) = (launches[0].Options, launches[1].Options);
        Assert.Equal((true, true, false, null, null), (first.InvertOpenBrowser, first.IsFullScreenCaptureMode, first.IsWarmupMode, first.RecordSystemAudioOverride, first.RecordMicAudioOverride));
        Assert.False(second.InvertOpenBrowser || second.IsFullScreenCaptureMode);
        // The tray program's origins round-trip one to one. Launches from the video program itself
        // come back as Others.
        Assert.Equal(new[] { AppLaunchOrigin.TaskTray, AppLaunchOrigin.ShortcutKey, AppLaunchOrigin.ReplayNotification, AppLaunchOrigin.CustomSchemeUrl,
            AppLaunchOrigin.ScreenTopLauncher, AppLaunchOrigin.Others, AppLaunchOrigin.Others }, launches.Select(l => l.Origin).ToArray());
        // A MicAudio launch turns system audio off and mic audio on. A None launch turns both off.
        Assert.Equal(new (bool?, bool?)[] { (false, true), (false, false) }, launches.Skip(5).Select(l => (l.Options.RecordSystemAudioOverride, l.Options.RecordMicAudioOverride)));
        // The video program was created for Teams, so its relaunches name the Teams executable.
        Assert.True(dir.Log.Split('\n').Skip(5).All(l => l.StartsWith("VelretraTeamsVideo.exe ")));

        // The tray program's warm-up start, and a start from the taskbar without arguments.
        Assert.True(Parse("VelretraVideo.exe /warmup").Options.IsWarmupMode);
        // A bare program name with no switches is guessed as a taskbar start.
        Assert.Equal(AppLaunchOrigin.Taskbar, Parse("VelretraVideo.exe").Origin);
    }

    [Fact]
    public void AnUnsupportedSystemIsToldAndAMissingMediaFeaturePackLinksToItsBuildsDownload()
    {
        var dialogs = new Dialogs();
        Assert.Equal(EnvironmentCheckResult.Unsupported, new VersionCheckHandler(dialogs).CheckVersionAndAlertIfNeeded(new Version(6, 0)));
        Assert.Equal(EnvironmentCheckResult.Supported, new VersionCheckHandler(dialogs).CheckVersionAndAlertIfNeeded(new Version(6, 1)));
        // Only the refused 6.0 shows a dialog. The supported 6.1 passes silently.
        Assert.Equal(new[] { Multilingual.Search(Multilingual.Key.ErrorUnsupportedWindowsVersion) }, dialogs.Shown);

        // Runs the Media Foundation check on a fake build whose encoder fails to initialise. It
        // expects Unsupported and returns the text after the last '=' in the dialog's download
        // link.
        string Link(int build, bool isNEdition = true)
        {
            var windows = new Windows(build, isNEdition);
            MediaFeaturePackInfoDialogViewModel shown = null;
            var result = new MediaFoundationCheckHandler(new MissingMediaFoundation(), new WindowNavigator(windows, dialog => shown = dialog), windows).CheckAndAlertIfNeeded();
            Assert.Equal(EnvironmentCheckResult.Unsupported, result);
            return shown.MediaFeaturePackUrl.Split('=').Last();
        }
        // Each build gets its own download value. The values are compared as given, with build
        // 10586 and build 10240 differing from build 19045.
        Assert.Equal(new[] { "53356", "49919", "48231" }, new[] { Link(19045), Link(10586), Link(10240) });
        // On a system that is not an N edition, the encoder's DllNotFoundException is not turned
        // into a dialog and propagates out of the check.
        Assert.Throws<DllNotFoundException>(() => Link(19045, isNEdition: false));
    }

    private sealed class Windows : WindowsVersionChecker
    {
        private readonly bool _isNEdition;
        /// <summary>
        /// Reports Windows 10.0 with the given build, and an N-edition answer fixed at
        /// construction.
        /// </summary>
        public Windows(int build, bool isNEdition) : base(new OperatingSystem(PlatformID.Win32NT, new Version(10, 0, build))) => _isNEdition = isNEdition;
        public override bool IsNEdition() => _isNEdition;
    }

    private sealed class MissingMediaFoundation : IVideoEncoder
    {
        /// <summary>
        /// Initialize fails as if mfplat.dll were missing. The encoding method is never reached in
        /// these tests.
        /// </summary>
        public void Initialize() => throw new DllNotFoundException("mfplat.dll");
        public Task<RecordedVideo> EncodeToMp4Async(RecordedVideo video, string outputPath, int outputWidth, int outputHeight, IProgress<int> progress) => throw new NotSupportedException();
    }
}
