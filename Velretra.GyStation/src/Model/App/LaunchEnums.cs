namespace Velretra.GyStation.Model.App
{
    /// <summary>
    /// Where a launch of a capture program comes from; ShellService passes it on as a switch.
    /// </summary>
    public enum LaunchOrigin
    {
        TaskTray,
        ShortcutKey,
        ReplayNotification,
        CustomSchemeUrl,
        ScreenTopLauncher
    }

    /// <summary>
    /// Which variant's program to launch; Auto follows the installed variants and the stored
    /// setting.
    /// </summary>
    public enum LaunchVariant
    {
        Auto,
        Personal,
        Teams
    }

    /// <summary>
    /// What the image capture program captures.
    /// </summary>
    public enum CaptureMode
    {
        Region,
        Fullscreen,
        Window,
        ForegroundWindow
    }
}
