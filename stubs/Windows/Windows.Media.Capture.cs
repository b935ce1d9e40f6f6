// Stand-in for Windows.Media.Capture, the operating system's camera capture. No camera stands behind
// it: asking for the preview format or starting a preview reports that no camera is available.
using System;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;

namespace Windows.Media.Capture;

public enum MediaStreamType
{
    VideoPreview = 1,
}

public class MediaCapture
{
    public VideoDeviceController VideoDeviceController { get; } = new VideoDeviceController();

    public Task StartPreviewToCustomSinkAsync(MediaEncodingProfile encodingProfile, IMediaExtension customMediaSink) =>
        throw VideoDeviceController.NoCamera();
}

public class VideoDeviceController
{
    public IMediaEncodingProperties GetMediaStreamProperties(MediaStreamType mediaStreamType) => throw NoCamera();

    internal static Exception NoCamera() => new InvalidOperationException("No camera is available.");
}
