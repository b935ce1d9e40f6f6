using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Velretra.Base;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.Tests.DataApi;
using Velretra.Tests.Error;
using Velretra.Model;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// Temp files in a folder of their own, each name new; the application folder is the real one.
/// </summary>
internal sealed class TempPaths : IPathProvider, IDisposable
{
    private int _count;
    public string Dir { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    public string[] Files => Directory.GetFiles(Dir);
    public string GetAssemblyContainingDirectory() => new PathProvider().GetAssemblyContainingDirectory();
    public string GetTempFilePath(string extension) => Path.Combine(Dir, $"{Interlocked.Increment(ref _count)}.{extension}");
    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>
    /// Debian's lame stands in the place of lame.exe beside the application.
    /// </summary>
    public static void LinkLame()
    {
        var lameExe = Path.Combine(new PathProvider().GetAssemblyContainingDirectory(), "lame.exe");
        if (!File.Exists(lameExe)) Process.Start("ln", $"-s /usr/bin/lame \"{lameExe}\"").WaitForExit();
    }
}

/// <summary>
/// The screen: paints each frame in the next shade of grey.
/// </summary>
internal sealed class PaintingCapturer : IScreenCapturer
{
    public int Frames;
    public bool Watermarked;

    public Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark)
    {
        Watermarked |= drawWatermark;
        var shade = Interlocked.Increment(ref Frames) % 256;
        using (var g = Graphics.FromImage(destBitmap)) g.Clear(Color.FromArgb(shade, shade, shade));
        return Task.CompletedTask;
    }
}

/// <summary>
/// The MP4 encoder: keeps what it was given and copies the file as the encoded video.
/// </summary>
internal sealed class CopyingEncoder : IVideoEncoder
{
    public RecordedVideo Input;
    public byte[] Avi;
    public TimeSpan SystemAudioLength;

    public void Initialize() { }

    public Task<RecordedVideo> EncodeToMp4Async(RecordedVideo video, string outputPath, int outputWidth, int outputHeight, IProgress<int> progress)
    {
        (Input, Avi) = (video, File.ReadAllBytes(video.FilePath));
        if (video.SystemAudioFilePath?.EndsWith(".wav") == true)
            using (var wav = new WaveFileReader(video.SystemAudioFilePath)) SystemAudioLength = wav.TotalTime;
        File.Copy(video.FilePath, outputPath);
        progress.Report(100);
        return Task.FromResult(new RecordedVideo(VideoEncodingFormat.Mp4, outputPath, outputWidth, outputHeight, video.Scale,
            video.Duration, video.Fps, video.SystemAudioFilePath, video.MicAudioFilePath));
    }
}

internal sealed class FixedMetadata : IMetadataService
{
    private static Dictionary<string, string> Metadata() => new() { ["app"] = "game.exe", ["title"] = "Game", ["url"] = "" };
    public Task<Dictionary<string, string>> GetMetadataAsync(CaptureArea area) => Task.FromResult(Metadata());
    public Task<Dictionary<string, string>> GetForegroundWindowMetadata() => Task.FromResult(Metadata());
}

/// <summary>
/// The hand-off to the tray program (user32 on Windows): keeps each record.
/// </summary>
internal sealed class HistoryRecorder : CaptureHistorySender
{
    public readonly List<(HistoryCaptureType Type, string Url, string File, int Width, CaptureMetadata Metadata)> Sent = new();

    public override Task Send(bool isTeams, string teamName, HistoryCaptureType captureType, string velretraUrl, string videoFilePath,
        DateTimeOffset captureTime, TimeSpan videoDuration, int width, int height, double scale, CaptureMetadata metadata)
    {
        Sent.Add((captureType, velretraUrl, videoFilePath, width, metadata));
        return Task.CompletedTask;
    }
}

/// <summary>
/// The system sound device: 20 ms chunks of a mono 440 Hz tone, as a loopback capture delivers them.
/// </summary>
internal sealed class ToneCapture : IWaveIn
{
    private CancellationTokenSource _stop;
    internal static int Running;
    public WaveFormat WaveFormat { get; set; } = new(44100, 16, 1);
    public event EventHandler<WaveInEventArgs> DataAvailable;
    public event EventHandler<StoppedEventArgs> RecordingStopped;

    /// <summary>
    /// Puts this stand-in in place of the loopback device for both recorder kinds.
    /// </summary>
    public static void Install()
    {
        AudioRecorder<MP3BufferSink>.CaptureFactory = () => new ToneCapture();
        AudioRecorder<IAudioBufferStream>.CaptureFactory = () => new ToneCapture();
    }

    public void StartRecording()
    {
        _stop = new CancellationTokenSource();
        Interlocked.Increment(ref Running);
        Task.Run(async () =>
        {
            var chunk = new byte[WaveFormat.AverageBytesPerSecond / 50];
            for (var n = 0; !_stop.IsCancellationRequested; n++)
            {
                for (var i = 0; i < chunk.Length / 2; i++)
                    BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * (n * chunk.Length / 2 + i) / 44100))).CopyTo(chunk, 2 * i);
                DataAvailable?.Invoke(this, new WaveInEventArgs(chunk, chunk.Length));
                await Task.Delay(20);
            }
            Interlocked.Decrement(ref Running);
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        });
    }

    public void StopRecording() => _stop.Cancel();
    public void Dispose() { }
}

/// <summary>
/// No stored settings or id, a server on 127.0.0.1 for the API and an own temp folder.
/// </summary>
public abstract class GifScope : RegistryScope, IDisposable
{
    internal readonly SettingStore Store = new();
    internal readonly Listener Server = new();
    internal readonly TempPaths Paths = new();
    internal readonly CopyingEncoder Encoder = new();
    internal readonly HistoryRecorder History = new();
    internal readonly ApiClient Api;
    internal static readonly CaptureArea Area = new(0, 0, 64, 48, new Scale(1, 1));

    protected GifScope()
    {
        Store.DeleteVelretraId();
        Api = new(new HttpMessageHandlerFactory(), Server.Url, Server.Url + "upload", Server.Url + "teams/upload", "VelretraTests/1.0");
        TempPaths.LinkLame();
        ToneCapture.Install();
    }

    internal ICaptureSession NewSession(bool isTeams = false) => new CaptureSessionFactory(Store, Paths, new PaintingCapturer(), () => Encoder,
        new Mp3Encoder(Paths), Api, new FixedMetadata(), new AccountFeatureServiceFactory(Api, Store, new TimeProvider()),
        new RecordingCollector(), History).Create(isTeams);

    internal async Task FailTwice()
    {
        // The proxy retryer tries once more with the other proxy choice.
        await Server.Reply(500, "busy");
        await Server.Reply(500, "busy");
    }

    public new void Dispose()
    {
        Store.DeleteVelretraId();
        Api.Dispose();
        Server.Dispose();
        Paths.Dispose();
        base.Dispose();
    }
}
