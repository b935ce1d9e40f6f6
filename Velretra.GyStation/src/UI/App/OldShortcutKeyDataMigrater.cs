using Microsoft.Win32;
using Velretra.ShortcutKey.Model.Settings;

namespace Velretra.GyStation.UI.App
{
    /// <summary>
    /// Earlier versions kept the shortcuts among the settings, one value per shortcut in its
    /// display form; they now have a key of their own, read through IShortcutKeyStore. Each old
    /// value is moved there and removed, so nothing is moved twice.
    /// </summary>
    public class OldShortcutKeyDataMigrater
    {
        private const string OldRegistryPath = @"Software\Velretra\Velretra\Settings";

        private static readonly string[] Names =
        {
            "CaptureImage", "CaptureImageInverse", "CaptureGif", "CaptureGifInverse", "CaptureActiveWindow",
            "CaptureActiveWindowInverse", "CaptureFullscreen", "CaptureFullscreenInverse", "CaptureFullscreenGif",
            "CaptureFullscreenGifInverse", "FinishAutoRecording",
        };

        private readonly ShortcutKeyStore _shortcutKeyStore;

        public OldShortcutKeyDataMigrater(ShortcutKeyStore shortcutKeyStore)
        {
            _shortcutKeyStore = shortcutKeyStore;
        }

        public void MigrateIfNeeded()
        {
            using (var oldKey = Registry.CurrentUser.OpenSubKey(OldRegistryPath, true))
            {
                if (oldKey == null)
                {
                    return;
                }
                foreach (var name in Names)
                {
                    // An unreadable old value is dropped rather than moved.
                    var shortcutKey = ShortcutKeyStore.Parse(oldKey.GetValue(name) as string);
                    if (shortcutKey != null)
                    {
                        _shortcutKeyStore.Store(name, shortcutKey);
                    }
                    oldKey.DeleteValue(name, false);
                }
            }
        }
    }
}
