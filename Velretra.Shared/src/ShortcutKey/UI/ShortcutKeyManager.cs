using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Velretra.ShortcutKey.UI
{
    public class ShortcutKeyEventArgs : EventArgs
    {
        /// <summary>
        /// Set by a handler to swallow the key, so no other application receives it.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Global shortcut keys, registered by name. Start installs a low-level keyboard hook on the
    /// calling thread, which must pump messages (a WPF dispatcher thread does); each key press is
    /// matched against the registrations and raises their handlers on that thread.
    /// </summary>
    public class ShortcutKeyManager
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        private readonly Dictionary<string, (Key Key, ModifierKeys Modifiers, EventHandler<ShortcutKeyEventArgs> Handler)> _shortcuts =
            new Dictionary<string, (Key, ModifierKeys, EventHandler<ShortcutKeyEventArgs>)>();

        /// <summary>
        /// Kept in a field so the delegate handed to Windows is not collected while hooked.
        /// </summary>
        private NativeMethods.LowLevelKeyboardProc _hookProc;
        private IntPtr _hook;

        public void Start()
        {
            if (_hook != IntPtr.Zero)
                return;
            _hookProc = HookProc;
            _hook = NativeMethods.SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, NativeMethods.GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero)
                throw new Win32Exception();
        }

        public void Stop()
        {
            if (_hook == IntPtr.Zero)
                return;
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        public void AddOrReplace(string name, Key key, ModifierKeys modifiers, EventHandler<ShortcutKeyEventArgs> handler)
        {
            _shortcuts[name] = (key, modifiers, handler);
        }

        public void Remove(string name)
        {
            _shortcuts.Remove(name);
        }

        /// <summary>
        /// Raises the handlers registered for exactly this key and these modifiers; returns whether
        /// one of them set Handled.
        /// </summary>
        internal bool RaiseShortcut(Key key, ModifierKeys modifiers)
        {
            var args = new ShortcutKeyEventArgs();
            foreach (var shortcut in _shortcuts.Values.Where(s => s.Key == key && s.Modifiers == modifiers).ToList())
                shortcut.Handler(this, args);
            return args.Handled;
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
            {
                // The first field of KBDLLHOOKSTRUCT is the virtual-key code.
                var key = KeyInterop.KeyFromVirtualKey(Marshal.ReadInt32(lParam));
                if (RaiseShortcut(key, CurrentModifiers()))
                    return (IntPtr)1;
            }
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        private static ModifierKeys CurrentModifiers()
        {
            var modifiers = ModifierKeys.None;
            if (IsDown(0x12)) modifiers |= ModifierKeys.Alt; // VK_MENU
            if (IsDown(0x11)) modifiers |= ModifierKeys.Control; // VK_CONTROL
            if (IsDown(0x10)) modifiers |= ModifierKeys.Shift; // VK_SHIFT
            if (IsDown(0x5B) || IsDown(0x5C)) modifiers |= ModifierKeys.Windows; // VK_LWIN, VK_RWIN
            return modifiers;
        }

        private static bool IsDown(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

        private static class NativeMethods
        {
            internal delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            internal static extern short GetAsyncKeyState(int vKey);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr GetModuleHandle(string lpModuleName);
        }
    }
}
