using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Velretra.VelretraGIF.Model.Audio;

/// <summary>
/// Encodes audio to MP3 as it is written: each chunk is made stereo 16-bit PCM and fed to the LAME
/// encoder, the lame.exe beside the application as for Mp3Encoder. Dispose completes the file.
/// </summary>
public sealed class StereoConvertingMP3Writer : IDisposable
{
    private readonly WaveFormat _inputFormat;
    private readonly ChannelConverter _channelConverter = new();
    private readonly byte[] _pcmBuffer = new byte[16384];
    private readonly Process _lame = new();
    private bool _disposed;

    public StereoConvertingMP3Writer(string outputPath, WaveFormat inputFormat, int bitRateKbps)
    {
        _inputFormat = inputFormat;

        var lameExePath = Path.Combine(new PathProvider().GetAssemblyContainingDirectory(), "lame.exe");
        if (!File.Exists(lameExePath))
        {
            throw new RequiredFileNotFoundException(lameExePath);
        }

        // Raw little-endian 16-bit stereo from standard input, at the rate ChannelConverter gives;
        // the rate is given in kHz.
        var sampleRateKhz = Math.Min(inputFormat.SampleRate, ChannelConverter.MaxSupportedSampleRate) / 1000.0;
        _lame.StartInfo.FileName = lameExePath;
        _lame.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture,
            "--quiet -r -s {0} --bitwidth 16 --signed --little-endian -b {1} - \"{2}\"", sampleRateKhz, bitRateKbps, outputPath);
        _lame.StartInfo.CreateNoWindow = true;
        _lame.StartInfo.UseShellExecute = false;
        _lame.StartInfo.RedirectStandardInput = true;
        _lame.Start();
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        var converted = _channelConverter.CreateStereoWaveProvider(new MemoryStream(buffer, offset, count, false), _inputFormat);
        // A resampler holds a native transform: released with each chunk.
        using var release = converted as IDisposable;
        var stereo = converted.WaveFormat.Encoding != WaveFormatEncoding.Pcm || converted.WaveFormat.BitsPerSample != 16
            ? new SampleToWaveProvider16(converted.ToSampleProvider())
            : converted;

        int read;
        while ((read = stereo.Read(_pcmBuffer, 0, _pcmBuffer.Length)) > 0)
        {
            _lame.StandardInput.BaseStream.Write(_pcmBuffer, 0, read);
        }
    }

    /// <summary>
    /// Closing the input lets LAME write the rest of the file and exit.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _lame.StandardInput.Close();
        _lame.WaitForExit();
        _lame.Dispose();
    }
}
