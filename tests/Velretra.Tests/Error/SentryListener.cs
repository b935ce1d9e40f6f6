using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Velretra.Tests.Error;

/// <summary>
/// A Sentry server on 127.0.0.1: keeps each posted event (path, auth header, JSON body) and answers 200.
/// </summary>
public sealed class SentryListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public SentryListener()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        Task.Run(Serve);
    }

    public int Port { get; }
    public List<(string Path, string Auth, JObject Body)> Received { get; } = new();

    private async Task Serve()
    {
        while (true)
        {
            var context = await _listener.GetContextAsync();
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                lock (Received) Received.Add((context.Request.Url.AbsolutePath, context.Request.Headers["X-Sentry-Auth"], JObject.Parse(reader.ReadToEnd())));
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
