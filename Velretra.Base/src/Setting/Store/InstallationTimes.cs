using System;

namespace Velretra.Base.Setting.Store;

/// <summary>
/// The installation times the installer writes; each one is null when it is absent.
/// </summary>
public class InstallationTimes
{
    public DateTimeOffset? InitialInstallTime { get; }
    public DateTimeOffset? LastManualInstallTime { get; }
    public DateTimeOffset? LastInstallTime { get; }

    public InstallationTimes(DateTimeOffset? initialInstallTime, DateTimeOffset? lastManualInstallTime, DateTimeOffset? lastInstallTime)
    {
        InitialInstallTime = initialInstallTime;
        LastManualInstallTime = lastManualInstallTime;
        LastInstallTime = lastInstallTime;
    }
}
