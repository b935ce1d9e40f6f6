/*
 * Collects one MonitorInfo for each display monitor user32 reports. EnumDisplayMonitors calls the
 * lambda synchronously once per monitor. For each one, the lambda asks GetMonitorInfo for the
 * monitor's rectangles, flags and device name and appends the result to a list, which is returned
 * once enumeration ends. A monitor whose info call fails is left out.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

/// <summary>
/// Lists the display monitors with their areas in virtual-screen coordinates (user32).
/// </summary>
internal static class MonitorEnumerationHelper
{
    private const uint MONITORINFOF_PRIMARY = 1;

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;

        /// <summary>
        /// RECT holds edges and Rect wants an origin and a size, so edges 0, 0, 1920, 1080 become x
        /// 0, y 0, width 1920, height 1080.
        /// </summary>
        public Rect ToRect() => new(Left, Top, Right - Left, Bottom - Top);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// The fixed 32-character inline buffer gives the struct the size of the extended native
        /// structure, which cbSize reports.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

    public static IEnumerable<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, hdcMonitor, lprcMonitor, dwData) =>
        {
            // cbSize must be set before the call, because its value tells GetMonitorInfo to fill
            // in the extended form including szDevice.
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(hMonitor, ref info))
            {
                monitors.Add(new MonitorInfo
                {
                    IsPrimary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                    ScreenSize = new Vector2(info.rcMonitor.Right - info.rcMonitor.Left, info.rcMonitor.Bottom - info.rcMonitor.Top),
                    MonitorArea = info.rcMonitor.ToRect(),
                    WorkArea = info.rcWork.ToRect(),
                    DeviceName = info.szDevice,
                    Hmon = hMonitor,
                });
            }
            // Continues the enumeration.
            return true;
        }, IntPtr.Zero);
        return monitors;
    }
}
