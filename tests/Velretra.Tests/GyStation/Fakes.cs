/*
 * Test doubles for the station's shell, notification and window-messaging services, plus a
 * throwaway program folder. AppDir creates a fresh temporary folder and fills it with executable
 * shell scripts that append their own name and arguments to a shared log file. It also serves as
 * the path provider, so code that looks for programs beside its assembly finds these scripts.
 * RecordingShell and RecordingNotifications only record each call as text or a tuple for later
 * assertions. MessageClient records what it sends and, when Window is set, passes each message to
 * a MessageService, which raises ControlMessageReceived for it; MessageServices keeps each service
 * it creates under its window name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.Messaging;

namespace Velretra.Tests.GyStation;

/// <summary>
/// A program folder holding the named programs: each is a script that logs its name and arguments.
/// </summary>
public sealed class AppDir : IPathProvider, IDisposable
{
    /// <summary>
    /// A new GUID names the folder, so instances running side by side never share scripts or a log.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public AppDir(params string[] programs)
    {
        foreach (var program in programs)
        {
            var path = Path.Combine(_dir, program);
            // The script appends its file name and all of its arguments as one line to "log"
            // beside itself; for example, VelretraTeams.exe run with "/lsk /foreground_window"
            // adds "VelretraTeams.exe /lsk /foreground_window".
            File.WriteAllText(path, "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> \"$(dirname \"$0\")/log\"\n");
            // The script must be executable before anything can start it as a program, so the
            // constructor waits for chmod to finish.
            Process.Start(new ProcessStartInfo("chmod", $"+x \"{path}\"") { UseShellExecute = false }).WaitForExit();
        }
    }

    /// <summary>
    /// Trim drops the trailing newline, so a single run compares equal to one plain line.
    /// File.ReadAllText throws until some program has written the log.
    /// </summary>
    public string Log => File.ReadAllText(Path.Combine(_dir, "log")).Trim();

    public string GetAssemblyContainingDirectory() => _dir;

    public string GetTempFilePath(string extension) => throw new NotSupportedException();

    /// <summary>
    /// The recursive delete removes the scripts and the log together.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
}

public class RecordingShell : IShellService
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// When set, LaunchVelretra hands back this task, so a capture stays running until the test
    /// completes it. When null, the launch finishes at once.
    /// </summary>
    public TaskCompletionSource<bool> Launch { get; set; }
    public CancellationToken Token { get; private set; }

    public void OpenUrlInBrowser(string url) => Calls.Add($"Open {url}");

    public void SendBalloonMessage(string title, string content, string url, string urlButtonLabel = null, bool? isTeams = null, string option = null, string inlineImagePath = null, PendingAnalyticsEvent clickAnalyticsEvent = null) =>
        Calls.Add($"Balloon {title}");

    public void SendBalloonMessageWithThumbnail(string title, string content, string url, string urlButtonLabel = null, bool? isTeams = null, string option = null, string filePath = null, PendingAnalyticsEvent clickAnalyticsEvent = null) =>
        Calls.Add($"Thumbnail {title}");

    public Task LaunchVelretra(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser = false, CaptureMode mode = CaptureMode.Region, CancellationToken token = default)
    {
        // This "Image origin variant invert mode" text is the exact form the tests compare
        // against.
        Calls.Add($"Image {launchOrigin} {variant} {invertOpenBrowser} {mode}");
        // The token is kept so a test can check whether the caller bounded its wait.
        Token = token;
        return Launch?.Task ?? Task.CompletedTask;
    }

    public Task LaunchVelretraGif(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser = false, bool captureFullscreen = false, CancellationToken token = default)
    {
        Calls.Add($"Gif {launchOrigin} {variant} {invertOpenBrowser} {captureFullscreen}");
        return Task.CompletedTask;
    }

    public void LaunchInstantReplay(LaunchOrigin launchOrigin, LaunchVariant variant, bool isBackground = false) =>
        Calls.Add($"Replay {launchOrigin} {variant} {isBackground}");

    /// <summary>
    /// Subscriptions are dropped, so this event is never raised.
    /// </summary>
    public event EventHandler<VelretraGifLaunchingEventArgs> VelretraGifLaunching { add { } remove { } }

    public void LaunchVelretraGifWarmup(LaunchVariant variant) => Calls.Add($"Warmup {variant}");

    public Task SetClipboardText(string text)
    {
        Calls.Add($"Clipboard {text}");
        return Task.CompletedTask;
    }
}

public class RecordingNotifications : INotificationService
{
    public List<(string Title, string Content, Icon Icon, string ClickUrl)> Shown { get; } = new();

    public void Notify(string title, string content, Icon icon, string clickUrl) => Shown.Add((title, content, icon, clickUrl));
}

public class MessageClient : IWindowMessageClient
{
    public bool Exists { get; set; }
    public List<string> Sent { get; } = new();

    /// <summary>
    /// When set, the window that receives what is sent.
    /// </summary>
    public Func<MessageService> Window { get; set; }

    public bool DoesWindowMessageServiceExist() => Exists;

    public void SendControlMessage(ControlMessage controlMessage)
    {
        // Trim removes the space left when Data is null, so "WarmupAbort " is recorded as
        // "WarmupAbort".
        Sent.Add($"{controlMessage.MessageType} {controlMessage.Data}".Trim());
        // Window is invoked on every send, so it can return a service created after the client.
        Window?.Invoke()?.Receive(controlMessage.MessageType, controlMessage.Data);
    }

    public bool TrySendControlMessage(ControlMessageType messageType)
    {
        // Nothing is sent or recorded while Exists is false, and the caller learns this from the
        // return value.
        if (Exists) SendControlMessage(new ControlMessage(messageType));
        return Exists;
    }
}

public class MessageServices : IWindowMessageServiceFactory
{
    public Dictionary<string, MessageService> Created { get; } = new();

    /// <summary>
    /// The indexer assignment replaces any earlier service with the same window name.
    /// </summary>
    public IWindowMessageService Create(string windowName) => Created[windowName] = new MessageService();
}

public class MessageService : IWindowMessageService
{
    public event EventHandler<ControlMessage> ControlMessageReceived;

    public void Receive(ControlMessageType type, string data = null) => ControlMessageReceived?.Invoke(this, new ControlMessage(type, data));

    public void Dispose() { }
}
