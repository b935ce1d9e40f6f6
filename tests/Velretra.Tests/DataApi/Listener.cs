using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Velretra.Tests.DataApi;

/// <summary>
/// An HTTP server on 127.0.0.1 that answers one request at a time and keeps what it received.
/// </summary>
internal sealed class Listener : IDisposable
{
    private readonly HttpListener _listener = new();

    public Listener()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
    }

    public string Url { get; }
    public string Method { get; private set; }
    public string Path { get; private set; }
    public NameValueCollection Headers { get; private set; }
    public string ContentType { get; private set; }
    public string Body { get; private set; }

    /// <summary>Answers the next request; headers come as name, value pairs.</summary>
    public async Task Reply(int status, string body, params string[] headers)
    {
        var context = await _listener.GetContextAsync();
        var request = context.Request;
        (Method, Path, Headers, ContentType) = (request.HttpMethod, request.RawUrl, request.Headers, request.ContentType);
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) Body = reader.ReadToEnd();
        context.Response.StatusCode = status;
        for (var i = 0; i < headers.Length; i += 2) context.Response.AddHeader(headers[i], headers[i + 1]);
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    /// <summary>The multipart parts of the last request by name: file name ("" for a field) and content.</summary>
    public Dictionary<string, (string File, string Value)> Parts()
    {
        var boundary = "--" + Regex.Match(ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
        return Body.Split(new[] { boundary }, StringSplitOptions.None).Skip(1).Where(p => !p.StartsWith("--")).Select(p =>
        {
            var headEnd = p.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var head = p.Substring(0, headEnd);
            return (Name: Regex.Match(head, "\\bname=\"?([^\";\r]+)").Groups[1].Value,
                File: Regex.Match(head, "\\bfilename=\"?([^\";\r]+)").Groups[1].Value,
                Value: p.Substring(headEnd + 4, p.Length - headEnd - 6));
        }).ToDictionary(p => p.Name, p => (p.File, p.Value));
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Keeps every progress report, in order, on the reporting thread.</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    private readonly List<T> _items = new();

    public void Report(T value)
    {
        lock (_items) _items.Add(value);
    }

    public List<T> Items
    {
        get { lock (_items) return _items.ToList(); }
    }
}
