using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Velretra.Base.Setting;

/// <summary>
/// Maximum size of a recorded video. ToString is both the stored form and the text shown in the
/// settings ("1920 x 1080"); Parse reads it back.
/// </summary>
public sealed class MovieResolution
{
    private static readonly Regex Pattern = new(@"^\s*(\d+)\s*x\s*(\d+)\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Largest first: DefaultSetting takes the first one as the default maximum.
    /// </summary>
    public static IEnumerable<MovieResolution> AvailableResolutions { get; } = new[]
    {
        new MovieResolution(1920, 1080),
        new MovieResolution(1280, 720),
        new MovieResolution(854, 480),
    };

    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// The same resolution for a portrait video.
    /// </summary>
    public MovieResolution Swapped => new(Height, Width);

    public MovieResolution(int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Returns null when the text is not "W x H".
    /// </summary>
    public static MovieResolution Parse(string text)
    {
        var match = Pattern.Match(text ?? "");
        if (!match.Success) return null;
        return new MovieResolution(
            int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    public override string ToString() => $"{Width} x {Height}";

    public override bool Equals(object obj) => obj is MovieResolution other && other.Width == Width && other.Height == Height;

    public override int GetHashCode() => Width * 31 + Height;
}
