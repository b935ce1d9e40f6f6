/*
 * Tests that AnalyticsMeasurement posts each event as a Measurement Protocol form hit to a local
 * listener standing in for the collect endpoint. Each hit carries the app and system details given
 * to the client, the client id kept in the setting store, and a plan dimension taken from a
 * device-info source. The client is installed through the static SetClient, and the endpoint
 * through the static GoogleAnalyticsRequestFactory.CollectEndpoint, so both are process-wide. Next
 * arms one reply on the listener and returns the decoded body of the hit that reached it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GoogleMeasurementProtocol;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Tests.DataApi;
using Xunit;

namespace Velretra.Tests.Analytics;

public class AnalyticsTests : RegistryScope
{
    [Fact]
    public async Task AnEventReachesTheEndpointWithTheAppDetailsAndTheStoredClientId()
    {
        using var collect = Collect();
        var store = new SettingStore();
        AnalyticsMeasurement.SetClient(NewClient(store, new PlanSource(failFirst: false)));
        // Read after SetClient, because the hit's cid must equal the id the store then holds. The
        // check at the end shows that this id is not empty.
        var clientId = store.LoadGoogleAnalyticsClientId(null);
        AnalyticsMeasurement.SendEvent("capture", "upload", "region", 3);

        // These are the fields that every hit from NewClient carries: an, av and ua come from the
        // app info, sr is 1920 and 1080 joined by x, and cd5=pro comes from PlanSource's pro
        // answer.
        var app = "ds=app&ua=Velretra/1.2&an=Video&aid=VideoWin&av=1.2&ul=ja-JP&sr=1920x1080"
            + "&cd1=Video&cd2=standard&cd3=1.2&cd4=open&cd5=pro";
        Assert.Equal($"v=1&tid=UA-XXXXXXX-X&t=event&cid={clientId}&{app}&ec=capture&ea=upload&el=region&ev=3", await Next(collect));

        // A second client over the same store sends the same cid, so the stored id is reused
        // rather than made anew. Without a label and value, el and ev are left out of the hit.
        AnalyticsMeasurement.SetClient(NewClient(store, new PlanSource(failFirst: false)));
        AnalyticsMeasurement.SendEvent("capture", "cancel");
        Assert.Equal($"v=1&tid=UA-XXXXXXX-X&t=event&cid={clientId}&{app}&ec=capture&ea=cancel", await Next(collect));
        Assert.False(string.IsNullOrEmpty(clientId));
    }

    [Fact]
    public async Task ThePlanIsLookedUpOncePerTenSendsAndNoFailureStopsOrEscapesASend()
    {
        using var collect = Collect();
        var plans = new PlanSource(failFirst: true);
        AnalyticsMeasurement.SetClient(NewClient(new SettingStore(), plans));
        // The first plan lookup fails. Sends 1 to 10 share that failed lookup and so give
        // cd5=unknown; send 11 makes the second lookup, which answers pro.
        for (var i = 0; i < 11; i++) AnalyticsMeasurement.SendEvent("capture", "upload");

        var hits = new List<string>();
        for (var i = 0; i < 11; i++) hits.Add(await Next(collect));
        Assert.Equal(10, hits.Count(h => h.Contains("&cd5=unknown&")));
        Assert.Equal(1, hits.Count(h => h.Contains("&cd5=pro&")));
        Assert.Equal(2, plans.Fetches);

        // Nothing listens once the endpoint is closed: the post fails, is logged and is not thrown.
        collect.Dispose();
        var console = Console.Out;
        // Synchronized, because the failed post may be logged on another thread while SpinUntil
        // reads the writer.
        var log = TextWriter.Synchronized(new StringWriter());
        Console.SetOut(log);
        try
        {
            AnalyticsMeasurement.SendEvent("capture", "upload");
            // Any log output within 10 s counts. The send itself must not throw, or the assertion
            // is never reached.
            Assert.True(SpinWait.SpinUntil(() => log.ToString().Length > 0, 10000));
        }
        finally
        {
            // Restored in finally so that later tests keep the real console even if the wait
            // fails.
            Console.SetOut(console);
        }
    }

    private static AnalyticsClient NewClient(ISettingStore store, IDeviceInfoSource plans) =>
        new(store, plans,
            new AnalyticsAppInfo { Name = "Video", Version = "1.2", UserAgent = "Velretra/1.2" },
            new AnalyticsSystemInfo { PrimaryScreenResolutionWidth = 1920, PrimaryScreenResolutionHeight = 1080, UserLanguage = "ja-JP" });

    /// <summary>
    /// A collect endpoint on 127.0.0.1 that the hits are posted to.
    /// </summary>
    private static Listener Collect()
    {
        var collect = new Listener();
        // A static setting: every hit goes to this listener until the next test replaces it.
        GoogleAnalyticsRequestFactory.CollectEndpoint = new Uri(collect.Url + "collect");
        return collect;
    }

    /// <summary>
    /// The next posted hit, its form decoded.
    /// </summary>
    private static async Task<string> Next(Listener collect)
    {
        var reply = collect.Reply(200, "");
        // Reply completes once a request has been served. The 10 s race turns a missing hit into a
        // test failure instead of a hang.
        Assert.True(await Task.WhenAny(reply, Task.Delay(10000)) == reply, "no hit reached the endpoint");
        // Form encoding writes spaces as '+', so those are turned back into spaces before
        // percent-unescaping.
        return Uri.UnescapeDataString(collect.Body.Replace('+', ' '));
    }

    /// <summary>
    /// Answers the pro plan, after a failing first lookup if asked to.
    /// </summary>
    private sealed class PlanSource(bool failFirst) : IDeviceInfoSource
    {
        public int Fetches;

        /// <summary>
        /// Fetches is incremented on every call, since the left operand runs first. Only the first
        /// call fails, and only when failFirst is set.
        /// </summary>
        public Task<DeviceInfo> FetchDeviceInfo() => ++Fetches == 1 && failFirst
            ? Task.FromException<DeviceInfo>(new HttpRequestException("offline"))
            : Task.FromResult(DeviceInfo.ProUser);
    }
}
