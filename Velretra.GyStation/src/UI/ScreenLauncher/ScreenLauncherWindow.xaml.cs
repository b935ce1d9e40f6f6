/*
 * Hosts the launcher view model. The constructor binds the view model and starts it, and each
 * button click is passed to the matching view model method. The history buttons find their capture
 * through the clicked element's data context.
 */
using System.ComponentModel;
using System.Windows;
using Velretra.GyStation.Model.CaptureHistory;

namespace Velretra.GyStation.UI.ScreenLauncher
{
    /// <summary>
    /// The launcher's window; closing it only hides it, so it is shown again as it was.
    /// </summary>
    public partial class ScreenLauncherWindow
    {
        private readonly ScreenLauncherViewModel _viewModel;

        public ScreenLauncherWindow(ScreenLauncherViewModel viewModel)
        {
            InitializeComponent();
            DataContext = _viewModel = viewModel;
            _viewModel.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A closed WPF window cannot be shown again, so the close is cancelled and the same
            // window and started view model stay alive.
            e.Cancel = true;
            Hide();
        }

        private void CaptureImageButton_Click(object sender, RoutedEventArgs e) => _viewModel.OnCaptureImageClick();

        private void CaptureGifButton_Click(object sender, RoutedEventArgs e) => _viewModel.OnCaptureGifClick();

        private void CaptureInstantReplayButton_Click(object sender, RoutedEventArgs e) => _viewModel.OnCaptureInstantReplayClick();

        /// <summary>
        /// The button sits inside a history item, so its DataContext is that item's CaptureHistory;
        /// any other context makes the cast throw.
        /// </summary>
        private void HistoryButton_Click(object sender, RoutedEventArgs e) =>
            _viewModel.OnCaptureHistoryClick((CaptureHistory)((FrameworkElement)sender).DataContext);

        private void RemoveHistoryButton_Click(object sender, RoutedEventArgs e) =>
            _viewModel.OnRemoveCaptureHistoryClick((CaptureHistory)((FrameworkElement)sender).DataContext);
    }
}
