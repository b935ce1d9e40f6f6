using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Velretra.Base.Setting.Store;
using Velretra.Error;
using Velretra.Tests.DataApi;
using Xunit;

namespace Velretra.Tests.Error;

public class ErrorReportingTests : RegistryScope
{
    [Fact]
    public async Task SentryServiceSendsEventsWithTrailAndDeviceToTheDsn()
    {
        using var sentry = new Listener();
        var store = new SettingStore();
        var service = new SentryErrorCollectService($"http://pub:sec@127.0.0.1:{new Uri(sentry.Url).Port}/42", store);

        service.AddTrail("capture", "started");
        var served = sentry.Reply(200, "");
        await service.SendExceptionAsync(new InvalidOperationException("upload failed", new IOException("disk full")));
        await served;
        var error = JObject.Parse(sentry.Body);
        Assert.Equal("/api/42/store/", sentry.Path);
        Assert.Contains("sentry_key=pub", sentry.Headers["X-Sentry-Auth"]);
        Assert.Equal("error", (string)error["level"]);
        Assert.Equal(new[] { "disk full", "upload failed" }, error["exception"]["values"].Select(v => (string)v["value"]));
        Assert.Equal("capture", (string)error["breadcrumbs"]["values"][0]["category"]);
        Assert.Equal("started", (string)error["breadcrumbs"]["values"][0]["message"]);
        Assert.Equal("", (string)error["server_name"]);
        // The device id is generated once, stored, and sent as the user of every event.
        var deviceId = store.LoadSentryDeviceId(null);
        Assert.NotNull(deviceId);
        Assert.Equal(deviceId, (string)error["user"]["username"]);

        // An out-of-memory exception is not sent: the next event the server gets is the message.
        served = sentry.Reply(200, "");
        await service.SendExceptionAsync(new OutOfMemoryException());
        await service.SendMessageAsync("hello");
        await served;
        var message = JObject.Parse(sentry.Body);
        Assert.Equal("hello", (string)message["message"]);
        Assert.Equal("info", (string)message["level"]);
        Assert.Equal(deviceId, (string)message["user"]["username"]);
    }

    [Fact]
    public void ErrorServiceKeepsTheFirstErrorUntilResolved()
    {
        var collector = new RecordingCollector();
        var service = new ErrorService(collector);
        var raised = new System.Collections.Generic.List<NewErrorEventArgs>();
        var resolved = 0;
        service.OnNewError += (_, e) => raised.Add(e);
        service.OnErrorResolved += (_, _) => resolved++;

        var first = new Exception("first");
        service.NewError(first);
        service.NewError(new Exception("second"), "dropped while the first is current");
        Assert.Same(first, raised.Single().Exception);
        Assert.Same(first, collector.Exceptions.Single());

        service.ResolveCurrentError();
        service.ResolveCurrentError();
        Assert.Equal(1, resolved);

        // The overload with a message shows the error without sending it.
        service.NewError(new Exception("third"), "with a message");
        Assert.Equal("with a message", raised[1].Message);
        Assert.Single(collector.Exceptions);
    }

    [Fact]
    public void StaticFacadesForwardOnceAServiceIsSet()
    {
        var collector = new RecordingCollector();
        ErrorTrailLogger.AddTrail("early", "dropped");
        ErrorTrailLogger.SetErrorCollectService(collector);
        ErrorCollector.SetErrorCollectService(collector);
        try
        {
            ErrorTrailLogger.AddTrail("capture", "started");
            var ex = new Exception("sent");
            ErrorCollector.SendException(ex);
            Assert.Equal(new[] { "capture: started" }, collector.Trails);
            Assert.Same(ex, collector.Exceptions.Single());

            // A failing report never reaches the caller.
            ErrorCollector.SetErrorCollectService(new RecordingCollector { Fail = true });
            ErrorCollector.SendException(ex);
        }
        finally
        {
            ErrorTrailLogger.SetErrorCollectService(null);
            ErrorCollector.SetErrorCollectService(new RecordingCollector());
        }
    }
}
