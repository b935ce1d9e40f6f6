using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.UI.Service
{
    /// <summary>
    /// The next click picks the top-level window under the mouse; a right click gives up. The click
    /// is swallowed so the window does not receive it. The low-level mouse hook runs on the calling
    /// thread, which must pump messages (a WPF dispatcher thread does).
    /// </summary>
    public class WindowSelector : IWindowSelector
    {
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;

        public async Task<WindowSelectionResult> SelectWindowAsync(CancellationToken cancellationToken)
        {
            var picked = new TaskCompletionSource<WindowSelectionResult>();
            var hook = IntPtr.Zero;
            NativeMethods.LowLevelHookProc hookProc = (nCode, wParam, lParam) =>
            {
                var message = wParam.ToInt32();
                if (nCode >= 0 && (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN))
                {
                    // The first field of MSLLHOOKSTRUCT is the point in screen coordinates.
                    var window = message == WM_LBUTTONDOWN
                        ? NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(Marshal.PtrToStructure<NativeMethods.POINT>(lParam)), NativeMethods.GA_ROOT)
                        : IntPtr.Zero;
                    picked.TrySetResult(new WindowSelectionResult(window != IntPtr.Zero, window));
                    return (IntPtr)1;
                }
                return NativeMethods.CallNextHookEx(hook, nCode, wParam, lParam);
            };
            hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, hookProc, NativeMethods.GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                using (cancellationToken.Register(() => picked.TrySetCanceled()))
                {
                    return await picked.Task;
                }
            }
            finally
            {
                NativeMethods.UnhookWindowsHookEx(hook);
                GC.KeepAlive(hookProc);
            }
        }
    }
}
