using System;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;

namespace Velretra.GyStation.UI.App.Notification
{
    /// <summary>
    /// Decides whether the instant replay notices are shown: each has its display setting (shown
    /// while unset), and the one on a game's start is for the plan with long videos, known once
    /// PrefetchDeviceInfo has fetched the device's plan.
    /// </summary>
    public class NotificationDisplayDecider
    {
        private readonly ISettingStore _settingStore;
        private readonly IApiClient _apiClient;
        private DeviceResult _deviceInfo;

        public NotificationDisplayDecider(ISettingStore settingStore, IApiClient apiClient)
        {
            _settingStore = settingStore;
            _apiClient = apiClient;
        }

        public bool ShouldDisplayShortcutKeyPressedNotification()
        {
            return _settingStore.LoadDisplayReplayNotRunningNotification() ?? true;
        }

        public bool ShouldDisplayStartVelretraReplayNotification()
        {
            return (_settingStore.LoadDisplayGameStartNotification() ?? true) && _deviceInfo?.LongVideo == true;
        }

        /// <summary>
        /// A device without an id, or a failed lookup, leaves the plan unknown.
        /// </summary>
        public async Task PrefetchDeviceInfo()
        {
            var velretraId = _settingStore.LoadVelretraId("");
            if (string.IsNullOrWhiteSpace(velretraId))
            {
                return;
            }
            try
            {
                _deviceInfo = await new AutoProxyRetryer(_settingStore)
                    .InvokeAsync(useIeProxyConfig => _apiClient.FetchDeviceInfo(velretraId, useIeProxyConfig));
            }
            catch (Exception e)
            {
                Console.WriteLine("FetchDeviceInfo failed : " + e.Message);
            }
        }
    }
}
