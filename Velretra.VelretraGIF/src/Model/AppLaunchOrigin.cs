namespace Velretra.VelretraGIF.Model;

/// <summary>
/// Where the program was launched from; sent with uploads and analytics (see ToApiValue).
/// </summary>
public enum AppLaunchOrigin
{
    Unkown,
    Taskbar,
    ShortcutKey,
    TaskTray,
    ReplayNotification,
    CustomSchemeUrl,
    ScreenTopLauncher,
    Others,
}
