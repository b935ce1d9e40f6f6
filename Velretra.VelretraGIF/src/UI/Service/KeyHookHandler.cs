using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Velretra.VelretraGIF.UI.Service
{
    public class KeyHookEventArgs : EventArgs
    {
        /// <summary>
        /// Set by a handler to swallow the key, so no other application receives it.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Keys pressed anywhere while started. Start installs a low-level keyboard hook on the calling
    /// thread, which must pump messages (a WPF dispatcher thread does); a registered key raises its
    /// handler on that thread.
    /// </summary>
    public class KeyHookHandler : IDisposable
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        private readonly Dictionary<(Key, KeyStroke), Action<KeyHookEventArgs>> _handlers = new Dictionary<(Key, KeyStroke), Action<KeyHookEventArgs>>();

        /// <summary>
        /// Kept in a field so the delegate handed to Windows is not collected while hooked.
        /// </summary>
        private NativeMethods.LowLevelHookProc _hookProc;
        private IntPtr _hook;

        /// <summary>
        /// One handler per key and stroke; a later one replaces it.
        /// </summary>
        public void Register(Key key, KeyStroke keyStroke, Action<KeyHookEventArgs> handler)
        {
            _handlers[(key, keyStroke)] = handler;
        }

        public virtual void Start()
        {
            if (_hook != IntPtr.Zero)
                return;
            _hookProc = HookProc;
            _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _hookProc, NativeMethods.GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero)
                throw new Win32Exception();
        }

        public virtual void Stop()
        {
            if (_hook == IntPtr.Zero)
                return;
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Raises the handler registered for the key and stroke; returns whether it set Handled.
        /// </summary>
        internal bool Raise(Key key, KeyStroke keyStroke)
        {
            if (!_handlers.TryGetValue((key, keyStroke), out var handler))
                return false;
            var args = new KeyHookEventArgs();
            handler(args);
            return args.Handled;
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            var message = wParam.ToInt32();
            if (nCode >= 0)
            {
                // The first field of KBDLLHOOKSTRUCT is the virtual-key code.
                var key = KeyInterop.KeyFromVirtualKey(Marshal.ReadInt32(lParam));
                var isDown = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
                if ((isDown || message == WM_KEYUP || message == WM_SYSKEYUP) && Raise(key, isDown ? KeyStroke.KeyDown : KeyStroke.KeyUp))
                    return (IntPtr)1;
            }
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
        }
    }
}
