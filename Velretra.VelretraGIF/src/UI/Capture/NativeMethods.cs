/*
 * P/Invoke declarations for user32 cursor and icon functions and gdi32 device-context and bitmap
 * functions. Sequential structs mirror the Win32 POINT, CURSORINFO and ICONINFO layouts.
 */
using System;
using System.Runtime.InteropServices;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// The user32 and gdi32 functions ScreenCapturer draws the cursor with.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Fields are marshalled by position, so their order and types must match the Win32 layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CURSORINFO
        {
            /// <summary>
            /// Win32 requires cbSize to hold the struct's size, e.g. Marshal.SizeOf, before
            /// GetCursorInfo is called.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ICONINFO
        {
            /// <summary>
            /// A bool field is marshalled as a 4-byte Win32 BOOL by default, which keeps the layout
            /// right.
            /// </summary>
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            /// <summary>
            /// GetIconInfo creates these bitmaps; the caller owns them and releases them with
            /// DeleteObject.
            /// </summary>
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")]
        internal static extern bool GetCursorInfo(out CURSORINFO pci);

        /// <summary>
        /// Returns a new icon handle that must be released with DestroyIcon.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr CopyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        internal static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        internal static extern bool DrawIcon(IntPtr hDC, int x, int y, IntPtr hIcon);

        [DllImport("user32.dll")]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// A DC made here is released with DeleteDC, after the original object is selected back.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll")]
        internal static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        /// <summary>
        /// rop is the Win32 raster-operation code.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, uint rop);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr hDC);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr hObject);
    }
}
