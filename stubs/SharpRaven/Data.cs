// Replacement for SharpRaven's data types: the event, message, level, breadcrumb and user that a
// Sentry report is made of, and the factory that turns an event into the JSON packet that is sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace SharpRaven.Data;

/// <summary>
/// Only two levels are here, while SharpRaven's ErrorLevel also has Fatal, Warning and Debug.
/// </summary>
public enum ErrorLevel { Error, Info }

public enum BreadcrumbLevel { Info }

public class SentryMessage
{
    public SentryMessage(string message) => Message = message;

    internal string Message { get; }
}

public class SentryEvent
{
    public SentryEvent(Exception exception) => Exception = exception;

    public SentryEvent(SentryMessage message)
    {
        Message = message;
        Level = ErrorLevel.Info;
    }

    /// <summary>
    /// These are internal and read-only here, and the event carries no tags, fingerprint or extra.
    /// SharpRaven's SentryEvent exposes settable Exception, Message, Level, Tags, Fingerprint and
    /// Extra, which its packet factory copies into the packet.
    /// </summary>
    internal Exception Exception { get; }
    internal SentryMessage Message { get; }
    internal ErrorLevel Level { get; } = ErrorLevel.Error;
}

public class Breadcrumb
{
    public Breadcrumb(string category) => Category = category;

    [JsonProperty("timestamp")] internal string Timestamp { get; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
    [JsonProperty("category")] internal string Category { get; }
    [JsonProperty("message")] public string Message { get; set; }
    [JsonIgnore] public BreadcrumbLevel Level { get; set; } = BreadcrumbLevel.Info;
    [JsonProperty("level")] internal string LevelName => Level.ToString().ToLowerInvariant();
}

public class SentryUser
{
    public SentryUser(string username) => Username = username;

    [JsonProperty("username")] internal string Username { get; }
}

public interface ISentryUserFactory
{
    SentryUser Create();
}

/// <summary>
/// Would describe the web request around an error; the client sends none.
/// </summary>
public interface ISentryRequestFactory { }

/// <summary>
/// One Sentry event as it is posted to the store endpoint.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class JsonPacket
{
    internal JsonPacket(string project, ErrorLevel level)
    {
        Project = project;
        Level = level.ToString().ToLowerInvariant();
    }

    [JsonProperty("event_id")] internal string EventID { get; } = Guid.NewGuid().ToString("N");
    [JsonProperty("project")] internal string Project { get; }
    [JsonProperty("timestamp")] internal string Timestamp { get; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
    [JsonProperty("platform")] internal string Platform => "csharp";
    [JsonProperty("level")] internal string Level { get; }
    [JsonProperty("server_name")] public string ServerName { get; set; } = Environment.MachineName;
    [JsonProperty("message")] internal string Message { get; set; }
    [JsonProperty("exception")] internal object Exception { get; set; }
    [JsonProperty("breadcrumbs")] internal object Breadcrumbs { get; set; }
    [JsonProperty("user")] internal SentryUser User { get; set; }
    [JsonProperty("tags")] internal IDictionary<string, string> Tags { get; set; }
    [JsonProperty("fingerprint")] internal string[] Fingerprint { get; set; }
    [JsonProperty("extra")] internal object Extra { get; set; }
}

public interface IJsonPacketFactory
{
    JsonPacket Create(string project, SentryEvent @event);
    JsonPacket Create(string project, SentryMessage message, ErrorLevel level = ErrorLevel.Info, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null);
    JsonPacket Create(string project, Exception exception, SentryMessage message = null, ErrorLevel level = ErrorLevel.Error, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null);
}

public class JsonPacketFactory : IJsonPacketFactory
{
    public JsonPacket Create(string project, SentryEvent @event)
    {
        return @event.Exception != null
            ? Create(project, @event.Exception, @event.Message, @event.Level)
            : Create(project, @event.Message, @event.Level);
    }

    public JsonPacket Create(string project, SentryMessage message, ErrorLevel level = ErrorLevel.Info, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null)
    {
        return new JsonPacket(project, level) { Message = message?.Message, Tags = tags, Fingerprint = fingerprint, Extra = extra };
    }

    /// <summary>
    /// The exception and its inner exceptions become Sentry's exception list, the innermost cause
    /// first, each with its stack frames oldest call first.
    /// </summary>
    public JsonPacket Create(string project, Exception exception, SentryMessage message = null, ErrorLevel level = ErrorLevel.Error, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null)
    {
        var chain = new List<object>();
        for (var e = exception; e != null; e = e.InnerException)
        {
            var frames = (new StackTrace(e, true).GetFrames() ?? new StackFrame[0]).Reverse().Select(f => new
            {
                function = f.GetMethod()?.Name,
                module = f.GetMethod()?.DeclaringType?.FullName,
                filename = f.GetFileName(),
                lineno = f.GetFileLineNumber()
            });
            chain.Insert(0, new { type = e.GetType().FullName, value = e.Message, module = e.GetType().Assembly.GetName().Name, stacktrace = new { frames } });
        }
        var packet = Create(project, message ?? new SentryMessage(exception.Message), level, tags, fingerprint, extra);
        packet.Exception = new { values = chain };
        return packet;
    }
}
