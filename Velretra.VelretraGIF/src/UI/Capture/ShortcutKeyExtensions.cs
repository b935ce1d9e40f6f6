/*
 * Formats a shortcut key for menu text, giving an empty string when disabled.
 */
namespace Velretra.VelretraGIF.UI.Capture
{
    static class ShortcutKeyExtensions
    {
        internal static string ToContextMenuDisplayString(this ShortcutKey.Model.ShortcutKey shortcutKey)
        {
            return shortcutKey.IsDisabled ? "" : shortcutKey.ToString();
        }
    }
}
