using System;
using System.Linq;
using System.Threading.Tasks;
using Velretra.Model;
using Velretra.Tests.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;
using Velretra.VelretraGIF.Model.Capture;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

public class InstantReplayTests : GifScope
{
    [Fact]
    public async Task ARecordingKeepsOnlyItsLastWindowOfVideoAndSoundAndUploadsIt()
    {
        Store.StoreInstantReplayRecordingDuration(1);
        var capturer = new PaintingCapturer();
        using var session = new AutoRecordingSession(new AutoRecorderFactory(capturer, Paths), Store, Encoder, new Mp3Encoder(Paths), Api,
            new FixedMetadata(), new RecordingCollector(), History, false, AppLaunchOrigin.ReplayNotification, true, false);

        var served = Server.Reply(200, "https://velretra.test/v/3");
        // The server reply is queued before recording starts and is awaited only after the
        // recording task completes.
        var recording = session.RecordOnce(Area, InstantReplayAvailability.ProFeature);
        // Recording runs well past the one-second window.
        await Task.Delay(2000);
        // A second recording is refused and leaves this one running.
        await Assert.ThrowsAsync<Exception>(() => session.RecordOnce(Area, InstantReplayAvailability.ProFeature));
        Assert.Equal(AutoRecordingSession.RecordingStatus.Recording, session.Status.Value);
        // More than 35 painted frames means capture ran well past what the window keeps.
        await Waiting.Until(() => capturer.Frames > 35);
        session.FinishRecording();
        var (url, _) = await recording;
        await served;

        // The video and its sound hold only the last second of what was captured.
        Assert.InRange(Encoder.Input.Duration.TotalSeconds, 0.5, 1.0);
        // In the standard AVI layout, offset 48 holds the main header's total frame count, so the
        // window kept between 1 and 27 frames.
        Assert.InRange(BitConverter.ToInt32(Encoder.Avi, 48), 1, 27);
        Assert.InRange(Encoder.SystemAudioLength.TotalSeconds, 0.5, 1.3);

        Assert.Equal("replay_notification", Server.Headers["X-Velretra-Launch-Origin"]);
        var parts = Server.Parts();
        Assert.EndsWith(".mp3", parts["audio"].File);
        Assert.False(parts.ContainsKey("mic_audio"));
        Assert.Equal("https://velretra.test/v/3", url.UrlForClipboard);
        var sent = Assert.Single(History.Sent);
        Assert.Equal((HistoryCaptureType.ReplayRecording, "https://velretra.test/v/3"), (sent.Type, sent.Url));
        // The clip handed to the history is the only file left in the temp folder.
        Assert.Equal(new[] { sent.File }, Paths.Files);
        Assert.Equal(AutoRecordingSession.RecordingStatus.Init, session.Status.Value);
    }
}
