/*
 * Keeps the single finish-auto-recording global shortcut registered with ShortcutKeyManager and
 * turns its key press into OnFinishShortcutPressed. Start starts the underlying manager before the
 * key is registered. ReloadSettings re-reads the store and registers again under the same name, so
 * the key is replaced rather than added twice. ShortcutKeyFinish shows the key now in effect. Stop
 * halts the manager but does not remove the registration.
 */
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using Reactive.Bindings;
using System;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    public class AutoRecordingShortcutKeyManager
    {
        /// <summary>
        /// Holds null until Start or ReloadSettings first runs SetupShortcutKeys.
        /// </summary>
        public ReactiveProperty<Velretra.ShortcutKey.Model.ShortcutKey> ShortcutKeyFinish { get; } = new ReactiveProperty<Velretra.ShortcutKey.Model.ShortcutKey>();

        public event EventHandler? OnFinishShortcutPressed;

        private static readonly string ShortcutNameFinishAutoRecording = "FinishAutoRecording";

        private readonly ShortcutKeyManager _shortcutKeyManager;

        private readonly IShortcutKeyStore _shortcutKeyStore;

        public AutoRecordingShortcutKeyManager(IShortcutKeyStore shortcutKeyStore, ShortcutKeyManager shortcutKeyManager)
        {
            _shortcutKeyStore = shortcutKeyStore;
            _shortcutKeyManager = shortcutKeyManager;
        }

        public void Start()
        {
            _shortcutKeyManager.Start();

            SetupShortcutKeys();
        }

        public void Stop()
        {
            _shortcutKeyManager.Stop();
        }

        public void ReloadSettings()
        {
            SetupShortcutKeys();
        }

        private void SetupShortcutKeys()
        {
            var loadedFinishShortcutKey = _shortcutKeyStore.LoadFinishAutoRecordingShortcutKey();
            // A null from the store means nothing is saved, so the default finish key is used and
            // shown.
            var finishShortcutKey = loadedFinishShortcutKey ?? DefaultShortcutKeys.DoneAutoRecording;
            ShortcutKeyFinish.Value = finishShortcutKey;
            ApplyShortcutKey(finishShortcutKey, ShortcutNameFinishAutoRecording, HandleFinishShortcut);
        }

        private void ApplyShortcutKey(Velretra.ShortcutKey.Model.ShortcutKey shortcutKey, string shortcutName, EventHandler<ShortcutKeyEventArgs> handler)
        {
            // A key marked as none removes any registration under this name instead of registering
            // one. Remove and AddOrReplace both go by the name, so one name never holds two keys.
            if (shortcutKey.Key.IsNoneKey)
            {
                _shortcutKeyManager.Remove(shortcutName);
            }
            else
            {
                _shortcutKeyManager.AddOrReplace(shortcutName, shortcutKey.Key.Key, shortcutKey.ModifierKey.ToModifierKeys(), handler);
            }
        }

        private void HandleFinishShortcut(object sender, ShortcutKeyEventArgs e)
        {
            // The key event is marked handled before subscribers are told that finish was pressed.
            e.Handled = true;
            OnFinishShortcutPressed?.Invoke(this, EventArgs.Empty);
        }
    }
}
