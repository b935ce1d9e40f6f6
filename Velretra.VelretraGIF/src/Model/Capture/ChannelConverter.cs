/*
 * Wraps raw audio bytes in a stereo wave provider whose sample rate is at most 48000 Hz. Stereo
 * input within the limit passes through untouched, and mono input within the limit is copied to
 * both channels. Anything else is resampled by Media Foundation.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Velretra.VelretraGIF.Model.Capture;

public class ChannelConverter
{
    internal const int MaxSupportedSampleRate = 48000;

    public IWaveProvider CreateStereoWaveProvider(MemoryStream sourceStream, WaveFormat sourceFormat)
    {
        var hasExceededSampleRate = sourceFormat.SampleRate > MaxSupportedSampleRate;

        if (sourceFormat.Channels == 2 && !hasExceededSampleRate)
        {
            return new RawSourceWaveStream(sourceStream, sourceFormat);
        }

        if (sourceFormat.Channels == 1 && !hasExceededSampleRate)
        {
            var waveStream = new RawSourceWaveStream(sourceStream, sourceFormat);
            // Each channel gets the mono signal at volume 2, so the output has twice the input's
            // amplitude.
            var stereoSampleProvider = new MonoToStereoSampleProvider(waveStream.ToSampleProvider())
                { LeftVolume = 2, RightVolume = 2 };
            return stereoSampleProvider.ToWaveProvider();
        }

        var sampleRate = hasExceededSampleRate
            ? MaxSupportedSampleRate
            : sourceFormat.SampleRate;

        // Float input stays float and other encodings become 16-bit PCM. For example, 96000 Hz
        // stereo becomes 48000 Hz, while 44100 Hz six-channel input stays at 44100 Hz but is
        // converted to two channels.
        var outputFormat = sourceFormat.Encoding == WaveFormatEncoding.IeeeFloat
            ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels: 2)
            : new WaveFormat(sampleRate, channels: 2);

        var source = new RawSourceWaveStream(sourceStream, sourceFormat);
        return new MediaFoundationResampler(source, outputFormat);
    }
}
