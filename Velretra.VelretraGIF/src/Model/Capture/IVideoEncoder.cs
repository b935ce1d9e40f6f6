using System;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

public interface IVideoEncoder
{
    /// <summary>
    /// Throws when the encoder cannot be loaded on this system.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Encodes a Motion-JPEG recording to MP4 at the output size; progress is in percent.
    /// </summary>
    Task<RecordedVideo> EncodeToMp4Async(RecordedVideo motionJpeg, string outputPath, int outputWidth, int outputHeight, IProgress<int> progress);
}
