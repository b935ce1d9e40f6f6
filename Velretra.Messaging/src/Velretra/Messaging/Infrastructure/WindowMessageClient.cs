/*
 * Finds the receive window by exact title on each call and delivers a control message to it.
 * SendControlMessage chooses between a bare WM_APP-based message and a WM_COPYDATA message
 * carrying the string data, and throws when no window is found. TrySendControlMessage sends only
 * the bare message, with a timeout, and reports any failure as false.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Velretra.Messaging.Exceptions;

namespace Velretra.Messaging.Infrastructure
{
    public class WindowMessageClient : IWindowMessageClient
    {
        private static readonly int WmCopydata = 0x004A;
        private const uint SmtoAbortifhung = 0x0002;
        private const uint SendMessageTimeoutMs = 1000;

        private readonly string _serviceWindowName;

        public WindowMessageClient(string serviceWindowName)
        {
            _serviceWindowName = serviceWindowName;
        }

        public bool DoesWindowMessageServiceExist()
        {
            return FindVelretraMessageReceiveWindow() != IntPtr.Zero;
        }

        public void SendControlMessage(ControlMessage controlMessage)
        {
            var hWnd = FindVelretraMessageReceiveWindow();
            if (hWnd == IntPtr.Zero)
            {
                throw new WindowNotFoundException();
            }

            // Null data sends a bare message; any non-null string, even an empty one, goes through
            // WM_COPYDATA.
            if (controlMessage.Data == null)
            {
                SendIntMessage(hWnd, controlMessage.MessageType);
            }
            else
            {
                SendStringDataMessage(hWnd, controlMessage.MessageType, controlMessage.Data);
            }
        }

        public bool TrySendControlMessage(ControlMessageType messageType)
        {
            var hWnd = FindVelretraMessageReceiveWindow();
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            var messageValue = messageType.ToMessageValue();

            // SMTO_ABORTIFHUNG returns at once if the target appears hung, and the 1000 ms timeout
            // bounds the wait otherwise; a zero result means failure or timeout.
            var sendResult = NativeMethods.SendMessageTimeout(
                hWnd,
                messageValue,
                IntPtr.Zero,
                IntPtr.Zero,
                SmtoAbortifhung,
                SendMessageTimeoutMs,
                out _
            );

            return sendResult != IntPtr.Zero;
        }

        private void SendIntMessage(IntPtr hWnd, ControlMessageType messageType)
        {
            var messageValue = messageType.ToMessageValue();
            NativeMethods.SendMessage(hWnd, messageValue, IntPtr.Zero, IntPtr.Zero);
            Marshal.GetLastWin32Error();
        }

        private void SendStringDataMessage(IntPtr hWnd, ControlMessageType messageType, string data)
        {
            var copydata = new Copydatastruct();
            copydata.dwData  = new IntPtr(messageType.ToMessageValue());
            // Counts UTF-16 bytes plus two for the terminating null character: "abc" gives 6 + 2 =
            // 8, and an empty string gives 2.
            copydata.cbData  = Encoding.GetEncoding("UTF-16").GetByteCount(data)+2;
            copydata.lpData  = data;
            
            var ptrCopydata = Marshal.AllocHGlobal(Marshal.SizeOf(copydata));
            // fDeleteOld is false because the block is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(copydata, ptrCopydata, false);
            
            NativeMethods.SendMessage(hWnd, WmCopydata, IntPtr.Zero, ptrCopydata);
            // Read straight after SendMessage, before the cleanup calls can overwrite the last
            // error; the block can be freed next because SendMessage blocks until the receiver's
            // window procedure returns.
            var errorCode = Marshal.GetLastWin32Error();
            // Frees the unmanaged copy of the string made by StructureToPtr before the HGlobal
            // block itself is released.
            Marshal.DestroyStructure<Copydatastruct>(ptrCopydata);
            Marshal.FreeHGlobal(ptrCopydata);
            
            if (errorCode != 0)
            {
                throw new Win32Exception(errorCode);
            }
        }

        private IntPtr FindVelretraMessageReceiveWindow()
        {
            // Passing null as the class name matches any window whose title equals the service
            // name; zero means none was found.
            return NativeMethods.FindWindow(null, _serviceWindowName);
        }

        // ReSharper disable once ClassNeverInstantiated.Local
        private static class NativeMethods
        {
            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("User32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

            [DllImport("User32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern IntPtr SendMessageTimeout(
                IntPtr hWnd,
                int wMsg,
                IntPtr wParam,
                IntPtr lParam,
                uint fuFlags,
                uint uTimeout,
                out IntPtr lpdwResult
            );
        }
    }
}
