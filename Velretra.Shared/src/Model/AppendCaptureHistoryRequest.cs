using System;
using Newtonsoft.Json;

namespace Velretra.Model
{
    public enum HistoryAppVariant
    {
        InstantReplay,
        InstantReplayTeams,
    }

    public enum HistoryCaptureType
    {
        Video,
        ReplayRecording,
    }

    /// <summary>
    /// Where a capture was taken: the foreground application, its window title and, for a
    /// browser, the page's URL. Each may be null.
    /// </summary>
    public class CaptureMetadata
    {
        public CaptureMetadata(string app, string title, string url)
        {
            App = app;
            Title = title;
            Url = url;
        }

        public string App { get; }
        public string Title { get; }
        public string Url { get; }
    }

    /// <summary>
    /// One uploaded capture for the tray program's capture history. The video programs send it as
    /// JSON (by window message or as GyStation.exe's argument) and the tray program parses it back.
    /// </summary>
    public class AppendCaptureHistoryRequest
    {
        public HistoryAppVariant AppVariant { get; set; }
        public string TeamName { get; set; }
        public HistoryCaptureType CaptureType { get; set; }
        public string VelretraURL { get; set; }
        public string FilePath { get; set; }
        public DateTimeOffset CaptureTime { get; set; }
        public TimeSpan VideoDuration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Scale { get; set; }
        public CaptureMetadata Metadata { get; set; }

        public string ToJSON() => JsonConvert.SerializeObject(this);

        public static AppendCaptureHistoryRequest ParseJSON(string json) =>
            JsonConvert.DeserializeObject<AppendCaptureHistoryRequest>(json);
    }
}
