/*
 * Records a file size per upload stream (video, system audio, microphone audio) as not attached,
 * unavailable with a reason, or measured bytes.
 */
namespace Velretra.VelretraGIF.Model;

public abstract record UploadFileSize
{
    /// <summary>
    /// A private constructor lets only the nested records derive, so these three cases are the only
    /// possible values.
    /// </summary>
    private UploadFileSize()
    {
    }

    public sealed record NotAttached : UploadFileSize;
    public sealed record Unavailable(string Reason) : UploadFileSize;
    public sealed record Measured(long Bytes) : UploadFileSize;
}

public sealed record UploadFileSizes(
    UploadFileSize Video,
    UploadFileSize SystemAudio,
    UploadFileSize MicrophoneAudio);
