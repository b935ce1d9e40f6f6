using System;
using System.Windows.Input;

namespace Velretra.ShortcutKey.Model
{
    /// <summary>
    /// Modifiers of a shortcut, named as they are shown; the bits are those of ModifierKeys.
    /// </summary>
    [Flags]
    public enum ModifierKey
    {
        None = 0,
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        Win = 8,
    }

    public static class ModifierKeyExtensions
    {
        internal static readonly ModifierKey[] DisplayOrder = { ModifierKey.Ctrl, ModifierKey.Alt, ModifierKey.Shift, ModifierKey.Win };

        public static ModifierKeys ToModifierKeys(this ModifierKey modifierKey)
        {
            return (ModifierKeys)(int)modifierKey;
        }
    }
}
