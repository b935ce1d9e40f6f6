/*
 * Tests the shared model types. One test round-trips an AppendCaptureHistoryRequest through ToJSON
 * and ParseJSON; the other checks how ImageUrl forms clipboard, browser and file URLs for personal
 * and team uploads.
 */
using System;
using Velretra.Model;
using Xunit;

namespace Velretra.Tests.Shared;

public class ModelTests
{
    [Fact]
    public void HistoryRequestSentAsJsonIsParsedBackWhole()
    {
        // Every field is set to a non-default value, so a field lost in the round trip would fail
        // an assertion.
        var sent = new AppendCaptureHistoryRequest
        {
            AppVariant = HistoryAppVariant.InstantReplayTeams,
            TeamName = "team",
            CaptureType = HistoryCaptureType.ReplayRecording,
            VelretraURL = "https://v.example/abc",
            FilePath = @"C:\v\a.mp4",
            CaptureTime = new DateTimeOffset(2024, 3, 1, 10, 20, 30, TimeSpan.FromHours(9)),
            VideoDuration = TimeSpan.FromSeconds(42.5),
            Width = 1920,
            Height = 1080,
            Scale = 1.25,
            Metadata = new CaptureMetadata("chrome.exe", "Title \"q\"", null)
        };

        var read = AppendCaptureHistoryRequest.ParseJSON(sent.ToJSON());

        Assert.Equal(HistoryAppVariant.InstantReplayTeams, read.AppVariant);
        Assert.Equal("team", read.TeamName);
        Assert.Equal(HistoryCaptureType.ReplayRecording, read.CaptureType);
        Assert.Equal(sent.VelretraURL, read.VelretraURL);
        Assert.Equal(sent.FilePath, read.FilePath);
        Assert.Equal(sent.CaptureTime, read.CaptureTime);
        // DateTimeOffset equality compares only the instant, so the offset is checked separately.
        Assert.Equal(sent.CaptureTime.Offset, read.CaptureTime.Offset);
        Assert.Equal(sent.VideoDuration, read.VideoDuration);
        Assert.Equal((1920, 1080, 1.25), (read.Width, read.Height, read.Scale));
        Assert.Equal(("chrome.exe", "Title \"q\"", (string)null), (read.Metadata.App, read.Metadata.Title, read.Metadata.Url));
    }

    [Fact]
    public void UploadUrlsForPersonalAndTeams()
    {
        var personal = new ImageUrl("https://v.example/abc", "t/1", "mp4", false, null);
        Assert.Equal("https://v.example/abc", personal.UrlForClipboard);
        // The token "t/1" is escaped to "t%2F1" and added as the token query for the browser.
        Assert.Equal("https://v.example/abc?token=t%2F1", personal.UrlForBrowser);
        // FileUrl is the URL followed by "." and the extension.
        Assert.Equal("https://v.example/abc.mp4", personal.FileUrl);

        var teams = new ImageUrl("https://team.v.example/abc", "t", "mp4", true, "team");
        // The team browser URL carries no token.
        Assert.Equal("https://team.v.example/abc", teams.UrlForBrowser);
        Assert.Equal("https://team.v.example/abc.mp4", teams.FileUrl);
        Assert.Equal("team", teams.TeamName);
    }
}
