/*
 * Fixed defaults that callers use when the shortcut store returns null for a shortcut. Three
 * actions get Ctrl and Shift with a letter; every other one is Key.None with no modifiers.
 */
using System.Windows.Input;

namespace Velretra.ShortcutKey.Model
{
    /// <summary>
    /// The shortcuts used while the user has stored none. The inverse variants and the active
    /// window and fullscreen captures start turned off.
    /// </summary>
    public static class DefaultShortcutKeys
    {
        /// <summary>
        /// Combines the flag bits Ctrl (2) and Shift (4) into 6.
        /// </summary>
        private const ModifierKey CtrlShift = ModifierKey.Ctrl | ModifierKey.Shift;

        public static readonly ShortcutKey CaptureImage = new ShortcutKey(Key.C, CtrlShift);
        /// <summary>
        /// Key.None with no modifiers is the shortcut that binds no key.
        /// </summary>
        public static readonly ShortcutKey CaptureImageInverse = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureGif = new ShortcutKey(Key.G, CtrlShift);
        public static readonly ShortcutKey CaptureGifInverse = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureActiveWindow = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureActiveWindowInverse = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureFullscreen = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureFullscreenInverse = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureFullscreenGif = new ShortcutKey(Key.None, ModifierKey.None);
        public static readonly ShortcutKey CaptureFullscreenGifInverse = new ShortcutKey(Key.None, ModifierKey.None);
        /// <summary>
        /// The store loads its counterpart through LoadFinishAutoRecordingShortcutKey.
        /// </summary>
        public static readonly ShortcutKey DoneAutoRecording = new ShortcutKey(Key.R, CtrlShift);
    }
}
