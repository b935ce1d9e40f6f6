using System;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;

namespace Velretra.ShortcutKey.Model.Settings
{
    /// <summary>
    /// Reads the shortcuts from the registry key beside the settings, one string value per
    /// shortcut in its display form ("Ctrl + Shift + C"; "None" for a shortcut turned off). A
    /// missing or unreadable value loads as null.
    /// </summary>
    public class ShortcutKeyStore : IShortcutKeyStore
    {
        private const string RegistryPath = @"Software\Velretra\Velretra\ShortcutKeys";

        public ShortcutKey LoadCaptureImageShortcutKey() => Load("CaptureImage");
        public ShortcutKey LoadCaptureImageInverseShortcutKey() => Load("CaptureImageInverse");
        public ShortcutKey LoadCaptureGifShortcutKey() => Load("CaptureGif");
        public ShortcutKey LoadCaptureGifInverseShortcutKey() => Load("CaptureGifInverse");
        public ShortcutKey LoadCaptureActiveWindowShortcutKey() => Load("CaptureActiveWindow");
        public ShortcutKey LoadCaptureActiveWindowInverseShortcutKey() => Load("CaptureActiveWindowInverse");
        public ShortcutKey LoadCaptureFullscreenShortcutKey() => Load("CaptureFullscreen");
        public ShortcutKey LoadCaptureFullscreenInverseShortcutKey() => Load("CaptureFullscreenInverse");
        public ShortcutKey LoadCaptureFullscreenGifShortcutKey() => Load("CaptureFullscreenGif");
        public ShortcutKey LoadCaptureFullscreenGifInverseShortcutKey() => Load("CaptureFullscreenGifInverse");
        public ShortcutKey LoadFinishAutoRecordingShortcutKey() => Load("FinishAutoRecording");

        /// <summary>
        /// Stores a shortcut under the name its load reads (e.g. "CaptureImage").
        /// </summary>
        public void Store(string name, ShortcutKey shortcutKey)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue(name, shortcutKey.ToString());
        }

        private static ShortcutKey Load(string name)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return Parse(key?.GetValue(name) as string);
        }

        /// <summary>
        /// Reads a shortcut's display form; null for null or unreadable text.
        /// </summary>
        public static ShortcutKey Parse(string text)
        {
            if (text == null)
                return null;

            var parts = text.Split(new[] { " + " }, StringSplitOptions.None);
            var modifiers = ModifierKey.None;
            foreach (var part in parts.Take(parts.Length - 1))
            {
                if (!Enum.TryParse(part, out ModifierKey modifier))
                    return null;
                modifiers |= modifier;
            }
            return Enum.TryParse(parts.Last(), out Key mainKey) ? new ShortcutKey(mainKey, modifiers) : null;
        }
    }
}
