using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GoogleMeasurementProtocol;
using Velretra.Base.Analytics;
using Velretra.Base.Setting.Store;
using Xunit;

namespace Velretra.Tests.Analytics;

public class AnalyticsTests : RegistryScope
{
    [Fact]
    public void AnEventReachesTheEndpointWithTheAppDetailsAndTheStoredClientId()
    {
        using var collect = new CollectListener();
        var store = new SettingStore();
        AnalyticsMeasurement.SetClient(NewClient(store, new PlanSource(failFirst: false)));
        var clientId = store.LoadGoogleAnalyticsClientId(null);
        AnalyticsMeasurement.SendEvent("capture", "upload", "region", 3);

        var app = "ds=app&ua=Velretra/1.2&an=Video&aid=VideoWin&av=1.2&ul=ja-JP&sr=1920x1080"
            + "&cd1=Video&cd2=standard&cd3=1.2&cd4=open&cd5=pro";
        Assert.Equal($"v=1&tid=UA-XXXXXXX-X&t=event&cid={clientId}&{app}&ec=capture&ea=upload&el=region&ev=3", collect.Next());

        AnalyticsMeasurement.SetClient(NewClient(store, new PlanSource(failFirst: false)));
        AnalyticsMeasurement.SendEvent("capture", "cancel");
        Assert.Equal($"v=1&tid=UA-XXXXXXX-X&t=event&cid={clientId}&{app}&ec=capture&ea=cancel", collect.Next());
        Assert.False(string.IsNullOrEmpty(clientId));
    }

    [Fact]
    public void ThePlanIsLookedUpOncePerTenSendsAndNoFailureStopsOrEscapesASend()
    {
        using var collect = new CollectListener();
        var plans = new PlanSource(failFirst: true);
        AnalyticsMeasurement.SetClient(NewClient(new SettingStore(), plans));
        for (var i = 0; i < 11; i++) AnalyticsMeasurement.SendEvent("capture", "upload");

        var hits = Enumerable.Range(0, 11).Select(_ => collect.Next()).ToList();
        Assert.Equal(10, hits.Count(h => h.Contains("&cd5=unknown&")));
        Assert.Equal(1, hits.Count(h => h.Contains("&cd5=pro&")));
        Assert.Equal(2, plans.Fetches);

        // Nothing listens on a fresh port: the post fails, is logged and is not thrown.
        GoogleAnalyticsRequestFactory.CollectEndpoint = new Uri($"http://127.0.0.1:{FreePort()}/collect");
        var console = Console.Out;
        var log = TextWriter.Synchronized(new StringWriter());
        Console.SetOut(log);
        try
        {
            AnalyticsMeasurement.SendEvent("capture", "upload");
            Assert.True(SpinWait.SpinUntil(() => log.ToString().Length > 0, 10000));
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    private static AnalyticsClient NewClient(ISettingStore store, IDeviceInfoSource plans) =>
        new(store, plans,
            new AnalyticsAppInfo { Name = "Video", Version = "1.2", UserAgent = "Velretra/1.2" },
            new AnalyticsSystemInfo { PrimaryScreenResolutionWidth = 1920, PrimaryScreenResolutionHeight = 1080, UserLanguage = "ja-JP" });

    private static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    /// <summary>
    /// Answers the pro plan, after a failing first lookup if asked to.
    /// </summary>
    private sealed class PlanSource(bool failFirst) : IDeviceInfoSource
    {
        public int Fetches;

        public Task<DeviceInfo> FetchDeviceInfo() => ++Fetches == 1 && failFirst
            ? Task.FromException<DeviceInfo>(new HttpRequestException("offline"))
            : Task.FromResult(DeviceInfo.ProUser);
    }

    /// <summary>
    /// A collect endpoint on 127.0.0.1 that keeps each posted form, decoded.
    /// </summary>
    private sealed class CollectListener : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly BlockingCollection<string> _hits = new();

        public CollectListener()
        {
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            GoogleAnalyticsRequestFactory.CollectEndpoint = new Uri(prefix + "collect");
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        _hits.Add(Uri.UnescapeDataString(reader.ReadToEnd().Replace('+', ' ')));
                    context.Response.Close();
                }
            });
        }

        public string Next()
        {
            Assert.True(_hits.TryTake(out var hit, 10000), "no hit reached the endpoint");
            return hit;
        }

        public void Dispose() => _listener.Close();
    }
}
