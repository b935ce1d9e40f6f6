/*
 * Captures a screen region into a caller-supplied bitmap on a thread-pool task, optionally drawing
 * the mouse cursor and a watermark over it. CaptureScreenAsync draws the screen pixels first, then
 * the cursor, then the watermark, all through one Graphics on the destination bitmap, so each
 * later layer sits on top. DrawCursor reads the current cursor through Win32 calls and converts
 * its screen position to bitmap coordinates by subtracting the capture origin.
 */
using Velretra.VelretraGIF.Model.Capture;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class ScreenCapturer : IScreenCapturer
    {
        /// <summary>
        /// The caller must not touch destBitmap until the task finishes, because it is drawn on
        /// from another thread.
        /// </summary>
        public Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark)
        {
            return Task.Run(() =>
            {
                using (var g = Graphics.FromImage(destBitmap))
                {
                    // The copied size comes from destBitmap, not from the area, so the bitmap
                    // decides how much of the screen is captured.
                    g.CopyFromScreen(new Point(area.X, area.Y), new Point(0, 0), destBitmap.Size);
                    if (drawCursor)
                    {
                        DrawCursor(g, area.X, area.Y);
                    }
                    if (drawWatermark)
                    {
                        DrawWatermark(g, destBitmap.Width, destBitmap.Height);
                    }
                }
            });
        }

        /// <summary>
        /// Cursor position is made relative to the capture origin, so a cursor outside the area is
        /// clipped away by the bitmap.
        /// </summary>
        private Graphics DrawCursor(Graphics g, int screenX, int screenY)
        {
            var cursorInfo = new NativeMethods.CURSORINFO();
            cursorInfo.cbSize = Marshal.SizeOf(typeof(NativeMethods.CURSORINFO));
            // A flags value of 1 means the cursor is showing; a hidden cursor draws nothing.
            if (NativeMethods.GetCursorInfo(out cursorInfo) && cursorInfo.flags == 1)
            {
                // CopyIcon yields a handle owned here, released by DestroyIcon below.
                var cursor = NativeMethods.CopyIcon(cursorInfo.hCursor);
                if (cursor != IntPtr.Zero)
                {
                    NativeMethods.ICONINFO iconInfo;
                    if (NativeMethods.GetIconInfo(cursor, out iconInfo))
                    {
                        using (var mask = Bitmap.FromHbitmap(iconInfo.hbmMask))
                        {
                            // A mask twice as tall as wide is a monochrome cursor: AND mask in the
                            // top half, XOR mask in the bottom half, with no colour bitmap.
                            if (mask.Height == mask.Width * 2)
                            {
                                // Square bitmap that will receive the combined AND and XOR image.
                                using (var cursorBitmap = new Bitmap(mask.Width, mask.Width))
                                {
                                    using (var desktopGraphics = Graphics.FromHwnd(NativeMethods.GetDesktopWindow()))
                                    {
                                        // A memory DC compatible with the desktop is needed to
                                        // select the mask bitmap as a BitBlt source.
                                        IntPtr desktopDc = desktopGraphics.GetHdc();
                                        IntPtr maskDc = NativeMethods.CreateCompatibleDC(desktopDc);
                                        IntPtr maskHbitmap = mask.GetHbitmap();
                                        IntPtr previousObject = NativeMethods.SelectObject(maskDc, maskHbitmap);
                                        using (var cursorGraphics = Graphics.FromImage(cursorBitmap))
                                        {
                                            IntPtr hdc = cursorGraphics.GetHdc();
                                            // SRCCOPY
                                            NativeMethods.BitBlt(hdc, 0, 0, mask.Width, mask.Width, maskDc, 0, mask.Width, 0x00CC0020u);
                                            // SRCINVERT
                                            NativeMethods.BitBlt(hdc, 0, 0, mask.Width, mask.Width, maskDc, 0, 0, 0x00660046u);
                                            cursorGraphics.ReleaseHdc(hdc);
                                        }
                                        // GDI objects are released in reverse order: restore the
                                        // DC's old object before deleting the DC and bitmap, then
                                        // return the desktop HDC.
                                        NativeMethods.SelectObject(maskDc, previousObject);
                                        NativeMethods.DeleteDC(maskDc);
                                        NativeMethods.DeleteObject(maskHbitmap);
                                        desktopGraphics.ReleaseHdc(desktopDc);
                                        // Pixels left white after combining the masks are treated
                                        // as transparent, so only the cursor shape is drawn.
                                        cursorBitmap.MakeTransparent(Color.White);
                                        g.DrawImage(cursorBitmap, new Point(cursorInfo.ptScreenPos.x - screenX, cursorInfo.ptScreenPos.y - screenY));
                                    }
                                }
                            }
                            else
                            {
                                // Colour cursors are drawn straight onto the capture with
                                // DrawIcon.
                                IntPtr hdc = g.GetHdc();
                                NativeMethods.DrawIcon(hdc, cursorInfo.ptScreenPos.x - screenX, cursorInfo.ptScreenPos.y - screenY, cursorInfo.hCursor);
                                g.ReleaseHdc(hdc);
                            }
                        }
                        // GetIconInfo creates both bitmaps for the caller, so both are deleted
                        // here whichever drawing path ran.
                        NativeMethods.DeleteObject(iconInfo.hbmColor);
                        NativeMethods.DeleteObject(iconInfo.hbmMask);
                    }
                    NativeMethods.DestroyIcon(cursor);
                }
            }
            return g;
        }

        private Graphics DrawWatermark(Graphics g, int areaWidth, int areaHeight)
        {
            // Each read of the resource gives a new bitmap, so this one is released after drawing.
            using var watermark = Properties.Resources.Watermark;
            var watermarkWidth = watermark.Width;
            var watermarkHeight = watermark.Height;
            var padding = 16;
            // Places the watermark 16 px from the bottom-right corner; for a 400x300 area and a
            // 100x40 image it lands at (284,244).
            var left = areaWidth - watermarkWidth - padding;
            var top = areaHeight - watermarkHeight - padding;
            Rectangle watermarkRect = new Rectangle(0, 0, watermark.Width, watermark.Height);
            // Source and destination rects are the same size, so the image is drawn at its own
            // pixel size without scaling.
            g.DrawImage(watermark, new Rectangle(left, top, watermarkWidth, watermarkHeight), watermarkRect, GraphicsUnit.Pixel);
            return g;
        }
    }
}
