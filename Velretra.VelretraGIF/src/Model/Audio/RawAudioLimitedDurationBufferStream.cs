/*
 * Audio buffer stream whose duration limit is passed to LimitedDurationBufferStream, adding the
 * wave format and capture source read through IAudioBufferStream.
 */
using System;
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio;

public class RawAudioLimitedDurationBufferStream : LimitedDurationBufferStream<TimeBuffer>, IAudioBufferStream
{
    public WaveFormat  WaveFormat  { get; private set; }

    public AudioSource AudioSource { get; private set; }

    public RawAudioLimitedDurationBufferStream(TimeSpan limitDuration, WaveFormat waveFormat, AudioSource audioSource)
        : base(limitDuration)
    {
        WaveFormat  = waveFormat;
        AudioSource = audioSource;
    }
}
