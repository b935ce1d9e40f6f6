// Stand-in for Windows.Media.MediaProperties: the descriptions of media formats that the capture and
// encoding APIs take and return (plain values).
namespace Windows.Media.MediaProperties;

public interface IMediaEncodingProperties
{
    string Subtype { get; set; }
}

public sealed class MediaRatio
{
    public uint Numerator { get; set; }
    public uint Denominator { get; set; }
}

public sealed class VideoEncodingProperties : IMediaEncodingProperties
{
    public string Subtype { get; set; }
    public uint Width { get; set; }
    public uint Height { get; set; }
    public MediaRatio FrameRate { get; } = new MediaRatio();

    public static VideoEncodingProperties CreateUncompressed(string subtype, uint width, uint height) =>
        new VideoEncodingProperties { Subtype = subtype, Width = width, Height = height };
}

public sealed class AudioEncodingProperties : IMediaEncodingProperties
{
    public string Subtype { get; set; }
}

public sealed class ContainerEncodingProperties : IMediaEncodingProperties
{
    public string Subtype { get; set; }
}

public sealed class MediaEncodingProfile
{
    public AudioEncodingProperties Audio { get; set; }
    public VideoEncodingProperties Video { get; set; }
    public ContainerEncodingProperties Container { get; set; }
}

public static class MediaEncodingSubtypes
{
    public static string Rgb32 => "RGB32";
    public static string Rgb24 => "RGB24";
    public static string Yuy2 => "YUY2";
    public static string Nv12 => "NV12";
    public static string Iyuv => "IYUV";
    public static string Yv12 => "YV12";
}
