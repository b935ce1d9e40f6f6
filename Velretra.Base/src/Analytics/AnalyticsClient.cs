/*
 * Builds Google Analytics Measurement Protocol hits and posts them in the background. The
 * constructor loads a persisted client id from the setting store, or creates and stores one. Each
 * SendBackground call shares a cached device-info fetch task that is replaced every ten sends. It
 * then combines app, system and setting values with any caller parameters into one request. A
 * failed device lookup falls back to Unknown, and a failed post is only written to the console.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using GoogleMeasurementProtocol;
using GoogleMeasurementProtocol.Parameters;
using GoogleMeasurementProtocol.Parameters.AppTracking;
using GoogleMeasurementProtocol.Parameters.CustomDimensions;
using GoogleMeasurementProtocol.Parameters.General;
using GoogleMeasurementProtocol.Parameters.Session;
using GoogleMeasurementProtocol.Parameters.SystemInfo;
using GoogleMeasurementProtocol.Requests;
using GoogleMeasurementProtocol.Parameters.User;

namespace Velretra.Base.Analytics
{
    public enum DeviceInfo
    {
        NormalUser,
        ProUser,
        Unknown
    }

    public interface IDeviceInfoSource
    {
        Task<DeviceInfo> FetchDeviceInfo();
    }

    internal static class DeviceInfoExtend
    {
        /// <summary>
        /// Gives the value for custom dimension 5; Unknown and any undefined enum value map to
        /// "unknown".
        /// </summary>
        internal static string ToCustomDimensionValue(this DeviceInfo deviceInfo)
        {
            switch (deviceInfo)
            {
            case DeviceInfo.NormalUser:
                return "normal";
            case DeviceInfo.ProUser:
                return "pro";
            default:
                return "unknown";
            }
        }
    }

    public class AnalyticsClient : IAnalyticsClient {
        /// <summary>
        /// Number of sends that share one device-info fetch before the next send starts a fresh
        /// one.
        /// </summary>
        private const int ClearDeviceInfoCount = 10;
        private const string TrackingId = "UA-XXXXXXX-X";
        private readonly ISettingStore _settingStore;
        private readonly AnalyticsAppInfo _appInfo;
        private readonly AnalyticsSystemInfo _systemInfo;
        private readonly IDeviceInfoSource _deviceInfoSource;
        private readonly GoogleAnalyticsRequestFactory _requestFactory;
        private readonly ClientId _clientId;
        /// <summary>
        /// Shared by concurrent sends and read or replaced only under _taskLock, together with
        /// _sendCount.
        /// </summary>
        private Task<DeviceInfo> _fetchDeviceInfoTask;
        private int _sendCount;

        private object _taskLock = new object();

        public AnalyticsClient(ISettingStore settingStore, IDeviceInfoSource deviceInfoSource, AnalyticsAppInfo appInfo, AnalyticsSystemInfo systemInfo) {
            _settingStore = settingStore;
            _appInfo = appInfo;
            _systemInfo = systemInfo;
            _deviceInfoSource = deviceInfoSource;
            _requestFactory = new GoogleAnalyticsRequestFactory(TrackingId);
            string clientId =  settingStore.LoadGoogleAnalyticsClientId(null);
            // A null, empty or whitespace id is replaced by a new GUID and stored, so later runs
            // report as the same client.
            if (String.IsNullOrWhiteSpace(clientId)) {
                clientId = Guid.NewGuid().ToString();
                settingStore.StoreGoogleAnalyticsClientId(clientId);
            }
            _clientId = new ClientId(clientId);
        }

        /// <summary>
        /// As async void it returns to the caller at the first await, and the caller can neither
        /// await it nor see its exceptions.
        /// </summary>
        public async void SendBackground(string hitType, IEnumerable<Parameter> parameters = null, AnalyticsAppInfo appInfoOverride = null) {
            lock (_taskLock) {
                // Example: calls 1 to 10 share the first fetch; call 11 sees a count of 10, drops
                // the task and resets the count, then starts a new fetch and sets the count to 1.
                if (_sendCount >= ClearDeviceInfoCount) {
                    _fetchDeviceInfoTask = null;
                    _sendCount = 0;
                }
                if (_fetchDeviceInfoTask == null) {
                    _fetchDeviceInfoTask = _deviceInfoSource.FetchDeviceInfo();
                }
                _sendCount += 1;
            }

            DeviceInfo deviceInfo = DeviceInfo.Unknown;
            try {
                // This await happens outside the lock. A faulted task stays cached until the count
                // resets, so each send in that window reports Unknown.
                deviceInfo = await _fetchDeviceInfoTask;
            } catch (Exception) {
                // ignored
            }
            // An override replaces the whole app info, not single fields.
            AnalyticsAppInfo appInfo = appInfoOverride ?? _appInfo;
            // The second argument of each CustomDimension is its index, 1 to 5. A missing
            // open-browser setting counts as "open".
            List<Parameter> items = new List<Parameter>() {
                new DataSource("app"),
                new UserAgentOverride(appInfo.UserAgent),
                new ApplicationName(appInfo.Name),
                new GoogleMeasurementProtocol.Parameters.AppTracking.ApplicationId(appInfo.ApplicationId),
                new ApplicationVersion(appInfo.Version),
                new UserLanguage(_systemInfo.UserLanguage),
                new ScreenResolution(_systemInfo.PrimaryScreenResolution),
                new CustomDimension(appInfo.Name, 1), // app
                new CustomDimension(appInfo.IsTeams ? "teams" : "standard", 2), // is teams
                new CustomDimension(appInfo.Version, 3), // app version
                new CustomDimension((_settingStore.LoadOpenBrowser() ?? true) ? "open" : "not open", 4), // open browser
                new CustomDimension(deviceInfo.ToCustomDimensionValue(), 5), // device info
            };
            // Caller parameters are appended after the defaults.
            if (parameters != null) {
                items.AddRange(parameters);
            }
            IGoogleAnalyticsRequest request = _requestFactory.CreateRequest(hitType, items);
            // The send is not awaited here, so the post finishes after this method returns.
            SendRequestIgnoringError(request);
        }

        private async void SendRequestIgnoringError(IGoogleAnalyticsRequest request) {
            try {
                // Exceptions are caught here because this async void method has no caller that
                // could observe them.
                await request.PostAsync(_clientId);
            } catch (Exception e) {
                System.Console.WriteLine(e);
            }
        }
    }
}
