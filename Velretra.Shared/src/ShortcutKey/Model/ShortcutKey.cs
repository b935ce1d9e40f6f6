using System.Collections.Generic;
using System.Windows.Input;

namespace Velretra.ShortcutKey.Model
{
    /// <summary>
    /// One shortcut: a key with its modifiers. A None key means the user turned the shortcut off.
    /// </summary>
    public class ShortcutKey
    {
        public ShortcutKey(Key key, ModifierKey modifierKey)
        {
            Key = new KeyCode(key);
            ModifierKey = modifierKey;
        }

        public KeyCode Key { get; }

        public ModifierKey ModifierKey { get; }

        public bool IsDisabled => Key.IsNoneKey;

        /// <summary>
        /// The text shown to the user, e.g. "Ctrl + Shift + C"; the store reads the same text back.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var modifier in ModifierKeyExtensions.DisplayOrder)
            {
                if (ModifierKey.HasFlag(modifier))
                    parts.Add(modifier.ToString());
            }
            parts.Add(Key.Key.ToString());
            return string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// The main key of a shortcut (not named Key, which callers use for System.Windows.Input.Key).
    /// </summary>
    public class KeyCode
    {
        public KeyCode(Key key)
        {
            Key = key;
        }

        public Key Key { get; }

        public bool IsNoneKey => Key == Key.None;
    }
}
