// Replacement for SharpRaven's client: sends each captured event as JSON to the Sentry store endpoint
// that the DSN names, authenticated with the DSN's key, together with the trail recorded so far.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharpRaven.Data;

namespace SharpRaven;

public interface IRavenClient
{
    Task<string> CaptureAsync(SentryEvent @event);
    void AddTrail(Breadcrumb breadcrumb);
}

public class RavenClient : IRavenClient
{
    // Sentry keeps at most this many breadcrumbs per event.
    private const int MaxTrail = 100;
    private static readonly HttpClient Http = new();

    private readonly string _dsn;
    private readonly IJsonPacketFactory _packetFactory;
    private readonly ISentryUserFactory _userFactory;
    private readonly Queue<Breadcrumb> _trail = new();

    /// <summary>
    /// The request factory describes a web request around the error; this client has none to send, so
    /// it is ignored.
    /// </summary>
    public RavenClient(string dsn, IJsonPacketFactory jsonPacketFactory = null, ISentryRequestFactory sentryRequestFactory = null, ISentryUserFactory sentryUserFactory = null)
    {
        _dsn = dsn;
        _packetFactory = jsonPacketFactory ?? new JsonPacketFactory();
        _userFactory = sentryUserFactory;
    }

    public void AddTrail(Breadcrumb breadcrumb)
    {
        lock (_trail)
        {
            _trail.Enqueue(breadcrumb);
            if (_trail.Count > MaxTrail) _trail.Dequeue();
        }
    }

    /// <summary>
    /// Returns the id of the stored event, or null when the DSN is unusable or the send fails: a failed
    /// report is written to the console and never thrown at the caller.
    /// </summary>
    public async Task<string> CaptureAsync(SentryEvent @event)
    {
        try
        {
            // DSN: {scheme}://{public key}[:{secret key}]@{host}[:{port}]/{path/}{project id}
            var dsn = new Uri(_dsn);
            var path = dsn.AbsolutePath.TrimEnd('/');
            var project = path.Substring(path.LastIndexOf('/') + 1);
            var keys = dsn.UserInfo.Split(':');
            var endpoint = new UriBuilder(dsn.Scheme, dsn.Host, dsn.Port, path.Substring(0, path.Length - project.Length) + "api/" + project + "/store/").Uri;

            var packet = _packetFactory.Create(project, @event);
            lock (_trail) packet.Breadcrumbs = new { values = _trail.ToList() };
            packet.User = _userFactory?.Create();

            var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(JsonConvert.SerializeObject(packet), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("X-Sentry-Auth", "Sentry sentry_version=7, sentry_client=SharpRaven"
                + ", sentry_timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                + ", sentry_key=" + keys[0] + (keys.Length > 1 ? ", sentry_secret=" + keys[1] : ""));
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return packet.EventID;
        }
        catch (Exception e)
        {
            Console.WriteLine("[SENTRY] Failed to send the event: " + e.Message);
            return null;
        }
    }
}
