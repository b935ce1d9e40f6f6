/*
 * Asks the Windows shell where the taskbar is docked by sending ABM_GETTASKBARPOS through
 * SHAppBarMessage and mapping the returned edge code onto TaskbarPosition. The interop structs
 * mirror the native APPBARDATA and RECT layouts field for field, and a failed call or an
 * unrecognised edge yields Unknown.
 */
using System.Runtime.InteropServices;

namespace Velretra.GyStation.UI.ScreenLauncher
{
    /// <summary>
    /// Provides utility for determining the state and position of the Windows taskbar.
    /// </summary>
    public class TaskbarUtil
    {
        /// <summary>
        /// Contains information about the taskbar's position/visibility.
        ///  </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public uint cbSize;
            public System.IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public System.IntPtr lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Values 0 to 3 match the shell's ABE_LEFT, ABE_TOP, ABE_RIGHT and ABE_BOTTOM edge codes,
        /// which the switch below relies on; Unknown implicitly takes 4.
        /// </summary>
        public enum TaskbarPosition
        {
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3,
            Unknown
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern System.IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        private const int ABM_GETTASKBARPOS = 0x5;

        /// <summary>
        /// Retrieves the a value indicating the position of the taskbar.        
        /// </summary>
        /// <returns>A <see cref="TaskbarPosition"/></returns>
        public static TaskbarPosition GetTaskbarPosition()
        {
            // cbSize must hold the struct's marshalled size before the call, since the shell uses
            // it to check the structure it is given.
            var result = new APPBARDATA
            {
                cbSize = (uint) Marshal.SizeOf(typeof(APPBARDATA))
            };

            // A zero return means the message failed, so the edge field cannot be relied on.
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref result) == System.IntPtr.Zero)
            {
                return TaskbarPosition.Unknown;
            }

            // uEdge is unsigned, so each case compares it with the enum's int value, e.g. an edge
            // of 3 maps to Bottom and 7 falls through to Unknown.
            switch (result.uEdge)
            {
                case (int) TaskbarPosition.Left:
                    return TaskbarPosition.Left;

                case (int) TaskbarPosition.Top:
                    return TaskbarPosition.Top;

                case (int) TaskbarPosition.Right:
                    return TaskbarPosition.Right;

                case (int) TaskbarPosition.Bottom:
                    return TaskbarPosition.Bottom;

                default:
                    return TaskbarPosition.Unknown;
            }
        }
    }
}
