// Stand-in for MediaCaptureWPF.Native.CapturePreviewNative, the native sink that draws a camera's
// preview frames into a D3DImage. The camera is the operating system's; the stand-in's sink receives
// no frames, so the image stays as it is.
using System;
using System.Windows.Interop;
using Windows.Media;

namespace MediaCaptureWPF.Native;

public sealed class CapturePreviewNative : IDisposable
{
    public CapturePreviewNative(D3DImage image, uint width, uint height)
    {
    }

    public IMediaExtension MediaSink { get; } = new PreviewSink();

    public void Dispose()
    {
    }

    private sealed class PreviewSink : IMediaExtension
    {
    }
}
