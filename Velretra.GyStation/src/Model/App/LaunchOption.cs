using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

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
        AppendCaptureHistory,
        NotificationClick
    }

    /// <summary>
    /// GyStation.exe's command line: a switch naming the mode, then the mode's arguments (the
    /// balloon message, the file to upload, the parent process id, the capture history JSON), or a
    /// notification's click URL.
    /// </summary>
    public class LaunchOption
    {
        /// <summary>
        /// Where ShellService points a notification's click, for the gystation: scheme that Windows
        /// opens with this program; its query holds the url to open and, in base64 JSON, the
        /// PendingAnalyticsEvent of the click.
        /// </summary>
        private const string NotificationClickUrl = "gystation://notification/click";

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
            if (args.Length > 0 && args[0].StartsWith(NotificationClickUrl, StringComparison.OrdinalIgnoreCase))
            {
                return ParseNotificationClick(args[0]);
            }
            if (args.Length > 0 && Switches.TryGetValue(args[0], out var mode))
            {
                return new LaunchOption(mode, args.Skip(1).ToList());
            }

            return new LaunchOption(LaunchMode.Normal, args.ToList());
        }

        /// <summary>
        /// NotificationClick's arguments: the url and the analytics event's JSON, each "" when absent.
        /// </summary>
        private static LaunchOption ParseNotificationClick(string clickUrl)
        {
            var query = HttpUtility.ParseQueryString(new Uri(clickUrl).Query);
            var analyticsEvent = "";
            try
            {
                analyticsEvent = Encoding.UTF8.GetString(Convert.FromBase64String(query["analyticsEvent"] ?? ""));
            }
            catch (FormatException)
            {
                // An event that is no base64 is dropped; the url still opens.
            }
            return new LaunchOption(LaunchMode.NotificationClick, new List<string> { query["url"] ?? "", analyticsEvent });
        }
    }
}
