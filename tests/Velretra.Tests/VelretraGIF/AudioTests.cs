/*
 * Checks three audio pieces. A mic recorder that was never started gives no sink when stopped. The
 * time-limited buffer stream drops buffers that fall outside its window. The MP3 sink pads silence
 * from the first frame's timestamp up to the first buffer it keeps. The MP3 result is decoded
 * again with the lame command-line tool, and its length and the peak levels of its silent and
 * tonal stretches are measured.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.Capture;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

public class AudioTests
{
    [Fact]
    public async Task AMicThatNeverStartedStopsWithNoSink() =>
        Assert.Null(await new MicRecorder<MP3BufferSink>((format, source) => null).StopRecording());

    [Fact]
    public void TheReplayBufferKeepsOnlyItsWindow()
    {
        var stream = new LimitedDurationBufferStream<TimeBuffer>(TimeSpan.FromSeconds(3));
        // Eleven one-byte buffers are stamped 0 to 10 seconds against a 3-second window. Only 7,
        // 8, 9 and 10 survive, which gives a count of 4 and an elapsed time of 10 − 7 = 3 seconds.
        for (var s = 0; s <= 10; s++) stream.AddBuffer(new TimeBuffer(TimeSpan.FromSeconds(s), new[] { (byte)s }));

        Assert.Equal((4, TimeSpan.FromSeconds(3)), (stream.BufferCount, stream.ElapsedTime));
        Assert.Equal(new byte[] { 7, 8, 9, 10 }, Enumerable.Range(0, 4).Select(_ => stream.GetNextBuffer().Data[0]));
    }

    [Fact]
    public async Task TheMp3SinkPadsSilenceUpToTheFirstFrameAndEncodesWithLame()
    {
        TempPaths.LinkLame();
        using var paths = new TempPaths();
        var mp3 = paths.GetTempFilePath("mp3");
        var format = new WaveFormat(44100, 16, 1);
        // The first frame sits 100 seconds in, so the sink's timestamps are measured from a
        // nonzero origin.
        var frame = TimeSpan.FromSeconds(100);
        // 22050 16-bit mono samples at 44100 Hz make 0.5 seconds of tone. Its amplitude of 8000
        // out of 32767 is about 0.24 full scale, which clears the 0.1 peak check below.
        var tone = Enumerable.Range(0, 22050).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(i / 10.0)))).ToArray();

        using (var sink = new MP3BufferSink(format, AudioSource.Mic, 128, mp3))
        {
            sink.SetInitialTimestamp(frame);
            sink.AddBuffer(new TimeBuffer(frame - TimeSpan.FromSeconds(0.1), tone)); // before the first frame: left out
            // This buffer starts 0.5 seconds after the first frame, so 0.5 seconds of silence and
            // then 0.5 seconds of tone give the roughly 1-second length asserted below.
            sink.AddBuffer(new TimeBuffer(frame + TimeSpan.FromSeconds(0.5), tone));
            await sink.Finalize();
            Assert.True(sink.IsAvailable);
        }

        var wav = paths.GetTempFilePath("wav");
        Process.Start(new ProcessStartInfo("lame", $"--quiet --decode \"{mp3}\" \"{wav}\"") { UseShellExecute = false }).WaitForExit();
        using var reader = new WaveFileReader(wav);
        Assert.Equal((44100, 2), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels));
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.95, 1.1);
        var samples = new float[reader.SampleCount * 2];
        reader.ToSampleProvider().Read(samples, 0, samples.Length);
        // Seconds become interleaved stereo sample indexes at 44100 × 2 = 88200 per second. For
        // example, 0.6 seconds maps to index 52920.
        float Peak(double from, double to) => samples.Skip((int)(from * 88200)).Take((int)((to - from) * 88200)).Max(Math.Abs);
        // The window 0–0.45 seconds lies inside the padded silence, with a margin before the tone
        // starts at 0.5. The window 0.6–0.9 seconds lies inside the tone.
        Assert.True(Peak(0, 0.45) < 0.01);
        Assert.True(Peak(0.6, 0.9) > 0.1);
    }
}
