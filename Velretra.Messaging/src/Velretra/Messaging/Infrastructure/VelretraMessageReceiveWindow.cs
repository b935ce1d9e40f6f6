/*
 * Creates a WPF window handle titled with the service name so other processes can locate it, hooks
 * its window procedure, and turns incoming messages into ControlMessageReceived events. Plain
 * messages in the WM_APP range carry only a type, while WM_COPYDATA messages carry the type in
 * dwData and a string payload. Both paths look the type up in one shared table built from the
 * enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Velretra.Messaging.Infrastructure
{
    public sealed partial class VelretraMessageReceiveWindow : Window, IWindowMessageService, IDisposable
    {
        private static readonly int WmApp = 0x8000;
        private static readonly int WmCopydata = 0x004A;
        private static readonly int MsgfltAdd = 1;

        /// <summary>
        /// Keyed by WM_APP plus the enum value, matching ToMessageValue on the sender side; None is
        /// included at 0x8000.
        /// </summary>
        private static readonly IDictionary<int, ControlMessageType> MessageMap =
            Enum.GetValues(typeof(ControlMessageType))
                .Cast<ControlMessageType>()
                .ToDictionary(controlMessage => WmApp + (int) controlMessage, controlMessage => controlMessage);

        public event EventHandler<ControlMessage> ControlMessageReceived;

        public VelretraMessageReceiveWindow(string windowName)
        {
            InitializeComponent();

            Title = windowName;

            var wih = new WindowInteropHelper(this);
            // Creates the native handle without showing the window, so the hook and message
            // filters can be attached right away.
            wih.EnsureHandle();

            var hs = HwndSource.FromHwnd(wih.Handle);
            if (hs == null)
            {
                throw new Exception("Failed to get HwndSource");
            }

            hs.AddHook(WndProc);

            // Lets each mapped message and WM_COPYDATA through the User Interface Privilege
            // Isolation filter, so lower-integrity processes can still deliver them.
            foreach (var message in MessageMap.Keys)
            {
                NativeMethods.ChangeWindowMessageFilter(message, MsgfltAdd);
            }

            NativeMethods.ChangeWindowMessageFilter(WmCopydata, MsgfltAdd);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam,
            IntPtr lParam, ref bool handled)
        {
            // Messages at or above WM_APP with no table entry are left unhandled, as are
            // WM_COPYDATA messages whose dwData is not in the table.
            if (msg >= WmApp)
            {
                if (MessageMap.TryGetValue(msg, out var controlMessage))
                {
                    var now = DateTime.Now.ToLongTimeString();
                    Console.WriteLine("ControlMessage received : " + now);
                    ControlMessageReceived?.Invoke(this, new ControlMessage(controlMessage));
                    handled = true;
                }
            }
            else if(msg == WmCopydata)
            {
                var copydata = (Copydatastruct) Marshal.PtrToStructure(lParam, typeof(Copydatastruct));
                if (MessageMap.TryGetValue((int) copydata.dwData, out var messageType))
                {
                    ControlMessageReceived?.Invoke(this, new ControlMessage(messageType, copydata.lpData));
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            Close();
        }

        // ReSharper disable once ClassNeverInstantiated.Local
        private static class NativeMethods
        {
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool ChangeWindowMessageFilter(int msg, int dwFlags);
        }
    }
}
