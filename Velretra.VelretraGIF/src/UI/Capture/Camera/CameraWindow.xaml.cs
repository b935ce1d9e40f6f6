/*
 * Shows a camera's live preview in a small window that stays 4:3 and places it in one of two ways.
 * It either goes to the bottom-right of a capture area, or of the working area of the screen under
 * the mouse, or it follows the cursor on a 30 ms timer. Positions are worked out in physical
 * screen pixels and converted to WPF units by dividing by the window's DPI scale. ShowDevice
 * releases the previous capture and preview before opening the new device, picks a preview format
 * through CameraPreviewFormatSelector and writes any failure into Message. OnClosed stops the
 * timer, stores the width and releases the capture.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Velretra.Base.Setting.Store;
using Velretra.VelretraGIF.Model.Capture;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    /// <summary>
    /// The camera's live picture over the recording, in the corner of the recorded area or beside the
    /// mouse. Its width is kept in the settings; its height follows at 4:3.
    /// </summary>
    public partial class CameraWindow
    {
        /// <summary>
        /// Width in WPF units when none is stored; 240 gives a height of 180.
        /// </summary>
        private const double DefaultWidth = 240;
        /// <summary>
        /// Gap in physical pixels between the window and the area's corner or the cursor.
        /// </summary>
        private const int ScreenMargin = 16;

        private readonly ISettingStore _settingStore;
        /// <summary>
        /// DispatcherTimer ticks on the window's dispatcher thread, so the handler can set Left and
        /// Top directly.
        /// </summary>
        private readonly DispatcherTimer _followTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        /// <summary>
        /// The device last passed to ShowDevice. It is set before opening, so it stays set even if
        /// opening fails, and a repeat call for it returns early.
        /// </summary>
        private CameraDevice _device;
        private MediaCapture _capture;
        private MyCapturePreview _preview;

        public CameraWindow(ISettingStore settingStore)
        {
            InitializeComponent();
            _settingStore = settingStore;
            Width = _settingStore.LoadCameraWindowWidth() ?? DefaultWidth;
            Height = Width * 3 / 4;
            // Keeps the 4:3 ratio whenever the width changes, e.g. 320 wide makes 240 high.
            SizeChanged += (_, e) => Height = e.NewSize.Width * 3 / 4;
            _followTimer.Tick += (_, _) =>
            {
                // Cursor.Position is in physical pixels, matching what MoveToScreenPixels expects.
                var cursor = System.Windows.Forms.Cursor.Position;
                MoveToScreenPixels(cursor.X + ScreenMargin, cursor.Y + ScreenMargin);
            };
        }

        /// <summary>
        /// In the corner: the recorded area's bottom right, or before the recording the bottom right
        /// of the screen under the mouse.
        /// </summary>
        public void Place(CameraWindowPosition position, CaptureArea area)
        {
            // Stopped first so that a switch to the corner ends any following. In MouseFollowing
            // mode the area argument is not used.
            _followTimer.Stop();
            if (position == CameraWindowPosition.MouseFollowing)
            {
                _followTimer.Start();
                return;
            }
            var bounds = area != null
                ? new System.Drawing.Rectangle(area.X, area.Y, area.Width, area.Height)
                : System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The window's WPF size is scaled to pixels so its right and bottom edges sit
            // ScreenMargin inside the bounds. At a scale of 1.5 with bounds.Right 1920 and
            // ActualWidth 240 (360 px), x = 1920 - 360 - 16 = 1544.
            MoveToScreenPixels(bounds.Right - (int)(ActualWidth * dpi.DpiScaleX) - ScreenMargin, bounds.Bottom - (int)(ActualHeight * dpi.DpiScaleY) - ScreenMargin);
        }

        /// <summary>
        /// Opens the device, unless it shows already, in a preview format the picture can be drawn from.
        /// </summary>
        public async Task ShowDevice(CameraDevice device)
        {
            if (device == _device)
            {
                return;
            }
            _device = device;
            // Releases the old preview and capture before another device is opened.
            StopPreview();
            try
            {
                // The device name shows while it opens. It is cleared on success and replaced by
                // the error text on failure.
                Message.Text = device.Name;
                _capture = new MediaCapture();
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings { VideoDeviceId = device.Id, StreamingCaptureMode = StreamingCaptureMode.Video });
                var controller = _capture.VideoDeviceController;
                var available = controller.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview).OfType<VideoEncodingProperties>().ToList();
                // The current preview format and every available one are converted and handed to
                // the selector; null means none of them can be shown.
                var selected = CameraPreviewFormatSelector.Select(ToFormat((VideoEncodingProperties)controller.GetMediaStreamProperties(MediaStreamType.VideoPreview)), available.Select(ToFormat));
                if (selected == null)
                {
                    throw new NotSupportedException($"{device.Name}: no preview format can be shown.");
                }
                // Finds the first available properties whose converted format equals the selected
                // one, and applies them to the preview stream.
                await controller.SetMediaStreamPropertiesAsync(MediaStreamType.VideoPreview, available.First(p => ToFormat(p) == selected));
                _preview = new MyCapturePreview(_capture);
                Preview.Source = _preview;
                await _preview.StartAsync();
                Message.Text = "";
            }
            catch (Exception e)
            {
                Message.Text = e.Message;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _followTimer.Stop();
            // The stored width is what the constructor loads the next time.
            _settingStore.StoreCameraWindowWidth((int)ActualWidth);
            StopPreview();
            base.OnClosed(e);
        }

        private void StopPreview()
        {
            // The image source is detached before the preview it draws from is disposed, and the
            // preview before the capture it was built on.
            Preview.Source = null;
            _preview?.Dispose();
            _preview = null;
            _capture?.Dispose();
            _capture = null;
        }

        /// <summary>
        /// Converts physical pixels to WPF units, e.g. x 1544 at scale 1.5 gives Left ≈ 1029.3.
        /// </summary>
        private void MoveToScreenPixels(int x, int y)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = x / dpi.DpiScaleX;
            Top = y / dpi.DpiScaleY;
        }

        /// <summary>
        /// Only the subtype, the size and the frame rate as numerator and denominator are carried
        /// over for comparison.
        /// </summary>
        private static CameraPreviewFormat ToFormat(VideoEncodingProperties properties) =>
            new CameraPreviewFormat(properties.Subtype, properties.Width, properties.Height, properties.FrameRate.Numerator, properties.FrameRate.Denominator);
    }
}
