/*
 * Runs one capture session's interface over the whole virtual desktop. It connects
 * CaptureSessionViewModel's events and observables to the area selector, the recorder control, the
 * progress panel and a separate CameraWindow. Controls are placed by converting screen-pixel
 * positions into margins inside this window. After recording,
 * ShrinkWindowAndPlaceProgressBarAtScreenCorner turns the window itself into a panel sized to its
 * content and kept at the corner of the recorded screen. The view model calls back through
 * IControlPlacer, is initialized in Loaded and is disposed on close, together with the
 * subscriptions and the camera window.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Capture.Camera;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using WindowNativeMethods = Velretra.VelretraGIF.UI.Service.NativeMethods;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// One capture over the whole desktop: the area selection, then the recorder control beside the
    /// recording, then the progress panel alone in a corner of the screen. Only the selection and the
    /// controls take the mouse; the rest of the window lets it through.
    /// </summary>
    public partial class CaptureWindow : CaptureSessionViewModel.IControlPlacer
    {
        /// <summary>
        /// Gap in pixels between the recorded area and the recorder control or progress panel,
        /// handed to the position calculator.
        /// </summary>
        private const int ControlMargin = 8;
        /// <summary>
        /// Horizontal and vertical offset from the cursor for the recorder control before an area
        /// is chosen.
        /// </summary>
        private const int CursorMargin = 16;

        private readonly CaptureSessionViewModel _viewModel;
        private readonly CameraWindowFactory _cameraWindowFactory;
        private readonly IDisposable _errorSubscription;
        private readonly IDisposable _cameraSubscription;
        private readonly IDisposable _areaSubscription;
        /// <summary>
        /// Created on the first visible camera state; closed and set to null when the state turns
        /// hidden.
        /// </summary>
        private CameraWindow _cameraWindow;

        public CaptureWindow(CaptureSessionViewModel viewModel, CameraWindowFactory cameraWindowFactory)
        {
            InitializeComponent();
            DataContext = _viewModel = viewModel;
            _cameraWindowFactory = cameraWindowFactory;
            // Set here, not when shown: a full-screen capture starts recording right after Show.
            _viewModel.ControlPlacer = this;
            // Dispatcher.Invoke runs Close on the window's thread, whichever thread raised the
            // request.
            _viewModel.ClosingRequest += (_, _) => Dispatcher.Invoke(Close);
            _errorSubscription = _viewModel.ErrorMessageEvent.Subscribe(message => Dispatcher.Invoke(() => MessageBox.Show(this, message, Title)));
            // Every new camera state goes to ShowCamera, which creates, moves, switches or closes
            // the camera window.
            _cameraSubscription = _viewModel.Camera.WindowState.Subscribe(ShowCamera);
            _areaSubscription = _viewModel.SelectedCaptureArea.Subscribe(area =>
            {
                // A null area, meaning nothing has been chosen yet, is ignored.
                if (area != null)
                {
                    Selector.ShowArea(area.X, area.Y, area.Width, area.Height);
                    // A camera window placed while the area was being chosen moves to the area.
                    if (_viewModel.Camera.WindowState.Value is CameraWindowVisible visible)
                        _cameraWindow?.Place(visible.Position, area);
                }
            });
            _viewModel.Camera.CameraToggleNoDevicesErrorEvent += (_, _) => MessageBox.Show(this, Properties.Resources.RecorderControlNoDevicesFound, Title);
            _viewModel.Camera.UnsupportedOsVersionEvent += (_, _) => MessageBox.Show(this, Properties.Resources.RecorderControlUnsupportedOsVersion, Title);
            // The view model hears when the user begins dragging out an area.
            Selector.DragStarted += (_, _) => _viewModel.OnDragStarted();
            SourceInitialized += OnSourceInitialized;
            // Initialized only once shown: it starts the keyboard hook of the area selection, and a
            // warm-up window waits long before it shows.
            Loaded += OnLoaded;
        }

        public void ForceFinishCapture()
        {
            _viewModel.ForceFinishCapture();
        }

        /// <summary>
        /// Both placers position a control inside this full-desktop window next to the given area.
        /// </summary>
        public void PlaceRecorderControl(CaptureArea area) => PlaceBeside(Recorder, area);

        public void PlaceProgressBar(CaptureArea area) => PlaceBeside(ProgressPanel, area);

        /// <summary>
        /// The window becomes the progress panel, kept in the working area's corner of the screen
        /// that was recorded as the panel grows.
        /// </summary>
        public void ShrinkWindowAndPlaceProgressBarAtScreenCorner()
        {
            // The recorder is hidden and the panel's margin cleared, so the panel alone makes up
            // the content. Clearing the Width and Height set in OnSourceInitialized lets
            // SizeToContent take over.
            Recorder.Visibility = Visibility.Collapsed;
            ProgressPanel.Margin = new Thickness(0);
            ClearValue(WidthProperty);
            ClearValue(HeightProperty);
            SizeToContent = SizeToContent.WidthAndHeight;
            // Re-anchors on each size change, so a growing panel extends left and up from the
            // corner.
            SizeChanged += (_, _) => PlaceAtScreenCorner();
            PlaceAtScreenCorner();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The subscriptions are dropped before the view model they observe is disposed.
            _errorSubscription.Dispose();
            _cameraSubscription.Dispose();
            _areaSubscription.Dispose();
            _cameraWindow?.Close();
            _viewModel.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Covers every screen. The setting may keep the window itself out of the recordings.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // VirtualScreen spans every monitor in physical pixels. Its origin is negative when a
            // monitor lies left of or above the primary one, e.g. Left -1920.
            var desktop = SystemInformation.VirtualScreen;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Dividing by this window's DPI scale turns pixels into WPF units, e.g. a width of
            // 3840 at scale 1.5 becomes 2560.
            Left = desktop.Left / dpi.DpiScaleX;
            Top = desktop.Top / dpi.DpiScaleY;
            Width = desktop.Width / dpi.DpiScaleX;
            Height = desktop.Height / dpi.DpiScaleY;
            // WDA_EXCLUDEFROMCAPTURE asks Windows to leave this window out of screen captures.
            if (_viewModel.IsExcludeFromCaptureSupportedAndEnabled)
            {
                WindowNativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WindowNativeMethods.WDA_EXCLUDEFROMCAPTURE);
            }
        }

        /// <summary>
        /// Before an area is chosen the recorder control sits by the mouse.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // CaptureArea is null until an area is chosen. The control is then set off from the
            // cursor by CursorMargin on both axes.
            if (_viewModel.CaptureArea == null)
            {
                var point = new RecorderControlPositionCalculator().CalculateForCapturingArea(System.Windows.Forms.Cursor.Position, SizeInScreenPixels(Recorder), CursorMargin, CursorMargin);
                MoveTo(Recorder, point.X, point.Y);
            }
            // Runs after the control is placed; the constructor's comment gives why it waits for
            // Loaded.
            _viewModel.Initialize();
        }

        private async void Selector_AreaSelected(object sender, RoutedEventArgs e)
        {
            var area = (AreaSelectionRoutedEventArgs)e;
            // The selector reports the area in physical pixels, along with its scale.
            await _viewModel.StartCapture(new CaptureArea(area.LeftPhysical, area.TopPhysical, area.WidthPhysical, area.HeightPhysical, new Scale(area.ScaleX, area.ScaleY)));
        }

        private void PlaceBeside(FrameworkElement control, CaptureArea area)
        {
            // The calculator gets the area and the control's size in pixels plus the margin; only
            // the origin of the returned Rect is used.
            var rect = new RecorderControlPositionCalculator().Calculate(new Rectangle(area.X, area.Y, area.Width, area.Height), SizeInScreenPixels(control), ControlMargin).Rect;
            MoveTo(control, rect.X, rect.Y);
        }

        private System.Drawing.Size SizeInScreenPixels(FrameworkElement control)
        {
            // Measuring with unlimited space gives the control's natural size even before layout.
            // Ceiling rounds up fractions, e.g. 200×40.2 at scale 1.25 gives 250×51.
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var dpi = VisualTreeHelper.GetDpi(this);
            return new System.Drawing.Size((int)Math.Ceiling(control.DesiredSize.Width * dpi.DpiScaleX), (int)Math.Ceiling(control.DesiredSize.Height * dpi.DpiScaleY));
        }

        private void MoveTo(FrameworkElement control, int screenX, int screenY)
        {
            // PointFromScreen converts physical screen pixels into this window's coordinates; the
            // result becomes the control's left and top margin.
            var point = PointFromScreen(new Point(screenX, screenY));
            control.Margin = new Thickness(point.X, point.Y, 0, 0);
        }

        private void PlaceAtScreenCorner()
        {
            var area = _viewModel.CaptureArea;
            // Screen.FromRectangle gives the screen holding the largest part of the recorded area.
            var workingArea = Screen.FromRectangle(new Rectangle(area.X, area.Y, area.Width, area.Height)).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The right edge in pixels is converted to WPF units and the panel's width subtracted,
            // e.g. 1920 / 1.5 - 300 = 980.
            Left = workingArea.Right / dpi.DpiScaleX - ActualWidth;
            Top = workingArea.Bottom / dpi.DpiScaleY - ActualHeight;
        }

        /// <summary>
        /// The camera window shows while the camera is on, on the chosen device and at the chosen place.
        /// </summary>
        private async void ShowCamera(CameraWindowState state)
        {
            if (state is CameraWindowVisible visible)
            {
                // The window is created and shown once, then placed and pointed at the device on
                // each visible state.
                if (_cameraWindow == null)
                {
                    _cameraWindow = _cameraWindowFactory.Create();
                    _cameraWindow.Show();
                }
                // CaptureArea may still be null here, in which case CameraWindow uses the screen
                // under the mouse.
                _cameraWindow.Place(visible.Position, _viewModel.CaptureArea);
                // ShowDevice returns at once for the same device, so a change of position only
                // moves the window.
                await _cameraWindow.ShowDevice(visible.Device);
            }
            else if (_cameraWindow != null)
            {
                // Closing it lets CameraWindow.OnClosed store its width and release the camera.
                _cameraWindow.Close();
                _cameraWindow = null;
            }
        }

        /// <summary>
        /// The mode buttons await the view model's mode change; as async void handlers they give
        /// control back to WPF at the first await.
        /// </summary>
        private async void CaptureImage_Click(object sender, RoutedEventArgs e) => await _viewModel.ChangeToCaptureImageMode();

        private async void CaptureGif_Click(object sender, RoutedEventArgs e) => await _viewModel.ChangeToCaptureGifWithoutAudio();

        private async void CaptureGifWithAudio_Click(object sender, RoutedEventArgs e) => await _viewModel.ChangeToCaptureGifWithAudio();

        private async void CaptureGifWithSystemAudio_Click(object sender, RoutedEventArgs e) => await _viewModel.ChangeToCaptureGifWithSystemAudio();

        private async void CaptureGifWithMicAudio_Click(object sender, RoutedEventArgs e) => await _viewModel.ChangeToCaptureGifWithMicAudio();

        private async void CaptureReplay_Click(object sender, RoutedEventArgs e) => await _viewModel.ChangeToInstantReplayMode();

        private void Settings_Click(object sender, RoutedEventArgs e) => _viewModel.OnSettingsButtonClick();

        private async void Exit_Click(object sender, RoutedEventArgs e) => await _viewModel.CancelCapture();

        /// <summary>
        /// The processing panel's buttons go to the view model's UploadProgress part.
        /// </summary>
        private async void CancelProcessing_Click(object sender, RoutedEventArgs e) => await _viewModel.UploadProgress.Cancel();

        private async void RetryUpload_Click(object sender, RoutedEventArgs e) => await _viewModel.UploadProgress.RetryUpload();

        private void ExitAfterUploadFailure_Click(object sender, RoutedEventArgs e) => _viewModel.UploadProgress.ExitAfterUploadFailure();

        private async void CopyProcessingDetails_Click(object sender, RoutedEventArgs e) => await _viewModel.UploadProgress.CopyProcessingDetails();
    }
}
