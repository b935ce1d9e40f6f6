// Stand-in for Windows.Media.Capture, the operating system's camera capture. No camera stands behind
// it: opening a camera, asking for the preview formats or starting a preview reports that no camera is
// available.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;

namespace Windows.Media.Capture;

public enum MediaStreamType
{
    VideoPreview = 1,
}

public enum StreamingCaptureMode
{
    Video = 2,
}

public class MediaCaptureInitializationSettings
{
    public string VideoDeviceId { get; set; }
    public StreamingCaptureMode StreamingCaptureMode { get; set; }
}

public class MediaCapture : IDisposable
{
    public VideoDeviceController VideoDeviceController { get; } = new VideoDeviceController();

    public Task InitializeAsync(MediaCaptureInitializationSettings mediaCaptureInitializationSettings) =>
        throw VideoDeviceController.NoCamera();

    public void Dispose()
    {
    }

    public Task StartPreviewToCustomSinkAsync(MediaEncodingProfile encodingProfile, IMediaExtension customMediaSink) =>
        throw VideoDeviceController.NoCamera();
}

public class VideoDeviceController
{
    public IMediaEncodingProperties GetMediaStreamProperties(MediaStreamType mediaStreamType) => throw NoCamera();

    public IReadOnlyList<IMediaEncodingProperties> GetAvailableMediaStreamProperties(MediaStreamType mediaStreamType) => throw NoCamera();

    public Task SetMediaStreamPropertiesAsync(MediaStreamType mediaStreamType, IMediaEncodingProperties mediaEncodingProperties) =>
        throw NoCamera();

    internal static Exception NoCamera() => new InvalidOperationException("No camera is available.");
}
