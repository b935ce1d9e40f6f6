/*
 * Decides how long a recording may last and whether the file URL clipboard format is offered,
 * using one long-recording flag for both. The flag starts false. It is set from a locally stored
 * pro expiry date, then replaced by the server's device info answer when
 * StartFetchingContractInfoIfNeeded succeeds. The server's expiry is stored back for the next run.
 * Until that method runs, callers get the short limit.
 */
using System;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;

namespace Velretra.VelretraGIF.Model.Capture;

public class PersonalAccountFeatureService : IAccountFeatureService
{
    private readonly IApiClient _apiClient;
    private readonly ISettingStore _settingStore;
    private readonly ITimeProvider _timeProvder;

    private static readonly TimeSpan MaxRecordingTimeForLongRecording = DefaultSetting.LongVideoDuration;
    private static readonly TimeSpan MaxRecordingTimeForShortRecording = DefaultSetting.ShortVideoDuration;

    private bool _isLongRecordingEnabledOnServer;

    public PersonalAccountFeatureService(IApiClient apiClient, ISettingStore settingStore, ITimeProvider timeProvider)
    {
        _apiClient = apiClient;
        _settingStore = settingStore;
        _timeProvder = timeProvider;
        _isLongRecordingEnabledOnServer = false;
    }

    public async Task StartFetchingContractInfoIfNeeded()
    {
        // Without an id there is nothing to ask the server, so the flag stays false and the short
        // limit applies.
        string velretraId = _settingStore.LoadVelretraId("");
        if (string.IsNullOrWhiteSpace(velretraId))
        {
            return;
        }

        var proExpiresAt = _settingStore.LoadProExpiresAt(null);

        // The stored expiry makes long recording available even when the fetch below fails.
        if (proExpiresAt != null && _timeProvder.Now() <= proExpiresAt)
        {
            _isLongRecordingEnabledOnServer = true;
        }

        try
        {
            var retryer = new AutoProxyRetryer(_settingStore);
            // The lambda receives a flag from AutoProxyRetryer that chooses whether the IE proxy
            // is used for this attempt.
            var result = await retryer.InvokeAsync(useIeProxy => _apiClient.FetchDeviceInfo(velretraId, useIeProxy));

            _isLongRecordingEnabledOnServer = result.LongVideo;
            if (_isLongRecordingEnabledOnServer)
            {
                _settingStore.StoreProExpiresAt(result.ProExpiresAt);
            }
            else
            {
                _settingStore.StoreProExpiresAt(null);
            }
        }
        catch (Exception ex)
        {
            // A failed fetch is only logged, and the flag keeps the value taken from the stored
            // expiry.
            Console.WriteLine("FetchDeviceInfo failed : " + ex.Message);
        }
    }

    public TimeSpan GetMaxRecordingTime()
    {
        var maxRecordingTimeWithoutExtraDuration = GetMaxRecordingTimeWithoutExtraDuration();
        var extraDuration = GifConstants.ExtraRecordingDuratoin;

        return maxRecordingTimeWithoutExtraDuration + extraDuration;
    }

    public bool IsFileURLClipboardFormatAvailable()
    {
        return _isLongRecordingEnabledOnServer;
    }

    /// <summary>
    /// Example: if the long default were 300 s, a setting of 450 s returns 300 s, a setting of 120
    /// s returns 120 s, and a setting of 0 or null returns 300 s. Without long recording, the short
    /// limit is returned whatever the setting.
    /// </summary>
    private TimeSpan GetMaxRecordingTimeWithoutExtraDuration()
    {
        if (!_isLongRecordingEnabledOnServer)
        {
            return MaxRecordingTimeForShortRecording;
        }

        var defaultDuration = MaxRecordingTimeForLongRecording;

        var videoRecordingDurationSec = _settingStore.LoadVideoRecordingDurationSec();
        if (videoRecordingDurationSec == null || videoRecordingDurationSec <= 0)
        {
            return defaultDuration;
        }

        var duration = TimeSpan.FromSeconds((double)videoRecordingDurationSec);

        var isDevMode = _settingStore.LoadDevModeEnabled() ?? false;
        var skip = _settingStore.LoadDevModeSkipVideoRecordingDurationValidation() ?? false;

        // && binds tighter than ||, so this reads as (dev mode and skip) or a duration within the
        // default.
        if (isDevMode && skip || duration <= defaultDuration)
        {
            return duration;
        }

        return defaultDuration;
    }
}
