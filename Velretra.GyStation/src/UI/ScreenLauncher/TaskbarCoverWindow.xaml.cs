/*
 * Places this window as a one-DIP strip along one edge of the screen under the mouse cursor and
 * keeps it off the taskbar. Window_Loaded changes the window's extended style and then reads the
 * device-to-DIP scale from the window's presentation source. MoveWindowCoveringScreenEdge uses
 * that scale to turn Windows Forms screen bounds, which are in device pixels, into WPF
 * coordinates. Until the scale has been read the factors stay at 1, so device pixels are used as
 * DIPs.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Velretra.GyStation.UI.Utils;
using LauncherLocation = Velretra.Base.Setting.ScreenLauncherLocationSetting;

namespace Velretra.GyStation.UI.ScreenLauncher
{
    public partial class TaskbarCoverWindow
    {
        /// <summary>
        /// Win32 index and extended-style flags used to change how the shell lists this window.
        /// </summary>
        private static class NativeMethods
        {
            internal const int GWL_EX_STYLE = -20;
            internal const int WS_EX_APPWINDOW = 0x40000;
            internal const int WS_EX_TOOLWINDOW = 0x80;

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll")]
            internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        }

        private double _deviceToDipScaleX = 1;
        private double _deviceToDipScaleY = 1;

        private double _dipToDeviceScaleX = 1;
        private double _dipToDeviceScaleY = 1;


        public TaskbarCoverWindow()
        {
            InitializeComponent();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // EnsureHandle returns the Win32 handle, creating it if it does not exist yet.
            var hwnd = new WindowInteropHelper(this).EnsureHandle();
            var value = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EX_STYLE);
            const int mask = NativeMethods.WS_EX_APPWINDOW;
            // Adding WS_EX_TOOLWINDOW and clearing WS_EX_APPWINDOW keeps the window off the
            // taskbar and out of the Alt+Tab list, while all other style bits are kept.
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EX_STYLE, (value | NativeMethods.WS_EX_TOOLWINDOW) & ~mask);

            // Runs after loading, when the window has a presentation source to read the scale
            // from.
            UpdateScaling();
        }


        private void UpdateScaling()
        {
            try
            {
                // If the source or its composition target is missing, the exception is swallowed
                // and the previous factors, initially 1, stay in use.
                var presentationSource = PresentationSource.FromVisual(this);

                _deviceToDipScaleX = presentationSource.CompositionTarget.TransformFromDevice.M11;
                _deviceToDipScaleY = presentationSource.CompositionTarget.TransformFromDevice.M22;

                _dipToDeviceScaleX = presentationSource.CompositionTarget.TransformToDevice.M11;
                _dipToDeviceScaleY = presentationSource.CompositionTarget.TransformToDevice.M22;
            }
            catch (Exception)
            {
                // ignored
            }
        }


        public void MoveWindowCoveringScreenEdge(LauncherLocation location)
        {
            var mouseDevicePos = System.Windows.Forms.Control.MousePosition;

            // Falls back to the first screen when no screen matches the cursor position.
            var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.Bounds.ContainsInclusive(mouseDevicePos));

            if (screen == null)
            {
                screen = System.Windows.Forms.Screen.AllScreens.First();
            }

            // Example: at 150% scale the device-to-DIP factor is 1/1.5, so a 1920x1080 screen at
            // device X 1920 becomes a 1280x720 rect at Left 1280.
            var screenBounds = DeviceRectangleToDipRect(screen.Bounds);

            const int TaskbarOverlayedWindowThickness = 1;

            // A location with no matching case leaves size and position unchanged.
            switch (location)
            {
                case LauncherLocation.Top:
                    Width = screenBounds.Width;
                    Height = TaskbarOverlayedWindowThickness;

                    Left = screenBounds.Left;
                    Top = screenBounds.Top;
                    break;

                case LauncherLocation.Bottom:
                    Width = screenBounds.Width;
                    Height = TaskbarOverlayedWindowThickness;

                    Left = screenBounds.Left;
                    // Height just set, not ActualHeight, which still holds the last layout pass's
                    // size (the screen's height after a left/right placement, or 0 before layout).
                    Top = screenBounds.Bottom - Height;
                    break;

                case LauncherLocation.Left:
                    Width = TaskbarOverlayedWindowThickness;
                    Height = screenBounds.Height;

                    Left = screenBounds.Left;
                    Top = screenBounds.Top;
                    break;

                case LauncherLocation.Right:
                    Width = TaskbarOverlayedWindowThickness;
                    Height = screenBounds.Height;

                    // Right minus Width puts the one-DIP strip inside the screen's last column,
                    // e.g. Right 2560 gives Left 2559.
                    Left = screenBounds.Right - Width;
                    Top = screenBounds.Top;
                    break;
            }
        }


        private Rect DeviceRectangleToDipRect(System.Drawing.Rectangle rect)
        {
            // X and width use the horizontal factor, Y and height the vertical one.
            return new Rect(DeviceToDipX(rect.X), DeviceToDipY(rect.Y), DeviceToDipX(rect.Width), DeviceToDipY(rect.Height));
        }


        private double DeviceToDipX(int devicePixelX)
        {
            return _deviceToDipScaleX * devicePixelX;
        }


        private double DeviceToDipY(int devicePixelY)
        {
            return _deviceToDipScaleY * devicePixelY;
        }
    }
}
