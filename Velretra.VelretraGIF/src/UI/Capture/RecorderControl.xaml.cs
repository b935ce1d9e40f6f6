/*
 * Code-behind for the recorder bar. A CurrentState dependency property decides which buttons show
 * and which take clicks. Each click handler forwards to the CaptureSessionViewModel in DataContext
 * or to its MicSound and Camera parts. ShowState runs at construction and on every change of
 * CurrentState.
 */
using System.Windows;
using System.Windows.Input;
using Velretra.VelretraGIF.UI.Capture.Camera;
using Velretra.VelretraGIF.UI.Capture.MicSound;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// The bar beside the recording: time, pause and resume, finish, restart, cancel, the two sounds
    /// with the microphone's device list, the camera with its settings, and the program's settings.
    /// Its DataContext is the capture window's CaptureSessionViewModel.
    /// </summary>
    public partial class RecorderControl
    {
        /// <summary>
        /// The recording's state as the bar shows it (RecordingStateConverter maps RecordingState).
        /// </summary>
        public enum State
        {
            BeforeRecording,
            Recording,
            Pausing,
            /// <summary>
            /// Pausing, Cancelling and Restarting show the same buttons as Recording, but ShowState
            /// leaves every one of them disabled.
            /// </summary>
            Paused,
            Cancelling,
            Restarting,
        }

        /// <summary>
        /// The change callback reruns ShowState whenever CurrentState changes, including through a
        /// binding.
        /// </summary>
        public static readonly DependencyProperty CurrentStateProperty = DependencyProperty.Register(nameof(CurrentState), typeof(State),
            typeof(RecorderControl), new PropertyMetadata(State.BeforeRecording, (d, _) => ((RecorderControl)d).ShowState()));

        public RecorderControl()
        {
            InitializeComponent();
            // WPF raises no change callback for a default value, so the BeforeRecording layout is
            // applied here.
            ShowState();
        }

        public State CurrentState
        {
            get => (State)GetValue(CurrentStateProperty);
            set => SetValue(CurrentStateProperty, value);
        }

        /// <summary>
        /// Read at each click, so it follows the current DataContext.
        /// </summary>
        private CaptureSessionViewModel ViewModel => (CaptureSessionViewModel)DataContext;

        /// <summary>
        /// Before the recording the hint stands in for the time and the recording's buttons; while a
        /// pause, a restart or a cancel is under way they do not act.
        /// </summary>
        private void ShowState()
        {
            // Trace for Paused: Hint hidden; Time, Finish, Restart and Resume shown; Pause hidden;
            // Finish, Restart and Cancel enabled.
            var isBefore = CurrentState == State.BeforeRecording;
            var isRecording = CurrentState == State.Recording;
            var isPaused = CurrentState == State.Paused;
            Hint.Visibility = isBefore ? Visibility.Visible : Visibility.Collapsed;
            // One chained assignment gives the time and the finish and restart buttons the same
            // visibility.
            Time.Visibility = FinishButton.Visibility = RestartButton.Visibility = isBefore ? Visibility.Collapsed : Visibility.Visible;
            // Pause shows in every state but BeforeRecording and Paused, and it is clickable only
            // while Recording.
            PauseButton.Visibility = isBefore || isPaused ? Visibility.Collapsed : Visibility.Visible;
            ResumeButton.Visibility = isPaused ? Visibility.Visible : Visibility.Collapsed;
            PauseButton.IsEnabled = isRecording;
            FinishButton.IsEnabled = RestartButton.IsEnabled = isRecording || isPaused;
            // Cancel also works before recording, which is the only way out of area selection from
            // the bar.
            CancelButton.IsEnabled = isBefore || isRecording || isPaused;
        }

        private void Pause_Click(object sender, RoutedEventArgs e) => ViewModel.PauseRecording();

        private void Resume_Click(object sender, RoutedEventArgs e) => ViewModel.ResumeRecording();

        private async void Finish_Click(object sender, RoutedEventArgs e) => await ViewModel.FinishRecording();

        private async void Restart_Click(object sender, RoutedEventArgs e) => await ViewModel.RestartRecording();

        private async void Cancel_Click(object sender, RoutedEventArgs e) => await ViewModel.CancelRecording();

        private void Settings_Click(object sender, RoutedEventArgs e) => ViewModel.OnSettingsButtonClick();

        /// <summary>
        /// The sound buttons hand the view model's toggle to the icon's ToggleOrShowError rather
        /// than calling it themselves.
        /// </summary>
        private void SystemSound_Click(object sender, RoutedEventArgs e) => SystemSoundIcon.ToggleOrShowError(ViewModel.ToggleSystemSound, "Velretra");

        private void MicSound_Click(object sender, RoutedEventArgs e) => MicSoundIcon.ToggleOrShowError(ViewModel.ToggleMicSound, "Velretra");

        private void MicSettings_Click(object sender, RoutedEventArgs e) => ViewModel.MicSound.OnMicSettingsButtonClick();

        /// <summary>
        /// Closing the popup in any way is reported as an outside click, which clears the popup
        /// flag in the view model.
        /// </summary>
        private void MicPopup_Closed(object sender, System.EventArgs e) => ViewModel.MicSound.OnOutsidePopupClick();

        private void MicDevices_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the element actually clicked. Only when its DataContext is a
            // MicSoundDevice did the click land on an item; other clicks in the list are ignored.
            if (((FrameworkElement)e.OriginalSource).DataContext is MicSoundDevice device)
                ViewModel.MicSound.OnDeviceSelected(device.Id);
        }

        private async void Camera_Click(object sender, RoutedEventArgs e) => await ViewModel.Camera.ToggleCamera();

        /// <summary>
        /// The camera settings handler is awaited like the toggle, as the view model's call returns
        /// a task.
        /// </summary>
        private async void CameraSettings_Click(object sender, RoutedEventArgs e) => await ViewModel.Camera.OnCameraSettingsButtonClick();

        private void CameraPopup_Closed(object sender, System.EventArgs e) => ViewModel.Camera.OnOutsidePopupClick();

        private void CameraCorner_Click(object sender, RoutedEventArgs e) => ViewModel.Camera.OnRecordingAreaCornerClick();

        private void CameraMouseFollowing_Click(object sender, RoutedEventArgs e) => ViewModel.Camera.OnMouseFollowingClick();

        private void CameraDevice_Click(object sender, RoutedEventArgs e) =>
            ViewModel.Camera.OnDeviceSelected(((CameraSettingsPopupDevice)((FrameworkElement)sender).DataContext).Device.Id);
    }
}
