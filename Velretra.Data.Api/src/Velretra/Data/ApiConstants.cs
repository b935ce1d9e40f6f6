/*
 * Builds the main API base URL and the video-upload URLs, letting dev-mode settings override the
 * built-in hosts. Settings are read again on every property access, so changes take effect without
 * restarting.
 */
using Velretra.Base.Setting.Store;

namespace Velretra.Data;

public static class ApiConstants
{
    private const string DefaultApiBaseUrl = "https://velretra.com";
    private const string DefaultVideoUploadApiBaseUrl = "https://gif.velretra.com";
    private static readonly ISettingStore _settingStore = new SettingStore();
    public static string ApiBaseUrl
    {
        get
        {
            var baseUrl = DefaultApiBaseUrl;
            // The override applies only when dev mode reads back as exactly true, and only when
            // the stored URL is non-blank; a null or false flag keeps the default.
            if (_settingStore.LoadDevModeEnabled() == true)
            {
                var devModeApiBaseUrl = _settingStore.LoadDevModeApiBaseUrl();
                if (!string.IsNullOrWhiteSpace(devModeApiBaseUrl))
                {
                    baseUrl = devModeApiBaseUrl;
                }
            }

            return baseUrl.TrimEnd('/');
        }
    }

    public static string VideoUploadApiBaseUrl
    {
        get
        {
            var baseUrl = DefaultVideoUploadApiBaseUrl;
            if (_settingStore.LoadDevModeEnabled() == true)
            {
                var devModeApiBaseUrl = _settingStore.LoadDevModeVideoUploadApiBaseUrl();
                if (!string.IsNullOrWhiteSpace(devModeApiBaseUrl))
                {
                    baseUrl = devModeApiBaseUrl;
                }
            }

            return baseUrl.TrimEnd('/');
        }
    }

    public static string VideoUploadApiUrlForStandard => VideoUploadApiBaseUrl + "/gif/upload";

    public static string VideoUploadApiUrlForTeams => VideoUploadApiBaseUrl + "/teams/upload";
}
