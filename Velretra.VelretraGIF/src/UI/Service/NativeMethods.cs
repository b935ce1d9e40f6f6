/*
 * Declares the Win32 entry points and structures that the keyboard and mouse hooks, the key state
 * check and the window geometry code call through P/Invoke. The structs use sequential layout so
 * their fields match the native POINT and RECT in order and size. Functions marked SetLastError
 * keep the Win32 error, which a parameterless Win32Exception then reads after a failed hook
 * install.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Velretra.VelretraGIF.UI.Service
{
    /// <summary>
    /// The user32, dwmapi and kernel32 functions the services and the windows call.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Low-level keyboard hook id for SetWindowsHookEx, used by KeyHookHandler.Start; such a
        /// hook sees keys meant for any application.
        /// </summary>
        internal const int WH_KEYBOARD_LL = 13;
        /// <summary>
        /// Low-level mouse hook id, used by WindowSelector to catch the next click.
        /// </summary>
        internal const int WH_MOUSE_LL = 14;
        /// <summary>
        /// With GetAncestor, walks from the control under the mouse up to its top-level window.
        /// </summary>
        internal const uint GA_ROOT = 2;
        /// <summary>
        /// Asks DwmGetWindowAttribute for the visible frame, which excludes the invisible resize
        /// borders that GetWindowRect includes.
        /// </summary>
        internal const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        internal const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        internal delegate IntPtr LowLevelHookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int idHook, LowLevelHookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is down, which KeyStateService
        /// tests.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        internal static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Returns an HRESULT, zero on success; WindowRectHelper falls back to GetWindowRect on any
        /// other value.
        /// </summary>
        [DllImport("dwmapi.dll")]
        internal static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out RECT rect, int size);

        /// <summary>
        /// Windows 10 1607 and later.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// WDA_EXCLUDEFROMCAPTURE: Windows 10 2004 and later.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    }
}
