using System;
using System.IO;

namespace Velretra.VelretraGIF;

/// <summary>
/// The program's variant. The Teams variants are the same programs under the Teams names
/// (VelretraTeamsVideo.exe, VelretraTeamsReplay.exe).
/// </summary>
public static class BuildConf
{
    public static bool IsTeams { get; } = IsTeamsProgram(Environment.GetCommandLineArgs()[0]);

    internal static bool IsTeamsProgram(string exePath) =>
        Path.GetFileName(exePath).StartsWith("VelretraTeams", StringComparison.OrdinalIgnoreCase);
}
