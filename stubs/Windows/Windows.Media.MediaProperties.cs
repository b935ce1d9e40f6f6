// Stand-in for Windows.Media.MediaProperties: the encoding properties and profiles that the video
// program hands to the operating system's encoder and camera.
namespace Windows.Media.MediaProperties;

public interface IMediaEncodingProperties
{
    /// <summary>
    /// The stub's interface carries only Subtype; the Windows interface also has Type and
    /// Properties.
    /// </summary>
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
    public uint Bitrate { get; set; }
    public MediaRatio FrameRate { get; } = new();
    public MediaRatio PixelAspectRatio { get; } = new();

    public static VideoEncodingProperties CreateUncompressed(string subtype, uint width, uint height) =>
        new() { Subtype = subtype, Width = width, Height = height };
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
    public AudioEncodingProperties Audio { get; set; } = new();
    public VideoEncodingProperties Video { get; set; } = new();
    public ContainerEncodingProperties Container { get; set; } = new();
}

public static class MediaEncodingSubtypes
{
    public static string Bgra8 => "BGRA8";
    public static string Iyuv => "IYUV";
    public static string Nv12 => "NV12";
    public static string Rgb24 => "RGB24";
    public static string Rgb32 => "RGB32";
    public static string Yuy2 => "YUY2";
    public static string Yv12 => "YV12";
}
