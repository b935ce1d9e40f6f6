using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.UI.Service
{
    public static class WindowRectHelper
    {
        /// <summary>
        /// Narrower or lower windows, such as a minimised one (160 x 28, off every screen), are not
        /// recorded.
        /// </summary>
        private const int MinimumSize = 32;

        /// <summary>
        /// The window's visible frame in screen pixels (without the invisible resize borders where
        /// the desktop composition knows them), at the window's display scale; null when the window
        /// is gone.
        /// </summary>
        public static CaptureArea GetCaptureAreaFromHWnd(IntPtr hWnd)
        {
            if (NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out var rect, Marshal.SizeOf(typeof(NativeMethods.RECT))) != 0
                && !NativeMethods.GetWindowRect(hWnd, out rect))
            {
                return null;
            }
            double scale;
            try
            {
                var dpi = NativeMethods.GetDpiForWindow(hWnd);
                scale = dpi == 0 ? 1 : dpi / 96.0;
            }
            catch (EntryPointNotFoundException)
            {
                // Before Windows 10 1607 the program runs at the system scale, in which the
                // rectangle is already given.
                scale = 1;
            }
            return new CaptureArea(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, new Scale(scale, scale));
        }

        /// <summary>
        /// Large enough to record, and on some screen.
        /// </summary>
        public static bool IsValidCaptureArea(CaptureArea area)
        {
            var rect = new Rectangle(area.X, area.Y, area.Width, area.Height);
            return area.Width >= MinimumSize && area.Height >= MinimumSize
                && Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(rect));
        }
    }
}
