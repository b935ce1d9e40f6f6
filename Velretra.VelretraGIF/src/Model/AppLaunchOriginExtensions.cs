/*
 * Converts each launch origin to the lowercase snake_case string used as its API value; both the
 * misspelled Unkown member and any unlisted value become "unknown".
 */
namespace Velretra.VelretraGIF.Model
{
	public static class AppLaunchOriginExtensions
	{
		public static string ToApiValue(this AppLaunchOrigin launchOrigin)
		{
			switch (launchOrigin)
			{
				case AppLaunchOrigin.Taskbar:
					return "taskbar";
				case AppLaunchOrigin.ShortcutKey:
					return "shortcut_key";
				case AppLaunchOrigin.TaskTray:
					return "tasktray";
				case AppLaunchOrigin.ReplayNotification:
					return "replay_notification";
				case AppLaunchOrigin.CustomSchemeUrl:
					return "custom_scheme_url";
				case AppLaunchOrigin.ScreenTopLauncher:
					return "screen_top_launcher";
				case AppLaunchOrigin.Others:
					return "others";
				case AppLaunchOrigin.Unkown:
					return "unknown";
				// Values outside the named members, such as a cast integer, land here, so the
				// method never throws.
				default:
					return "unknown";
			}
		}
	}
}
