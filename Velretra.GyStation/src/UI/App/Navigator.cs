using System;
using Velretra.GyStation.UI.Settings;

namespace Velretra.GyStation.UI.App
{
    /// <summary>
    /// Opens the program's windows on request; the start hands it the way each one is opened.
    /// </summary>
    public class Navigator
    {
        private readonly Action<SettingsTabs> _openSettingsEditWindow;

        public Navigator(Action<SettingsTabs> openSettingsEditWindow)
        {
            _openSettingsEditWindow = openSettingsEditWindow;
        }

        /// <summary>
        /// Shows the settings window on the tab, or brings the open one forward on it.
        /// </summary>
        public void NavigateToSettingsEditWindow(SettingsTabs tab)
        {
            _openSettingsEditWindow(tab);
        }
    }
}
