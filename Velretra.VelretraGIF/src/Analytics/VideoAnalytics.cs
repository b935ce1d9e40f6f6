using System;
using Velretra.Base.Analytics;
using Velretra.VelretraGIF.Model;

namespace Velretra.VelretraGIF.Analytics;

/// <summary>
/// Usage events of the video programs, sent through AnalyticsMeasurement (the start sets its client).
/// </summary>
public static class VideoAnalytics
{
    private const string Category = "video";

    public static void SendAppLaunchEvent(AppLaunchOrigin launchOrigin)
    {
        AnalyticsMeasurement.SendEvent(Category, "launch", launchOrigin.ToApiValue());
    }

    /// <summary>
    /// The label lists what the video holds; the value is its length in whole seconds.
    /// </summary>
    public static void SendUploadVideoEvent(TimeSpan duration, bool hasSystemAudio, bool hasMicAudio, bool isCameraUsed)
    {
        var label = $"system_audio={(hasSystemAudio ? "on" : "off")},mic_audio={(hasMicAudio ? "on" : "off")},camera={(isCameraUsed ? "on" : "off")}";
        AnalyticsMeasurement.SendEvent(Category, "upload", label, (int)duration.TotalSeconds);
    }
}
