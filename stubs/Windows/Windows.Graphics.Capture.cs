// Stand-in for Windows.Graphics.Capture, the operating system's screen capture. A capture item comes
// only from the operating system (the video program asks the Windows Runtime's activation factory,
// which knows no stand-in type), so asking for one fails and the video program records with its
// Motion-JPEG recorder instead. The frame pool and the session take their settings and deliver no
// frames.
using System;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Graphics.Capture;

public sealed class GraphicsCaptureItem
{
    private GraphicsCaptureItem() { }

    public SizeInt32 Size { get; }

    public event TypedEventHandler<GraphicsCaptureItem, object> Closed { add { } remove { } }
}

public sealed class Direct3D11CaptureFramePool : IDisposable
{
    private Direct3D11CaptureFramePool() { }

    public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => new();

    public event TypedEventHandler<Direct3D11CaptureFramePool, object> FrameArrived { add { } remove { } }

    public Direct3D11CaptureFrame TryGetNextFrame() => null;

    public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new();

    public void Dispose() { }
}

public sealed class GraphicsCaptureSession : IDisposable
{
    internal GraphicsCaptureSession() { }

    public bool IsCursorCaptureEnabled { get; set; }
    public bool IsBorderRequired { get; set; }

    public void StartCapture() { }

    public void Dispose() { }
}

public sealed class Direct3D11CaptureFrame : IDisposable
{
    private Direct3D11CaptureFrame() { }

    public IDirect3DSurface Surface { get; }
    public TimeSpan SystemRelativeTime { get; }

    public void Dispose() { }
}
