namespace Velretra.GyStation.UI.Settings
{
    /// <summary>
    /// The settings window's tabs, in their order.
    /// </summary>
    public enum SettingsTabs
    {
        General,
        PerApplicationSettings
    }
}
