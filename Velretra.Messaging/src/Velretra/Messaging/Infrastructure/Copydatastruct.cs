using System;
using System.Runtime.InteropServices;

namespace Velretra.Messaging.Infrastructure
{
    // The Win32 COPYDATASTRUCT of WM_COPYDATA; lpData carries a UTF-16 string.
    [StructLayout(LayoutKind.Sequential)]
    internal struct Copydatastruct
    {
        public IntPtr dwData;
        public int cbData;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpData;
    }
}
