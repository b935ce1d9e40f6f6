using System;
using Microsoft.Win32;

namespace Velretra.Tests;

/// <summary>
/// Starts a test with no stored settings or shortcut keys and removes what it stored.
/// </summary>
public class RegistryScope : IDisposable
{
    public const string SettingsKey = @"Software\Velretra\Velretra\Settings";
    public const string ShortcutKeysKey = @"Software\Velretra\Velretra\ShortcutKeys";

    public RegistryScope() => Dispose();

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(ShortcutKeysKey, false);
    }
}
