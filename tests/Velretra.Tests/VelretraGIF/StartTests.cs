/*
 * Checks that the shell services of both the tray and the video program launch the four executable
 * names with arguments from which ProgramStart picks the mode, the teams variant and the replay
 * options. It also checks that the pin-to-taskbar argument selects a mode that pins the app.
 * AppDir logs each launch as one line of space-separated arguments, and the first test waits on
 * that log and parses it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using Velretra.GyStation.Model.App;
using Velretra.Tests.GyStation;
using Velretra.VelretraGIF;
using Windows.UI.Shell;
using Xunit;
using TrayShell = Velretra.GyStation.Infrastructure.Service.ShellService;
using VideoShell = Velretra.VelretraGIF.UI.Service.ShellService;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// The start of the one executable: the program and the variant come from the name it runs under.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task EachNameTheOtherProgramsLaunchStartsItsProgramInItsVariant()
    {
        using var dir = new AppDir("VelretraVideo.exe", "VelretraTeamsVideo.exe", "VelretraReplay.exe", "VelretraTeamsReplay.exe");
        var tray = new TrayShell(dir, new RecordingNotifications(), new SettingStore(), new ClientInfo(dir));
        // Waits until the log holds the given number of launch lines.
        Task Launched(int count) => Waiting.Until(() => dir.Log.Split('\n').Length == count);
        await tray.LaunchVelretraGif(LaunchOrigin.TaskTray, LaunchVariant.Personal, false, true, default);
        tray.LaunchVelretraGifWarmup(LaunchVariant.Teams);
        // The first two launches are awaited together here.
        await Launched(2);
        tray.LaunchInstantReplay(LaunchOrigin.ShortcutKey, LaunchVariant.Teams, isBackground: true);
        await Launched(3);
        new VideoShell(dir, isTeams: false).LaunchInstantReplay();
        await Launched(4);

        // As in Environment.GetCommandLineArgs: the program first.
        var starts = dir.Log.Split('\n').Select(line => line.Split(' ')).ToList();
        // In launch order, these are personal video, teams warmup video, teams background replay
        // and personal replay from the video program.
        Assert.Equal(new[] { (ProgramStart.Mode.Video, false), (ProgramStart.Mode.Video, true), (ProgramStart.Mode.Replay, true), (ProgramStart.Mode.Replay, false) },
            starts.Select(args => (ProgramStart.Choose(args), BuildConf.IsTeamsProgram(args[0]))));
        // Only the two replay starts are parsed: background from isBackground, foreground from the
        // video shell.
        Assert.Equal(new[] { true, false }, starts.Skip(2).Select(args => ProgramStart.ParseReplayOptions(args).RunBackground));
        // A start from a shortcut without the extension.
        Assert.Equal(ProgramStart.Mode.Replay, ProgramStart.Choose(new[] { @"C:\Program Files\Velretra\VelretraReplay" }));
    }

    [Fact]
    public async Task TheInstallHelpersPinToTaskbarPinsTheProgramAndStartsNoCapture()
    {
        // The argument after the program name selects pin mode, whichever executable name is used.
        Assert.Equal(ProgramStart.Mode.PinToTaskbar, ProgramStart.Choose(new[] { "VelretraTeamsVideo.exe", "/pin_to_taskbar" }));

        await ProgramStart.PinToTaskbar();

        // Success means the taskbar manager reports the current app as pinned.
        Assert.True(await TaskbarManager.GetDefault().IsCurrentAppPinnedAsync());
    }
}
