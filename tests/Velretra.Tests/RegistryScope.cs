using System;
using Microsoft.Win32;

namespace Velretra.Tests;

/// <summary>
/// Starts a test with no stored settings and removes what it stored.
/// </summary>
public class RegistryScope : IDisposable
{
    public const string SettingsKey = @"Software\Velretra\Velretra\Settings";

    public RegistryScope() => Dispose();

    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
}
