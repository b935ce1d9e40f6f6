using System;
using System.Threading.Tasks;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;

namespace Velretra.VelretraGIF.Model
{
	internal class AnalyticsDeviceInfoSource : IDeviceInfoSource
	{
		private readonly IApiClient _apiClient;
		private readonly ISettingStore _settingStore;

		internal AnalyticsDeviceInfoSource(IApiClient apiClient, ISettingStore settingStore)
		{
			_apiClient = apiClient;
			_settingStore = settingStore;
		}

		public async Task<DeviceInfo> FetchDeviceInfo()
		{
			var deviceId = _settingStore.LoadVelretraId("");
			// A blank or whitespace-only stored ID is treated like a missing one and reported as
			// unknown without calling the service.
			if (string.IsNullOrWhiteSpace(deviceId))
			{
				return DeviceInfo.Unknown;
			}

			// The retryer passes useIeConfig so the request can be repeated with the system proxy
			// settings.
			var deviceInfo = await new AutoProxyRetryer(_settingStore)
				.InvokeAsync<DeviceResult>(useIeConfig => _apiClient.FetchDeviceInfo(deviceId, useIeConfig));

			// Only the LongVideo flag of the device details decides between a pro and a normal user.
			return deviceInfo.LongVideo ? DeviceInfo.ProUser : DeviceInfo.NormalUser;
		}
	}
}
