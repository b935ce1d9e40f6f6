// Stand-in for Windows.Graphics.DirectX.Direct3D11: the Windows Runtime's Direct3D device and surface.
// They wrap the operating system's Direct3D objects; the stand-in only names them.
using System;

namespace Windows.Graphics.DirectX.Direct3D11;

public interface IDirect3DDevice : IDisposable { }

public interface IDirect3DSurface : IDisposable
{
    Direct3DSurfaceDescription Description { get; }
}

public struct Direct3DSurfaceDescription
{
    public int Width;
    public int Height;
}
