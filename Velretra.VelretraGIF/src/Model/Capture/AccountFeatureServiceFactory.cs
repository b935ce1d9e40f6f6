/*
 * Picks the feature service for the account type: Teams accounts get one built from settings
 * alone, while personal accounts also get the API client and time provider.
 */
using Velretra.Base;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;

namespace Velretra.VelretraGIF.Model.Capture;

public class AccountFeatureServiceFactory(IApiClient apiClient, ISettingStore settingStore, ITimeProvider timeProvider)
{
    public IAccountFeatureService Create(bool isTeams)
    {
        if (isTeams)
        {
            return new TeamsAccountFeatureService(settingStore);
        }

        return new PersonalAccountFeatureService(apiClient, settingStore, timeProvider);
    }
}
