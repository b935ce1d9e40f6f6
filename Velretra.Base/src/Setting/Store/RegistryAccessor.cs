using Microsoft.Win32;

namespace Velretra.Base.Setting.Store;

/// <summary>
/// Reads and writes the values of one key under HKEY_CURRENT_USER. A missing key or value reads as
/// null; bools and ints are DWORDs, strings are REG_SZ.
/// </summary>
internal class RegistryAccessor
{
    private readonly string _keyPath;

    public RegistryAccessor(string keyPath)
    {
        _keyPath = keyPath;
    }

    public bool? GetRegistrySettingBool(string name)
    {
        return GetRegistrySettingInt(name) is int value ? value != 0 : null;
    }

    public void SetRegistrySettingBool(string name, bool value)
    {
        SetRegistrySettingInt(name, value ? 1 : 0);
    }

    public string GetRegistrySettingString(string name)
    {
        return GetValue(name) as string;
    }

    /// <summary>
    /// A null value removes the value, so it reads back as absent.
    /// </summary>
    public void SetRegistrySettingString(string name, string value)
    {
        if (value == null)
        {
            DeleteValue(name);
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public int? GetRegistrySettingInt(string name)
    {
        return GetValue(name) as int?;
    }

    public void SetRegistrySettingInt(string name, int value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    public void DeleteValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath, true);
        key?.DeleteValue(name, false);
    }

    private object GetValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
        return key?.GetValue(name);
    }
}
