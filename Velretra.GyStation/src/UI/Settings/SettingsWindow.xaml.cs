using System;
using System.Windows;

namespace Velretra.GyStation.UI.Settings
{
    public partial class SettingsWindow
    {
        private static SettingsWindow _openWindow;

        private SettingsWindow(SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Shows the settings window on the tab; a window already open is brought forward, so
        /// there is one at a time.
        /// </summary>
        public static void Open(Func<SettingsViewModel> createViewModel, SettingsTabs tab)
        {
            if (_openWindow == null)
            {
                _openWindow = new SettingsWindow(createViewModel());
                _openWindow.Closed += (_, __) => _openWindow = null;
                _openWindow.Show();
            }
            _openWindow.Tabs.SelectedIndex = (int)tab;
            _openWindow.Activate();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ((SettingsViewModel)DataContext).Save();
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
