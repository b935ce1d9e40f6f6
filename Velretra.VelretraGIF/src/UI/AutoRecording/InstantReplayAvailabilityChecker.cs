using System.Threading.Tasks;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.AutoRecording;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    /// <summary>
    /// Reads from the account's plan how much instant replay it allows: a plan with long video and
    /// every Teams account get the full feature; other plans, and a device not yet registered, get
    /// the free one.
    /// </summary>
    public class InstantReplayAvailabilityChecker
    {
        private readonly IApiClient _apiClient;
        private readonly ISettingStore _settingStore;
        private readonly bool _isTeams;

        public InstantReplayAvailabilityChecker(IApiClient apiClient, ISettingStore settingStore, bool isTeams)
        {
            _apiClient = apiClient;
            _settingStore = settingStore;
            _isTeams = isTeams;
        }

        /// <summary>
        /// Throws when the plan cannot be fetched, for example behind a proxy that fails.
        /// </summary>
        public async Task<InstantReplayAvailability> CheckAvailability()
        {
            if (_isTeams)
            {
                return InstantReplayAvailability.ProFeature;
            }
            var device = await new AnalyticsDeviceInfoSource(_apiClient, _settingStore).FetchDeviceInfo();
            return device == DeviceInfo.ProUser ? InstantReplayAvailability.ProFeature : InstantReplayAvailability.FreeFeature;
        }
    }
}
