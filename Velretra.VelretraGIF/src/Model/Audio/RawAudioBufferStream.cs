/*
 * Timestamped audio buffer stream that also carries the wave format and capture source, read
 * through IAudioBufferStream.
 */
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio;

public class RawAudioBufferStream : SimpleBufferStream<TimeBuffer>, IAudioBufferStream
{
    public WaveFormat  WaveFormat  { get; private set; }
    public AudioSource AudioSource { get; private set; }

    public RawAudioBufferStream(WaveFormat waveFormat, AudioSource audioSource)
    {
        WaveFormat  = waveFormat;
        AudioSource = audioSource;
    }
}
