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
        /// timeout carries the balloon's option ("draw" or "trim" adds the edit button).
        /// </summary>
        void SendBalloonMessage(string title, string content, string url, string urlButtonLabel = null, bool? isTeams = null, string timeout = null, string inlineImagePath = null, PendingAnalyticsEvent clickAnalyticsEvent = null);

        void SendBalloonMessageWithThumbnail(string title, string content, string url, string urlButtonLabel = null, bool? isTeams = null, string timeout = null, string filePath = null, PendingAnalyticsEvent clickAnalyticsEvent = null);

        Task LaunchVelretra(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser = false, CaptureMode mode = CaptureMode.Region, CancellationToken token = default);

        Task LaunchVelretraGif(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser = false, bool captureFullscreen = false, CancellationToken token = default);

        void LaunchInstantReplay(LaunchOrigin launchOrigin, LaunchVariant variant, bool inAppMode = false);
    }
}
