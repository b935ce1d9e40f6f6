/*
 * Tests HardwareEncodingScreenRecorder. With the new encoder setting on and the reported OS
 * version at Windows 10 build 19041 while NewSession runs, the session tries RealtimeH264 first.
 * That recorder cannot start here, so the session falls back to Motion-JPEG and records the reason
 * in its RecordingFinalizing state. The recorder's private monitor choice, output sizing and
 * frame-rate loading are called through delegates bound by reflection. BitrateCalculator is called
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Velretra.Base.Setting;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Capture.HardwareEncoding;
using Windows.Foundation;
using Windows.Graphics;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// The hardware-encoding recorder. Its screen capture and encoder are the operating system's, so
/// here it cannot start; the session's choice of it and the recorder's own rules are driven.
/// </summary>
public class HardwareRecorderTests : GifScope
{
    [Fact]
    public void WhereTheSystemSupportsItTheSessionTriesTheHardwareRecorderFirstAndFallsBackToMotionJpegKeepingTheReason() => AsyncContext.Run(async () =>
    {
        Store.StoreUseNewVideoEncoder(true);
        // Only the session's creation runs under the faked version, so whatever decides that the
        // hardware recorder is eligible happens inside NewSession.
        using var session = OnWindows10(() => NewSession());
        var selections = new List<RecorderSelection>();
        // Each move into RecordingFinalizing adds its recorder selection. Single then requires
        // that this happened exactly once.
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(session.CurrentState) && session.CurrentState is CaptureSessionState.RecordingFinalizing finalizing)
                selections.Add(finalizing.Recorder);
        };

        session.Prepare(AppLaunchOrigin.ShortcutKey, recordSystemAudioOverride: false, recordMicAudioOverride: false);
        await session.StartRecording(Area, waitForLatestContractInfo: true);
        await Waiting.Until(() => session.ElapsedTime >= TimeSpan.FromSeconds(0.3));
        var served = Server.Reply(200, "https://velretra.test/v/1");
        await session.FinishRecording(openBrowser: false, isCameraUsed: false);
        await served;

        Assert.Equal(new RecorderSelection.Fallback(ScreenRecorderKind.RealtimeH264, ScreenRecorderKind.MotionJpeg, RecorderFallbackReason.StartRecordingFailed),
            Assert.Single(selections));
        // The encoder received Motion-JPEG input, which shows that the fallback recorder's output
        // was the one used.
        Assert.Equal(VideoEncodingFormat.MotionJpeg, Encoder.Input.Format);
        Assert.IsType<CaptureSessionState.WatingForFinish>(session.CurrentState);
    });

    [Fact]
    public void TheRecorderTakesTheMonitorHoldingTheAreaAndFitsItsOutputToTheChosenResolution() => AsyncContext.Run(() =>
    {
        var recorder = new HardwareEncodingScreenRecorder(Store, Paths);
        var findMonitor = Private<Func<IEnumerable<MonitorInfo>, CaptureArea, MonitorInfo>>(recorder, "FindCapturedMonitor");
        var monitors = new[] { Monitor(0, 0, 1920, 1080), Monitor(-1280, 0, 1280, 1024) };
        // The area spans −1000 to −360, which lies wholly on the monitor at −1280..0, so that
        // monitor is returned.
        Assert.Same(monitors[1], findMonitor(monitors, new CaptureArea(-1000, 100, 640, 480, new Scale(1, 1))));
        // This area spans −100 to 540, across the edge at 0 shared by both monitors, and an
        // ArgumentException is thrown.
        Assert.Throws<ArgumentException>(() => findMonitor(monitors, new CaptureArea(-100, 100, 640, 480, new Scale(1, 1))));

        // A portrait area is fitted to the chosen resolution turned upright.
        Store.StoreGifMovieResolution(new MovieResolution(1280, 720));
        var outputSize = Private<Func<CaptureArea, SizeInt32>>(recorder, "CalcOutputSize");
        Assert.Equal((1280, 720), Size(outputSize(new CaptureArea(0, 0, 1920, 1080, new Scale(1, 1)))));
        // A 1080×1920 portrait area gets the chosen 1280×720 turned upright, giving 720×1280.
        Assert.Equal((720, 1280), Size(outputSize(new CaptureArea(0, 0, 1080, 1920, new Scale(1, 1)))));
    });

    [Fact]
    public void TheFrameRateComesFromTheSettingsWithinTheLimitAndTheBitrateGrowsWithPixelsAndFrames() => AsyncContext.Run(() =>
    {
        var frameRate = Private<Func<uint>>(new HardwareEncodingScreenRecorder(Store, Paths), "LoadRecordingFrameRate");
        // With nothing stored the rate is 30. 60 is kept, and 121 falls back to 30 instead of
        // being clamped.
        Assert.Equal(30u, frameRate());
        Store.StoreVideoFrameRate(60);
        Assert.Equal(60u, frameRate());
        Store.StoreVideoFrameRate(121);
        Assert.Equal(30u, frameRate());

        // The expected values equal 0.15 × width × height × frame rate. For example, 1920 × 1080 ×
        // 30 × 0.15 = 9,331,200, and doubling the rate doubles it. A 64×48 area would give 13,824,
        // but the expected value is 1,000,000, which acts as a minimum.
        Assert.Equal(9_331_200u, BitrateCalculator.CalculateBitrate(new SizeInt32 { Width = 1920, Height = 1080 }, 30));
        Assert.Equal(18_662_400u, BitrateCalculator.CalculateBitrate(new SizeInt32 { Width = 1920, Height = 1080 }, 60));
        Assert.Equal(1_000_000u, BitrateCalculator.CalculateBitrate(new SizeInt32 { Width = 64, Height = 48 }, 30));
    });

    /// <summary>
    /// Creates as on Windows 10 2004, which has the screen capture the recorder needs (Mono keeps the
    /// version it reports in a field).
    /// </summary>
    private static T OnWindows10<T>(Func<T> create)
    {
        var os = typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static);
        var real = Environment.OSVersion;
        // Only the version is replaced. The platform stays the one the real value reports.
        os.SetValue(null, new OperatingSystem(real.Platform, new Version(10, 0, 19041, 0)));
        try
        {
            return create();
        }
        finally
        {
            // The finally block restores the real value even when create throws, so later tests
            // see the true version.
            os.SetValue(null, real);
        }
    }

    private static T Private<T>(object target, string name) where T : Delegate =>
        (T)target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(T), target);

    /// <summary>
    /// Only MonitorArea is set, which is enough for the monitor choice under test.
    /// </summary>
    private static MonitorInfo Monitor(int x, int y, int width, int height) => new() { MonitorArea = new Rect(x, y, width, height) };

    /// <summary>
    /// Turns a SizeInt32 into a tuple so it can be compared with expected pairs in Assert.Equal.
    /// </summary>
    private static (int, int) Size(SizeInt32 size) => (size.Width, size.Height);
}
