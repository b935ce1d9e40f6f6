/*
 * Covers two account-dependent behaviours against the local server. The first shows how the
 * maximum recording time comes from the stored duration setting, the fetched plan, the stored pro
 * expiry and the teams variant. The second shows video analytics events going out as Measurement
 * Protocol hits to a redirected collect endpoint, after a device lookup that supplies the plan
 * dimension.
 */
using System;
using System.Threading.Tasks;
using GoogleMeasurementProtocol;
using Velretra.Base;
using Velretra.Base.Analytics;
using Velretra.Base.Setting;
using Velretra.VelretraGIF.Analytics;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

public class PlanAndAnalyticsTests : GifScope
{
    /// <summary>
    /// Every expected limit below is the chosen duration plus this margin.
    /// </summary>
    private static readonly TimeSpan Extra = GifConstants.ExtraRecordingDuratoin;

    [Fact]
    public async Task TheRecordingLimitFollowsThePlanTheSettingsAndTheTeamsLimit()
    {
        var factory = new AccountFeatureServiceFactory(Api, Store, new TimeProvider());
        var personal = factory.Create(false);
        await personal.StartFetchingContractInfoIfNeeded(); // no id yet: nothing to ask
        // With no id, the short default applies and the file URL clipboard format is off.
        Assert.Equal(DefaultSetting.ShortVideoDuration + Extra, personal.GetMaxRecordingTime());
        Assert.False(personal.IsFileURLClipboardFormatAvailable());

        Store.StoreVelretraId("dev1");
        Store.StoreVideoRecordingDurationSec(900);
        var served = Server.Reply(200, "{\"long_video\":true,\"pro_expiry\":\"2099-01-01T00:00:00\"}");
        await personal.StartFetchingContractInfoIfNeeded();
        await served;
        Assert.Equal(DefaultSetting.LongVideoDuration + Extra, personal.GetMaxRecordingTime()); // capped to the plan
        Assert.True(personal.IsFileURLClipboardFormatAvailable());
        // The fetched expiry is stored, so later services can use it without the server.
        Assert.Equal(new DateTime(2099, 1, 1), Store.LoadProExpiresAt(null));

        // Offline, the stored expiry still gives the long limit; a shorter setting is used as is.
        Store.StoreVideoRecordingDurationSec(120);
        var offline = factory.Create(false);
        var fetch = offline.StartFetchingContractInfoIfNeeded();
        // Both attempts fail, one for each proxy choice as in FailTwice, so only stored values
        // remain.
        await Server.Reply(500, "");
        await Server.Reply(500, "");
        await fetch;
        // 120 s is under the long limit, so the limit is 120 s plus the margin.
        Assert.Equal(TimeSpan.FromSeconds(120) + Extra, offline.GetMaxRecordingTime());

        // The teams variant gets the long limit without any fetch and uses its own duration
        // setting, here 45 s.
        var teams = factory.Create(true);
        Assert.Equal(DefaultSetting.LongVideoDuration + Extra, teams.GetMaxRecordingTime());
        Store.StoreVideoRecordingDurationSecTeams(45);
        Assert.Equal(TimeSpan.FromSeconds(45) + Extra, teams.GetMaxRecordingTime());
        Assert.True(teams.IsFileURLClipboardFormatAvailable());
    }

    [Fact]
    public async Task TheVideoEventsReachTheAnalyticsEndpointWithThePlan()
    {
        Store.StoreVelretraId("dev1");
        // Hits go to the local server instead of the public collect endpoint.
        GoogleAnalyticsRequestFactory.CollectEndpoint = new Uri(Server.Url + "collect");
        AnalyticsMeasurement.SetClient(new AnalyticsClient(Store, new AnalyticsDeviceInfoSource(Api, Store),
            new AnalyticsAppInfo { Name = "VelretraVideo", Version = "1.0", UserAgent = "VelretraTests/1.0" },
            new AnalyticsSystemInfo { PrimaryScreenResolutionWidth = 1920, PrimaryScreenResolutionHeight = 1080, UserLanguage = "en" }));
        try
        {
            // 12.6 s is sent as ev=12, so the value is truncated. The three flags map to
            // system_audio on, mic_audio off and camera on.
            VideoAnalytics.SendUploadVideoEvent(TimeSpan.FromSeconds(12.6), true, false, true);
            // The client first fetches the device's plan; long_video true becomes cd5=pro.
            await Server.Reply(200, "{\"long_video\":true}");
            Assert.Equal("/devices/dev1", Server.Path);
            Assert.Contains("&cd5=pro&ec=video&ea=upload&el=system_audio=on,mic_audio=off,camera=on&ev=12", await NextHit());

            VideoAnalytics.SendAppLaunchEvent(AppLaunchOrigin.TaskTray);
            Assert.Contains("&ec=video&ea=launch&el=tasktray", await NextHit());
        }
        finally
        {
            // Restores a client that sends nothing, so later tests make no hits.
            AnalyticsMeasurement.SetClient(new NullAnalyticsClient());
        }
    }

    /// <summary>
    /// Answers the next request, checks that it is a collect hit and decodes the form body, turning
    /// '+' back into spaces.
    /// </summary>
    private async Task<string> NextHit()
    {
        await Server.Reply(200, "");
        Assert.Equal("/collect", Server.Path);
        return Uri.UnescapeDataString(Server.Body.Replace('+', ' '));
    }
}
