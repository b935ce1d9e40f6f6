/*
 * Tests ApiClient against a local Listener. Video uploads send multipart form parts and progress;
 * the device lookup reads the plan JSON and throws on a failing status; file uploads go to the
 * dev-mode address. Each test arms one reply with Reply before calling the client, then awaits it,
 * and afterwards checks the request the listener recorded. xUnit builds a new instance per test,
 * so every test has its own listener and temporary folder, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.Data;
using Velretra.Data.Api;
using Velretra.Tests.VelretraGIF;
using Xunit;
using Sending = Velretra.Data.Api.VideoUploadProgress.Sending;
using WaitingForResponse = Velretra.Data.Api.VideoUploadProgress.WaitingForResponse;

namespace Velretra.Tests.DataApi;

public class ApiClientTests : RegistryScope, IDisposable
{
    private readonly Listener _server = new();
    private readonly TempPaths _temp = new();

    /// <summary>
    /// The video upload addresses are full URLs on the listener, so video uploads reach it whatever
    /// base URL is passed.
    /// </summary>
    private ApiClient Client(string baseUrl) => new(new HttpMessageHandlerFactory(), baseUrl,
        _server.Url + "gif/upload", _server.Url + "teams/upload", "VelretraTests/1.0");

    private string WriteFile(string name, string content)
    {
        var path = Path.Combine(_temp.Dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The class names IDisposable again, so this method, not RegistryScope's, is what xUnit calls.
    /// It therefore calls base.Dispose itself, last.
    /// </summary>
    public new void Dispose()
    {
        _server.Dispose();
        _temp.Dispose();
        base.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UploadsAVideoWithItsAudioAndReadsTheShareUrl(bool isTeams)
    {
        var video = new Video
        {
            FilePath = WriteFile("v.mp4", "VIDEO"), SystemAudioFilePath = WriteFile("sys.wav", "SYSTEM"),
            MicAudioFilePath = WriteFile("mic.wav", "MIC"), Width = 1280, Height = 720, Scale = 1.5
        };
        var progress = new Recorder<VideoUploadProgress>();
        // The reply body is the share URL, and the headers carry the new id, the session token and
        // the team name read into the result.
        var served = _server.Reply(200, "https://velretra.test/v/1", "X-Velretra-Id", "id2",
            "X-Velretra-Session-Token", "token", "X-Velretra-Team-Name", "team");
        using var client = Client(_server.Url);
        // The cast gives the conditional a common delegate type. The two method groups have the
        // same signature, and neither has a type on its own.
        var upload = isTeams ? (Func<Video, bool, bool, bool, string, Dictionary<string, string>, string, bool, IProgress<VideoUploadProgress>, CancellationToken, Task<FileUploadResult>>)client.UploadMp4AsyncForTeams : client.UploadMp4AsyncForStandard;

        // true, false, true arrive as the has_webcam, reduce_mic_noise and normalize_volume parts.
        // The dictionary arrives as JSON metadata, and shortcut arrives as the launch origin
        // header.
        var result = await upload(video, true, false, true, "id1", new() { ["app"] = "game" }, "shortcut", false, progress, CancellationToken.None);
        await served;

        Assert.Equal(("https://velretra.test/v/1", "id2", "token", "team"), (result.VelretraUrl, result.VelretraId, result.Token, result.TeamName));
        Assert.Equal(isTeams ? "/teams/upload" : "/gif/upload", _server.Path);
        // Only the standard upload asks for a token; the teams upload sends no such header.
        Assert.Equal(isTeams ? null : "required", _server.Headers["X-Velretra-Accept-Token"]);
        Assert.Equal("shortcut", _server.Headers["X-Velretra-Launch-Origin"]);
        var parts = _server.Parts();
        Assert.Equal(new[] { "id1", "1280", "720", "1.5", "true", "false", "true", "{\"app\":\"game\"}" },
            new[] { "id", "width", "height", "scale", "has_webcam", "reduce_mic_noise", "normalize_volume", "metadata" }.Select(n => parts[n].Value));
        // The video part is always named filename.mp4, while each audio part keeps its file's
        // name.
        Assert.Equal(("filename.mp4", "VIDEO"), parts["data"]);
        Assert.Equal(("sys.wav", "SYSTEM"), parts["audio"]);
        Assert.Equal(("mic.wav", "MIC"), parts["mic_audio"]);

        var reports = progress.Items;
        // 14 is the sum of the three files: VIDEO has 5 bytes, SYSTEM 6 and MIC 3. The first
        // report has sent nothing and has no rate, and the last one says all 14 bytes wait for the
        // response.
        Assert.Equal(new Sending(0, 14, new UploadTransferRate.Unavailable()), reports[0]);
        Assert.Equal(14, Assert.IsType<WaitingForResponse>(reports.Last()).TotalBytes);
        Assert.All(reports.Take(reports.Count - 1), r => Assert.IsType<Sending>(r));
    }

    [Fact]
    public async Task ProgressIsThrottledAndTheRateComesOnlyAfterThreeSeconds()
    {
        var progress = new Recorder<VideoUploadProgress>();
        using var tracker = new VideoUploadProgressTracker(progress, 10000);
        tracker.Report("data", 3000);
        tracker.Report("data", 2000);
        tracker.Report("audio", 1000);
        // Only 0 and 3000 come out at once. The 2000 for data is below its earlier 3000, and the
        // audio report is held back by the throttle.
        Assert.Equal(new long[] { 0, 3000 }, progress.Items.Cast<Sending>().Select(s => s.TransferredBytes));

        // The sampler reports every second; a part never goes back, so 4000 bytes are sent.
        await Waiting.Until(() => progress.Items.OfType<Sending>().Any(s => s.Rate is UploadTransferRate.Measured));
        var sampled = progress.Items.Skip(2).Cast<Sending>().ToList();
        Assert.All(sampled, s => Assert.Equal(4000, s.TransferredBytes));
        Assert.All(sampled.Take(sampled.Count - 1), s => Assert.IsType<UploadTransferRate.Unavailable>(s.Rate));
        // A rate is measured only after three seconds. By then 4000 bytes give at most 4000/3,
        // about 1333 bytes a second, and the lower bound of 400 allows a sampler up to ten seconds
        // late.
        Assert.InRange(Assert.IsType<UploadTransferRate.Measured>(sampled.Last().Rate).BytesPerSecond, 400, 4000 / 3.0);

        tracker.Report("data", 9500);
        tracker.Report("data", 9600);
        tracker.ReportWaitingForResponse();
        Assert.Equal(10000, Assert.IsType<WaitingForResponse>(progress.Items.Last()).TotalBytes);
        // That is the two first reports, the samples and one WaitingForResponse. The 9500 and 9600
        // reports therefore add nothing before the wait is reported.
        Assert.Equal(sampled.Count + 3, progress.Items.Count);
    }

    [Fact]
    public async Task FetchesTheDevicePlanAndThrowsOnAFailingStatus()
    {
        // The base URL loses its slash, yet the path is still /devices/id1, so the client puts in
        // the separator.
        using var client = Client(_server.Url.TrimEnd('/'));
        // is_staff is null here, and it is read as not staff.
        var served = _server.Reply(200, "{\"long_video\":true,\"enabled_ocr\":true,\"pro_expiry\":\"2030-01-02T03:04:05Z\",\"signed_up\":true,\"is_staff\":null}");
        var device = await client.FetchDeviceInfo("id1", false);
        await served;

        Assert.Equal(("GET", "/devices/id1"), (_server.Method, _server.Path));
        Assert.True(device.LongVideo && device.IsOcrEnabled && device.IsSignedUp && !device.IsStaff);
        // The expiry is compared in UTC, since the parsed time may come back in local time.
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), device.ProExpiresAt?.ToUniversalTime());

        served = _server.Reply(403, "denied");
        var error = await Assert.ThrowsAsync<FailHttpStatusException>(() => client.FetchDeviceInfo("id1", false));
        await served;
        // A failing status becomes a FailHttpStatusException holding the status and the response
        // body.
        Assert.Equal((HttpStatusCode.Forbidden, "denied"), (error.StatusCode, error.Content));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UploadsAnImageToTheDevModeAddress(bool isTeams)
    {
        var store = new SettingStore();
        store.StoreDevModeEnabled(true);
        // Dev mode routes the upload to this address even though the client is built with the
        // production ApiBaseUrl below.
        store.StoreDevModeApiBaseUrl(_server.Url);
        // 200000 bytes are enough for progress to report more than once.
        var file = WriteFile("shot.png", new string('x', 200000));
        var progress = new Recorder<long>();
        var served = _server.Reply(200, "{\"image_uri\":\"https://velretra.test/i/1\"}", "X-Velretra-Id", "id2", "X-Velretra-Session-Token", "token");
        using var client = Client(ApiConstants.ApiBaseUrl);

        var result = await (isTeams ? client.UploadFileForTeams(file, "id1", progress, false, CancellationToken.None)
            : client.UploadFileForStandard(file, "id1", progress, false, CancellationToken.None));
        await served;

        Assert.Equal(("https://velretra.test/i/1", "id2", "token"), (result.VelretraUrl, result.VelretraId, result.Token));
        // Files go to /files, or /teams/files for teams, instead of the video upload addresses.
        Assert.Equal(isTeams ? "/teams/files" : "/files", _server.Path);
        Assert.Equal(isTeams ? null : "required", _server.Headers["X-Velretra-Accept-Token"]);
        Assert.Equal("id1", _server.Parts()["id"].Value);
        Assert.Equal(("shot.png", 200000), (_server.Parts()["data"].File, _server.Parts()["data"].Value.Length));
        // The last progress value is the whole file size.
        Assert.Equal(200000, progress.Items.Last());
        Assert.True(progress.Items.Count > 1);
    }
}
