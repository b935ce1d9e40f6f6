using System;
using System.Threading.Tasks;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// Teams accounts have no plan to fetch: the limit is the Teams duration setting, else the long
/// video limit.
/// </summary>
public class TeamsAccountFeatureService(ISettingStore settingStore) : IAccountFeatureService
{
    public Task StartFetchingContractInfoIfNeeded() => Task.CompletedTask;

    public TimeSpan GetMaxRecordingTime()
    {
        var seconds = settingStore.LoadVideoRecordingDurationSecTeams();
        var limit = seconds > 0 ? TimeSpan.FromSeconds(seconds.Value) : DefaultSetting.LongVideoDuration;
        return limit + GifConstants.ExtraRecordingDuratoin;
    }

    public bool IsFileURLClipboardFormatAvailable() => true;
}
