using System;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// What an audio source's indicator shows. The private constructor keeps the cases closed.
/// </summary>
public abstract record SoundLevel
{
    private SoundLevel()
    {
    }

    public sealed record Disabled : SoundLevel
    {
        public static readonly Disabled Instance = new();
    }

    /// <summary>
    /// Enabled, and quiet or not measured yet.
    /// </summary>
    public sealed record Low : SoundLevel
    {
        public static readonly Low Instance = new();
    }

    public sealed record High : SoundLevel
    {
        public static readonly High Instance = new();
    }

    public sealed record Unavailable(Exception Error) : SoundLevel;
}
