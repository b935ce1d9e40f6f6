using System;
using System.Collections.Generic;
using System.Linq;

namespace Velretra.VelretraGIF.Model;

/// <summary>
/// Reads the launch origin switch the tray program writes (its ShellService): /ltt tray menu, /lsk
/// shortcut key, /lrn replay notification, /lcs custom scheme URL, /lstl screen-top launcher.
/// </summary>
public class AppLaunchOriginGuesser
{
    private static readonly Dictionary<string, AppLaunchOrigin> Switches =
        new Dictionary<string, AppLaunchOrigin>(StringComparer.OrdinalIgnoreCase)
        {
            ["/ltt"] = AppLaunchOrigin.TaskTray,
            ["/lsk"] = AppLaunchOrigin.ShortcutKey,
            ["/lrn"] = AppLaunchOrigin.ReplayNotification,
            ["/lcs"] = AppLaunchOrigin.CustomSchemeUrl,
            ["/lstl"] = AppLaunchOrigin.ScreenTopLauncher,
        };

    /// <summary>
    /// The arguments come after the executable's path. With none, the program was started from its
    /// own shortcut (the taskbar or the Start menu); other arguments without an origin switch come
    /// from another launcher, such as the video program's own mode change.
    /// </summary>
    public AppLaunchOrigin Guess(string[] commandLineArgs)
    {
        var args = commandLineArgs.Skip(1).ToList();
        foreach (var arg in args)
        {
            if (Switches.TryGetValue(arg, out var origin))
            {
                return origin;
            }
        }
        return args.Count == 0 ? AppLaunchOrigin.Taskbar : AppLaunchOrigin.Others;
    }
}
