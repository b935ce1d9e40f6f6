using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio;

/// <summary>
/// A buffer stream of raw audio that knows its format and source.
/// </summary>
public interface IAudioBufferStream : IBufferStream<TimeBuffer>
{
    WaveFormat WaveFormat { get; }
    AudioSource AudioSource { get; }
}
