// Stand-in for Windows.Media.Transcoding, the operating system's video encoder. That encoder is not
// here: a prepared transcode reports that it cannot run (no codec), so the video program records with
// its Motion-JPEG recorder instead.
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Media.Transcoding;

public enum TranscodeFailureReason
{
    CodecNotFound,
}

public sealed class MediaTranscoder
{
    public bool HardwareAccelerationEnabled { get; set; }

    public IAsyncOperation<PrepareTranscodeResult> PrepareMediaStreamSourceTranscodeAsync(IMediaSource source, IRandomAccessStream destination, MediaEncodingProfile profile) =>
        new TaskOperation<PrepareTranscodeResult, object>(Task.FromResult(new PrepareTranscodeResult()));
}

public sealed class PrepareTranscodeResult
{
    internal PrepareTranscodeResult() { }

    public bool CanTranscode => false;
    public TranscodeFailureReason FailureReason => TranscodeFailureReason.CodecNotFound;

    public IAsyncActionWithProgress<double> TranscodeAsync() =>
        new TaskAction<double>(Task.FromException(new InvalidOperationException("The transcode cannot run: " + FailureReason)));
}
