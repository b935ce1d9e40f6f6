// Stand-in for Windows.Media.Core: the media stream source through which the video program hands its
// captured frames to the operating system's encoder. Only that encoder starts the source and asks it
// for samples; the stand-in encoder (Windows.Media.Transcoding) never runs, so the source keeps its
// settings and raises nothing.
using System;
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.MediaProperties;

namespace Windows.Media.Core;

public interface IMediaSource { }

public sealed class MediaStreamSource : IMediaSource
{
    public MediaStreamSource(VideoStreamDescriptor descriptor) { }

    public bool IsLive { get; set; }
    public TimeSpan BufferTime { get; set; }

    public event TypedEventHandler<MediaStreamSource, MediaStreamSourceStartingEventArgs> Starting { add { } remove { } }
    public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs> SampleRequested { add { } remove { } }
}

public sealed class VideoStreamDescriptor
{
    public VideoStreamDescriptor(VideoEncodingProperties encodingProperties) { }
}

public sealed class MediaStreamSample
{
    private MediaStreamSample() { }

    public static MediaStreamSample CreateFromDirect3D11Surface(IDirect3DSurface surface, TimeSpan timestamp) => new();
}

public sealed class MediaStreamSourceStartingEventArgs
{
    private MediaStreamSourceStartingEventArgs() { }

    public MediaStreamSourceStartingRequest Request { get; } = new();
}

public sealed class MediaStreamSourceStartingRequest
{
    internal MediaStreamSourceStartingRequest() { }

    public void SetActualStartPosition(TimeSpan position) { }
}

public sealed class MediaStreamSourceSampleRequestedEventArgs
{
    private MediaStreamSourceSampleRequestedEventArgs() { }

    public MediaStreamSourceSampleRequest Request { get; } = new();
}

public sealed class MediaStreamSourceSampleRequest
{
    internal MediaStreamSourceSampleRequest() { }

    public MediaStreamSample Sample { get; set; }

    public MediaStreamSourceSampleRequestDeferral GetDeferral() => new();
}

public sealed class MediaStreamSourceSampleRequestDeferral
{
    internal MediaStreamSourceSampleRequestDeferral() { }

    public void Complete() { }
}
