using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Velretra.VelretraGIF.UI.AutoRecording;
using Windows.UI.Shell;

namespace Velretra.VelretraGIF;

/// <summary>
/// What a start of the executable does. The name it runs under picks the program: VelretraVideo.exe
/// and VelretraTeamsVideo.exe record videos, VelretraReplay.exe and VelretraTeamsReplay.exe run the
/// instant replay (BuildConf.IsTeams reads the variant from the same name). The install helper's
/// /pin_to_taskbar only pins the program to the taskbar.
/// </summary>
internal static class ProgramStart
{
    internal const string PinToTaskbarSwitch = "/pin_to_taskbar";
    internal const string BackgroundSwitch = "/background";

    internal enum Mode
    {
        Video,
        Replay,
        PinToTaskbar,
    }

    /// <summary>
    /// The executable's path comes first, as in Environment.GetCommandLineArgs.
    /// </summary>
    internal static Mode Choose(string[] argsWithExePathFirst)
    {
        if (HasSwitch(argsWithExePathFirst, PinToTaskbarSwitch))
        {
            return Mode.PinToTaskbar;
        }
        return Path.GetFileNameWithoutExtension(argsWithExePathFirst[0]).EndsWith("Replay", StringComparison.OrdinalIgnoreCase)
            ? Mode.Replay
            : Mode.Video;
    }

    /// <summary>
    /// The tray program writes /background for a replay that starts without taking the focus.
    /// </summary>
    internal static InstantReplayCaptureOptions ParseReplayOptions(string[] argsWithExePathFirst)
    {
        return new InstantReplayCaptureOptions
        {
            RunBackground = HasSwitch(argsWithExePathFirst, BackgroundSwitch),
            IsTeams = BuildConf.IsTeams,
        };
    }

    /// <summary>
    /// Asks the taskbar to pin the running program, unless it is pinned already.
    /// </summary>
    internal static async Task PinToTaskbar()
    {
        var taskbarManager = TaskbarManager.GetDefault();
        if (taskbarManager.IsSupported && taskbarManager.IsPinningAllowed && !await taskbarManager.IsCurrentAppPinnedAsync())
        {
            await taskbarManager.RequestPinCurrentAppAsync();
        }
    }

    private static bool HasSwitch(string[] argsWithExePathFirst, string name)
    {
        return argsWithExePathFirst.Skip(1).Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}
