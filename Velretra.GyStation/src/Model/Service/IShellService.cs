using System;
using System.Threading;
using System.Threading.Tasks;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Model.App;

namespace Velretra.GyStation.Model.Service
{
    /// <summary>
    /// Launches the capture programs and opens URLs and notifications for the user.
    /// </summary>
    public interface IShellService
    {
        void OpenUrlInBrowser(string url);

        /// <summary>
        /// option: "draw" or "trim" adds the edit button.
        /// </summary>
        void SendBalloonMessage(string title, string content, string url, string urlButtonLabel = null, bool? isTeams = null, string option = null, string inlineImagePath = null, PendingAnalyticsEvent clickAnalyticsEvent = null);

        void SendBalloonMessageWithThumbnail(string title, string content, string url, string urlButtonLabel = null, bool? isTeams = null, string option = null, string filePath = null, PendingAnalyticsEvent clickAnalyticsEvent = null);

        Task LaunchVelretra(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser = false, CaptureMode mode = CaptureMode.Region, CancellationToken token = default);

        Task LaunchVelretraGif(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser = false, bool captureFullscreen = false, CancellationToken token = default);

        void LaunchInstantReplay(LaunchOrigin launchOrigin, LaunchVariant variant, bool isBackground = false);

        /// <summary>
        /// Raised by LaunchVelretraGif before it starts the video program; a handler that hands the
        /// launch to a warmed-up program sets Handled, and no other program is started.
        /// </summary>
        event EventHandler<VelretraGifLaunchingEventArgs> VelretraGifLaunching;

        /// <summary>
        /// Starts the variant's video program in warm-up mode (/warmup): it gets ready, hidden, and
        /// waits for a WarmupResume or WarmupAbort message, or for this program's exit.
        /// </summary>
        void LaunchVelretraGifWarmup(LaunchVariant variant);

        Task SetClipboardText(string text);
    }

    public class VelretraGifLaunchingEventArgs : EventArgs
    {
        /// <summary>
        /// Personal or Teams: the program the launch resolved to.
        /// </summary>
        public LaunchVariant Variant { get; set; }

        /// <summary>
        /// The launch switches, space-separated, as the program's command line carries them.
        /// </summary>
        public string Arguments { get; set; }

        public bool Handled { get; set; }
    }
}
