/*
 * Runs CaptureSession as NewSession builds it: it prepares, records the shared Area, finishes, and
 * uploads to Server. The tests check the upload's headers and multipart fields, the Motion-JPEG
 * AVI handed to Encoder, the entry sent to History, and which files remain under Paths. Other
 * tests cover a failed upload followed by a retry, a restart followed by a cancel, and how a
 * failed start and failed frames leave the MotionJpegWriter. Store, Server, Encoder, History and
 * Paths come from GifScope, and the assertions read them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Velretra.Base;
using Velretra.Base.Setting;
using Velretra.Model;
using Velretra.Tests.Error;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

/// <summary>
/// The video program's session, as the start wires it, with the screen, the MP4 encoder and the
/// system sound device through stand-ins.
/// </summary>
public class CaptureSessionTests : GifScope
{
    /// <summary>
    /// Calls Prepare before StartRecording, as every session test here does. It then waits until
    /// 0.4 seconds have elapsed so the recorder has written frames before the caller finishes.
    /// </summary>
    private static async Task Record(ICaptureSession session, Task served = null, bool systemAudio = true)
    {
        session.Prepare(AppLaunchOrigin.ShortcutKey, recordSystemAudioOverride: systemAudio, recordMicAudioOverride: null);
        await session.StartRecording(Area, waitForLatestContractInfo: true);
        // The reply passed in is awaited here so that the server's answer has been consumed before
        // the caller checks what the session took from it.
        if (served != null) await served;
        // The recorder posts its time to this context frame by frame.
        await Waiting.Until(() => session.ElapsedTime >= TimeSpan.FromSeconds(0.4));
    }

    [Fact]
    public void ARecordingBecomesARealAviAndIsUploadedWithItsSoundAndHandedToTheHistory() => AsyncContext.Run(async () =>
    {
        Store.StoreVelretraId("dev1");
        using var session = NewSession();
        // The reply grants long_video, so the maximum recording time becomes the long duration
        // plus the extra recording time, as asserted two lines down.
        await Record(session, Server.Reply(200, "{\"long_video\":true,\"pro_expiry\":\"2099-01-01T00:00:00\"}"));
        Assert.Equal("/devices/dev1", Server.Path);
        Assert.Equal(DefaultSetting.LongVideoDuration + GifConstants.ExtraRecordingDuratoin, session.MaxRecordingTime);

        // The body is the video URL and the header carries a session token. Only the browser URL
        // gets the token appended as ?token=tok.
        var served = Server.Reply(200, "https://velretra.test/v/1", "X-Velretra-Session-Token", "tok");
        await session.FinishRecording(openBrowser: false, isCameraUsed: false);
        await served;

        var done = Assert.IsType<CaptureSessionState.WatingForFinish>(session.CurrentState);
        Assert.Equal(("https://velretra.test/v/1", "https://velretra.test/v/1?token=tok", false), (done.ImageUrl.UrlForClipboard, done.ImageUrl.UrlForBrowser, done.OpenBrowser));
        Assert.Equal("shortcut_key", Server.Headers["X-Velretra-Launch-Origin"]);
        var parts = Server.Parts();
        // The width field, 64, matches the 64×48 frame read back from the AVI below.
        Assert.Equal(("dev1", "64", "filename.mp4"), (parts["id"].Value, parts["width"].Value, parts["data"].File));
        // System audio was recorded, so an MP3 goes up as audio. The mic override is null here,
        // and no mic_audio part is sent.
        Assert.EndsWith(".mp3", parts["audio"].File);
        Assert.False(parts.ContainsKey("mic_audio"));

        // The encoder got a Motion-JPEG AVI of the recorded frames, indexed in idx1.
        var avi = Encoder.Avi;
        Assert.Equal(VideoEncodingFormat.MotionJpeg, Encoder.Input.Format);
        // The offsets are those of the standard AVI layout: RIFF at 0, the AVI form type at 8, and
        // the video stream header's handler code at 112.
        Assert.Equal(("RIFF", "AVI ", "MJPG"), (Ascii(avi, 0), Ascii(avi, 8), Ascii(avi, 112)));
        // Offset 48 is the total frame count in the main AVI header.
        var frames = BitConverter.ToInt32(avi, 48);
        Assert.InRange(frames, 1, 30);
        var index = Encoding.ASCII.GetString(avi).LastIndexOf("idx1", StringComparison.Ordinal);
        // Each idx1 entry is 16 bytes (id, flags, offset, size), so the chunk size is 16 × frames.
        // For example, 10 frames give 160.
        Assert.Equal(16 * frames, BitConverter.ToInt32(avi, index + 4));
        // The first entry starts 8 bytes past idx1, so its offset field sits at +16 and its size
        // at +20.
        var (offset, size) = (BitConverter.ToInt32(avi, index + 16), BitConverter.ToInt32(avi, index + 20));
        // The index offset is added to this writer's fixed base of 220, and 8 more bytes skip the
        // frame chunk's id and size to reach the JPEG data.
        using (var frame = Image.FromStream(new MemoryStream(avi, 220 + offset + 8, size)))
            Assert.Equal(new Size(64, 48), frame.Size);

        // Exactly one history entry is sent. It carries the upload URL without the token and the
        // application name reported by FixedMetadata.
        var (type, url, file, width, metadata) = Assert.Single(History.Sent);
        Assert.Equal((HistoryCaptureType.Video, "https://velretra.test/v/1", 64, "game.exe"), (type, url, width, metadata.App));
        // The encoded video stays for the history; the raw AVI and the sound are gone.
        Assert.Equal(new[] { file }, Paths.Files);
    });

    [Fact]
    public void AFailedUploadKeepsItsFilesForARetryAndLeavingTheSessionDeletesThem() => AsyncContext.Run(async () =>
    {
        using (var session = NewSession())
        {
            await Record(session);
            var failed = FailTwice();
            await session.FinishRecording(openBrowser: false, isCameraUsed: false);
            await failed;
            var failure = Assert.IsType<CaptureSessionState.UploadFailed>(session.CurrentState);
            Assert.Equal(new UploadFailure.HttpStatus(HttpStatusCode.InternalServerError), failure.Failure);
            Assert.Equal(2, failure.Attempts.Count);
            // After the two failed attempts, the files are still on disk so that RetryUpload can
            // send them again.
            Assert.Equal(2, Paths.Files.Length);

            var served = Server.Reply(200, "https://velretra.test/v/2");
            await session.RetryUpload();
            await served;
            Assert.IsType<CaptureSessionState.WatingForFinish>(session.CurrentState);
            session.FinishSession();
        }
        var kept = Assert.Single(History.Sent).File;

        using (var session = NewSession())
        {
            await Record(session, systemAudio: false);
            var failed = FailTwice();
            await session.FinishRecording(openBrowser: false, isCameraUsed: false);
            await failed;
            Assert.IsType<CaptureSessionState.UploadFailed>(session.CurrentState);
            // With system audio off for the whole recording, no audio part is sent.
            Assert.False(Server.Parts().ContainsKey("audio")); // a source muted throughout has no file
            session.FinishSession();
            Assert.IsType<CaptureSessionState.Exit>(session.CurrentState);
        }
        // Only the file kept for the first session's history remains. Everything the second
        // session wrote is gone.
        Assert.Equal(new[] { kept }, Paths.Files);
    });

    [Fact]
    public void CancellingAfterARestartLeavesNoFilesAndExits() => AsyncContext.Run(async () =>
    {
        using var session = NewSession();
        await Record(session);
        await session.RestartRecording();
        Assert.IsType<CaptureSessionState.Recording>(session.CurrentState);
        // The delay lets the restarted recording run, so the cancel discards a live recording and
        // not one that has only just started.
        await Task.Delay(300);

        await session.Cancel();

        Assert.IsType<CaptureSessionState.Exit>(session.CurrentState);
        Assert.Empty(Paths.Files);
        Assert.Empty(History.Sent);
    });

    /// <summary>
    /// Builds the session directly around a writer that has already been started, and
    /// StartRecording then throws. The Running value is compared before and after, so any sound
    /// capture the failed start began has been stopped again. The second half drives
    /// MotionJpegWriter on its own.
    /// </summary>
    [Fact]
    public void WhenNoRecorderStartsTheSoundStopsAndAFailedFrameLeavesTheWriterReady() => AsyncContext.Run(async () =>
    {
        var writer = new MotionJpegWriter(Paths);
        writer.StartWriting(new SimpleBufferStream<TimeBuffer>());
        using var session = new CaptureSession(Store, Paths, () => new ScreenRecorder(new PaintingCapturer(), writer), null, Encoder, new Mp3Encoder(Paths),
            Api, new FixedMetadata(), new AccountFeatureServiceFactory(Api, Store, new TimeProvider()).Create(false), new RecordingCollector(), History, false);
        var running = ToneCapture.Running;
        session.Prepare(AppLaunchOrigin.ShortcutKey, recordSystemAudioOverride: true, recordMicAudioOverride: false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartRecording(Area, waitForLatestContractInfo: false));
        Assert.Equal(running, ToneCapture.Running);

        // A frame of another size fails, and so does the writing that holds it, which then ends.
        using (var frame = new Bitmap(64, 48)) await writer.AddFrameAsync(frame);
        using (var frame = new Bitmap(32, 32)) await Assert.ThrowsAsync<ArgumentException>(() => writer.AddFrameAsync(frame));
        // FinishWriting rethrows the frame's error. The writing still ends, because StartWriting
        // succeeds right after.
        await Assert.ThrowsAsync<ArgumentException>(() => writer.FinishWriting(TimeSpan.FromSeconds(1)));
        writer.StartWriting(new SimpleBufferStream<TimeBuffer>());
        using (var frame = new Bitmap(32, 32)) await Assert.ThrowsAsync<ArgumentException>(() => writer.AddFrameAsync(frame));
        // After another failed frame, CancelWriting also returns the writer to a state where
        // StartWriting works.
        await writer.CancelWriting();
        writer.StartWriting(new SimpleBufferStream<TimeBuffer>());
    });

    /// <summary>
    /// Reads the four ASCII bytes of a RIFF chunk or form code at the given offset.
    /// </summary>
    private static string Ascii(byte[] bytes, int index) => Encoding.ASCII.GetString(bytes, index, 4);
}
