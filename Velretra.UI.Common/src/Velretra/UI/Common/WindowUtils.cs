/*
 * Makes an existing WPF window non-activating by ORing WS_EX_NOACTIVATE into its extended style
 * through the 32-bit GetWindowLong and SetWindowLong entry points.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Velretra.UI.Common;

public static class WindowUtils
{
    /// <summary>
    /// The window must already have a native handle, so call this from OnSourceInitialized or
    /// later. The other extended-style bits are kept.
    /// </summary>
    public static void SetWindowStyleNoActivate(Window window)
    {
        var helper = new WindowInteropHelper(window);
        NativeMethods.SetWindowLong(helper.Handle, NativeMethods.GWL_EX_STYLE,
            NativeMethods.GetWindowLong(helper.Handle, NativeMethods.GWL_EX_STYLE) |
            NativeMethods.WS_EX_NOACTIVATE
        );
    }

    private static class NativeMethods
    {
        internal const int GWL_EX_STYLE = -20;
        internal const int WS_EX_NOACTIVATE = 0x08000000; // 通知ウィンドウがアクティブ化されないようにするスタイルの定義

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        internal static extern int GetWindowLong(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        internal static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);
    }
}
