/*
 * Tests shortcut keys. One test formats keys, stores them under ShortcutKeysKey and loads them
 * back through ShortcutKeyStore; the other checks how ShortcutKeyManager dispatches key presses to
 * handlers registered by name. Write stores raw values the way the settings would.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.Win32;
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Xunit;
using Shortcut = Velretra.ShortcutKey.Model.ShortcutKey;

namespace Velretra.Tests.Shared;

public class ShortcutKeyTests : RegistryScope
{
    private static void Write(string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ShortcutKeysKey);
        key.SetValue(name, value);
    }

    [Fact]
    public void StoredShortcutIsLoadedBackAndUnsetOneIsNull()
    {
        var shortcut = new Shortcut(Key.C, ModifierKey.Ctrl | ModifierKey.Shift);
        // Modifiers come before the key, joined by " + ".
        Assert.Equal("Ctrl + Shift + C", shortcut.ToString());
        Assert.Equal(ModifierKeys.Control | ModifierKeys.Shift, shortcut.ModifierKey.ToModifierKeys());
        Write("CaptureImage", shortcut.ToString());
        // Storing the disabled form turns the shortcut off.
        Write("FinishAutoRecording", DefaultShortcutKeys.CaptureGifInverse.ToString());
        // "Hyper" is not a modifier, so this value cannot be parsed and loads as null.
        Write("CaptureGif", "Ctrl + Hyper + G");

        var store = new ShortcutKeyStore();
        var loaded = store.LoadCaptureImageShortcutKey();
        Assert.Equal(Key.C, loaded.Key.Key);
        Assert.Equal(ModifierKey.Ctrl | ModifierKey.Shift, loaded.ModifierKey);
        // A shortcut the user turned off stays off instead of falling back to the default.
        Assert.True(store.LoadFinishAutoRecordingShortcutKey().IsDisabled);
        Assert.Null(store.LoadCaptureGifShortcutKey());
    }

    [Fact]
    public void KeyEventsMatchWhatIsRegisteredByName()
    {
        var manager = new ShortcutKeyManager();
        manager.Stop();
        var raised = new List<string>();
        manager.AddOrReplace("Image", Key.C, ModifierKeys.Control | ModifierKeys.Shift, (s, e) => { raised.Add("Image"); e.Handled = true; });
        manager.AddOrReplace("Print", Key.Snapshot, ModifierKeys.None, (s, e) => raised.Add("Print"));

        // RaiseShortcut returns the handler's Handled flag. Print runs but leaves Handled false,
        // and Ctrl alone matches nothing.
        Assert.True(manager.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
        Assert.False(manager.RaiseShortcut(Key.C, ModifierKeys.Control));
        Assert.False(manager.RaiseShortcut(Key.Snapshot, ModifierKeys.None));
        Assert.Equal(new[] { "Image", "Print" }, raised);

        // Reusing the name "Image" replaces the earlier binding, so Ctrl+Shift+C no longer raises
        // anything.
        manager.AddOrReplace("Image", Key.G, ModifierKeys.Alt, (s, e) => raised.Add("Gif"));
        manager.Remove("Print");
        // Print was removed, so Print Screen raises nothing.
        Assert.False(manager.RaiseShortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
        Assert.False(manager.RaiseShortcut(Key.Snapshot, ModifierKeys.None));
        // The replacing handler runs, so "Gif" is added to the list.
        manager.RaiseShortcut(Key.G, ModifierKeys.Alt);
        Assert.Equal(new[] { "Image", "Print", "Gif" }, raised);
    }
}
