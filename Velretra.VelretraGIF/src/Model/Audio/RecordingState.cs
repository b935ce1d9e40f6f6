using System;

namespace Velretra.VelretraGIF.Model.Audio;

/// <summary>
/// An audio recorder's state. The private constructor keeps the cases closed.
/// </summary>
public abstract record RecordingState
{
    private RecordingState()
    {
    }

    public sealed record Stopped : RecordingState
    {
        public static readonly Stopped Instance = new();
    }

    public sealed record Recording : RecordingState
    {
        public static readonly Recording Instance = new();
    }

    public sealed record Paused : RecordingState
    {
        public static readonly Paused Instance = new();
    }

    /// <summary>
    /// The device could not be used; Error tells why.
    /// </summary>
    public sealed record Unavailable(Exception Error) : RecordingState;
}
