/*
 * Code-behind of the instant replay window, which also serves as the view model's callback. Once
 * loaded, it takes the view model from DataContext, registers itself and the two upload
 * notifications, and starts blinking the recording icon before initializing the view model.
 * Closing marks the view model as stopping. After the window closes, the blinker stops and the
 * tray icon and view model are disposed. The buttons forward to the view model.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.AutoRecording.Icon;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    /// <summary>
    /// The instant replay's window; its DataContext is the AutoRecordingViewModel, which starts
    /// recording once the window shows. While the window is not the active one, an upload's start and
    /// its link are told in a notification; a click on the link opens it.
    /// </summary>
    public partial class AutoRecordingWindow : AutoRecordingViewModel.ICallback
    {
        /// <summary>
        /// The Teams build gets its own image pair; the choice is fixed for the window's lifetime.
        /// </summary>
        private readonly IRecordingIconSource _iconSource = BuildConf.IsTeams ? new TeamsRecordingIconSource() : new StandardRecordingIconSource();
        private readonly ViewBlinker _blinker;
        private readonly NotifyIcon _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Velretra" };
        private AutoRecordingViewModel _viewModel;
        private string _notifiedUrl;

        public AutoRecordingWindow()
        {
            InitializeComponent();
            Icon = _iconSource.ImageOn;
            // The blinker is given a 500 ms interval and swaps the recording icon between the on
            // and off images.
            _blinker = new ViewBlinker(TimeSpan.FromMilliseconds(500), isOn => RecordingIcon.Source = isOn ? _iconSource.ImageOn : _iconSource.ImageOff);
            _notifyIcon.BalloonTipClicked += (_, _) =>
            {
                // The upload-start notice stores no URL, so clicking that balloon does nothing.
                if (_notifiedUrl != null)
                    _viewModel.OnUrlNotificationClick(_notifiedUrl);
            };
            Loaded += OnLoaded;
        }

        public CaptureArea GetMainDisplayArea()
        {
            // The primary screen's pixel bounds, at scale 1 by 1, become the area the replay
            // records.
            var bounds = Screen.PrimaryScreen.Bounds;
            return new CaptureArea(bounds.X, bounds.Y, bounds.Width, bounds.Height, new Scale(1, 1));
        }

        public void MakeTopMost()
        {
            // A minimized window is restored first, and Topmost is set and then cleared around
            // Activate, which brings the window forward without keeping it above others.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Topmost = true;
            Activate();
            Topmost = false;
        }

        public void CloseWindow()
        {
            Close();
        }

        /// <summary>
        /// The callback is set before Initialize, which uses it.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel = (AutoRecordingViewModel)DataContext;
            _viewModel.Callback = this;
            _viewModel.NotifyUploadStartIfNotActive += (_, _) => NotifyIfNotActive(Properties.Resources.VideoUploadingStatus, null);
            _viewModel.NotifyUploadCompleteIfNotActive += (_, args) => NotifyIfNotActive(Properties.Resources.VideoUploaded, args.Url);
            RecordingIcon.Source = _iconSource.ImageOn;
            _blinker.Start();
            await _viewModel.Initialize();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // _viewModel is still null when the window closes before Loaded has run.
            if (_viewModel != null)
                _viewModel.IsStopping.Value = true;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _blinker.Stop();
            _notifyIcon.Dispose();
            _viewModel?.Dispose();
            base.OnClosed(e);
        }

        private void NotifyIfNotActive(string text, string url)
        {
            if (IsActive)
                return;
            // Stored for the balloon click handler; a later notice without a link clears it, so
            // only the latest balloon's URL can be opened.
            _notifiedUrl = url;
            _notifyIcon.Visible = true;
            // The balloon asks for 5000 ms, and the link, when there is one, goes on a second
            // line.
            _notifyIcon.ShowBalloonTip(5000, Title, url == null ? text : text + "\n" + url, ToolTipIcon.None);
        }

        private void Finish_Click(object sender, RoutedEventArgs e) => _viewModel.FinishRecording();

        private void Cancel_Click(object sender, RoutedEventArgs e) => _viewModel.CancelUploading();

        private void Settings_Click(object sender, RoutedEventArgs e) => _viewModel.OnSettingIconClick();

        private void SystemSound_Click(object sender, RoutedEventArgs e) => SystemSoundIcon.ToggleOrShowError(_viewModel.ToggleSystemSound, Title);

        private void MicSound_Click(object sender, RoutedEventArgs e) => MicSoundIcon.ToggleOrShowError(_viewModel.ToggleMicSound, Title);
    }
}
