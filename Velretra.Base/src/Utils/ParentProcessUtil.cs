/*
 * Finds the parent process ID of the current process through native Windows calls. The helper
 * opens a handle to the process, fills PROCESS_BASIC_INFORMATION through the native query and
 * reads its inherited-from process ID field. A failure to open or query throws
 * InvalidOperationException, and an opened handle is closed in finally.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Velretra.Base.Utils;

public static class ParentProcessUtil
{
    private const int PROCESS_QUERY_INFORMATION = 0x0400;
    private const int PROCESS_VM_READ = 0x0010;

    public static int GetParentProcessId()
    {
        return GetParentProcessIdByProcessId(Process.GetCurrentProcess().Id);
    }

    private static int GetParentProcessIdByProcessId(int processId)
    {
        // A zero handle means the open failed, so it throws before the try and there is nothing to
        // close.
        var processHandle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, processId);

        if (processHandle == IntPtr.Zero) throw new InvalidOperationException("Failed to open process.");

        try
        {
            var processInfo = new PROCESS_BASIC_INFORMATION();
            // Information class 0 requests the basic-information layout; a nonzero status means
            // failure.
            var status = NtQueryInformationProcess(processHandle, 0, ref processInfo,
                (uint)Marshal.SizeOf(processInfo), out _);

            if (status != 0) throw new InvalidOperationException($"NtQueryInformationProcess failed with status {status}");

            return processInfo.InheritedFromUniqueProcessId.ToInt32();
        }
        finally
        {
            CloseHandle(processHandle);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
        ref PROCESS_BASIC_INFORMATION processInformation, uint processInformationLength, out uint returnLength);

    /// <summary>
    /// All six fields are pointer-sized, so the size passed to the query is 24 bytes in a 32-bit
    /// process and 48 in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        // These members must match PROCESS_BASIC_INFORMATION
        public IntPtr Reserved1;
        public IntPtr PebBaseAddress;
        public IntPtr Reserved2_0;
        public IntPtr Reserved2_1;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }
}
