using System;
using System.Collections.Generic;
using System.Linq;

namespace Velretra.GyStation.Model.App
{
    public enum LaunchMode
    {
        Normal,
        Balloon,
        Option,
        StartResident,
        ContextMenuOn,
        ContextMenuOff,
        RegisterCustomSchemeUrl,
        UnregisterCustomSchemeUrl,
        UploadFile,
        UploadFileTeams,
        ScreenLauncher,
        AppendCaptureHistory
    }

    /// <summary>
    /// GyStation.exe's command line: a switch naming the mode, then the mode's arguments (the
    /// balloon message, the file to upload, the parent process id, the capture history JSON).
    /// </summary>
    public class LaunchOption
    {
        private static readonly Dictionary<string, LaunchMode> Switches =
            new Dictionary<string, LaunchMode>(StringComparer.OrdinalIgnoreCase)
            {
                ["/balloon"] = LaunchMode.Balloon,
                ["/option"] = LaunchMode.Option,
                ["/start_resident"] = LaunchMode.StartResident,
                ["/context_menu_on"] = LaunchMode.ContextMenuOn,
                ["/context_menu_off"] = LaunchMode.ContextMenuOff,
                ["/register_custom_scheme_url"] = LaunchMode.RegisterCustomSchemeUrl,
                ["/unregister_custom_scheme_url"] = LaunchMode.UnregisterCustomSchemeUrl,
                ["/upload_file"] = LaunchMode.UploadFile,
                ["/upload_file_teams"] = LaunchMode.UploadFileTeams,
                ["/screen_launcher"] = LaunchMode.ScreenLauncher,
                ["/append_capture_history"] = LaunchMode.AppendCaptureHistory,
            };

        public LaunchOption(LaunchMode launchMode, List<string> arguments)
        {
            LaunchMode = launchMode;
            Arguments = arguments;
        }

        public LaunchMode LaunchMode { get; }

        public List<string> Arguments { get; }

        /// <summary>
        /// No arguments (the startup entry) or a first argument that is no switch give the resident
        /// Normal mode, with the arguments kept.
        /// </summary>
        public static LaunchOption Parse(string[] args)
        {
            if (args.Length > 0 && Switches.TryGetValue(args[0], out var mode))
            {
                return new LaunchOption(mode, args.Skip(1).ToList());
            }

            return new LaunchOption(LaunchMode.Normal, args.ToList());
        }
    }
}
