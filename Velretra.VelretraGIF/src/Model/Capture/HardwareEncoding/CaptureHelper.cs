/*
 * Turns a monitor handle into a GraphicsCaptureItem. The item class's activation factory is cast
 * to the COM interop interface, and its CreateForMonitor returns a raw pointer for the requested
 * interface id. That pointer is wrapped as a managed object before its own reference is released.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

/// <summary>
/// Makes capture items through the Windows Runtime's IGraphicsCaptureItemInterop.
/// </summary>
internal static class CaptureHelper
{
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        // Declared for its place in the vtable; only monitors are captured.
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);

        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }

    public static GraphicsCaptureItem CreateItemForMonitor(IntPtr hmon)
    {
        var interop = (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
        // The id is copied to a local because a static readonly field cannot be passed by ref
        // outside a static constructor.
        var iid = GraphicsCaptureItemIid;
        var itemPointer = interop.CreateForMonitor(hmon, ref iid);
        try
        {
            return (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(itemPointer);
        }
        finally
        {
            // GetObjectForIUnknown adds its own reference, so this release runs even when the cast
            // throws and leaves the wrapper as the pointer's owner.
            Marshal.Release(itemPointer);
        }
    }
}
