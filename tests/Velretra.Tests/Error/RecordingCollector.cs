using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velretra.Error;

namespace Velretra.Tests.Error;

/// <summary>
/// Keeps what is reported to it; with Fail set, every report throws.
/// </summary>
public class RecordingCollector : IErrorCollectService
{
    public bool Fail { get; set; }
    public List<Exception> Exceptions { get; } = new();
    public List<string> Trails { get; } = new();

    public Task SendExceptionAsync(Exception ex)
    {
        if (Fail) throw new InvalidOperationException("report failed");
        Exceptions.Add(ex);
        return Task.FromResult(0);
    }

    public Task SendMessageAsync(string message) => Task.FromResult(0);

    public void AddTrail(string category, string message) => Trails.Add(category + ": " + message);
}
