/*
 * Bridges the Windows Runtime's IDirect3DDevice and IDirect3DSurface with SharpDX's Device and
 * Texture2D. Going to the Windows Runtime, a SharpDX object is queried for its DXGI interface, a
 * d3d11.dll export wraps that pointer, and FromPointer turns the result into a managed object.
 * Going to SharpDX, the Windows Runtime object is cast to IDirect3DDxgiInterfaceAccess and asked
 * for the native interface by id.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Windows.Graphics.DirectX.Direct3D11;
using Device = SharpDX.Direct3D11.Device;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

/// <summary>
/// Converts between the Windows Runtime's Direct3D device and surface and SharpDX's (d3d11.dll).
/// </summary>
internal static class Direct3D11Helpers
{
    private static readonly Guid ID3D11Device = new("DB6F6DDB-AC77-4E88-8253-819DF9BBF140");
    private static readonly Guid ID3D11Texture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    /// <summary>
    /// Both exports return an HRESULT and hand back, through the out parameter, a pointer that
    /// FromPointer checks and then releases.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(IntPtr dxgiSurface, out IntPtr graphicsSurface);

    /// <summary>
    /// A hardware device with BGRA support, which Direct2D needs to draw on its textures.
    /// </summary>
    public static IDirect3DDevice CreateDevice()
    {
        // The using declarations dispose only these SharpDX wrappers when the method returns,
        // while the returned Windows Runtime device is built from the DXGI pointer before that
        // happens.
        using var d3dDevice = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
        using var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device3>();
        var hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var devicePointer);
        return FromPointer<IDirect3DDevice>(hr, devicePointer);
    }

    public static Device CreateSharpDXDevice(IDirect3DDevice device) =>
        new(GetInterface(device, ID3D11Device));

    public static Texture2D CreateSharpDXTexture2D(IDirect3DSurface surface) =>
        new(GetInterface(surface, ID3D11Texture2D));

    public static IDirect3DSurface CreateDirect3DSurfaceFromSharpDXTexture(Texture2D texture)
    {
        using var dxgiSurface = texture.QueryInterface<SharpDX.DXGI.Surface>();
        var hr = CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out var surfacePointer);
        return FromPointer<IDirect3DSurface>(hr, surfacePointer);
    }

    /// <summary>
    /// The returned pointer holds a reference, which the SharpDX object takes over.
    /// </summary>
    private static IntPtr GetInterface(object winrtObject, Guid iid) =>
        ((IDirect3DDxgiInterfaceAccess)winrtObject).GetInterface(ref iid);

    private static T FromPointer<T>(int hr, IntPtr pointer)
    {
        // A failing HRESULT throws here, so the cast below only runs on a pointer the export
        // actually returned.
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            return (T)Marshal.GetObjectForIUnknown(pointer);
        }
        finally
        {
            // The managed wrapper holds its own reference, so the one handed back by the export is
            // released here, even when the cast to T throws.
            Marshal.Release(pointer);
        }
    }
}
