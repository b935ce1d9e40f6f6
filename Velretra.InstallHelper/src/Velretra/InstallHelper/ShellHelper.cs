/*
 * Wraps the shell32 SHChangeNotify call so callers can tell the Windows shell that file
 * associations changed.
 */
using System;
using System.Runtime.InteropServices;

namespace Velretra.InstallHelper;

internal static class ShellHelper
{
    private const int ShcneAssocchanged = 0x08000000; // SHCNE_ASSOCCHANGED
    private const int ShcnfIdlist = 0x0000; // SHCNF_IDLIST

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public static void NotifyAssociationChanged()
    {
        try
        {
            // Both item pointers are zero because this event names no item; interop failures are
            // rethrown wrapped in a plain Exception.
            SHChangeNotify(ShcneAssocchanged, ShcnfIdlist, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to notify shell about association changes", ex);
        }
    }
}
