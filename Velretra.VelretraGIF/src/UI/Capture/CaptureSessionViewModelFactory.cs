/*
 * Builds one CaptureSessionViewModel per capture session, passing it the services this factory was
 * given. The same service instances go to every view model, so state inside them is shared across
 * sessions. Only the key hook handler varies: the stored delegate runs once per Create call, and
 * its result goes to that view model alone.
 */
using Velretra.Base.Setting.Store;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Service;
using Velretra.ShortcutKey.Model.Settings;
using System;

namespace Velretra.VelretraGIF.UI.Capture {
    public class CaptureSessionViewModelFactory {
        // Fields
        private readonly ISettingStore _settingStore;
        private readonly IShortcutKeyStore _shortcutKeyStore;
        private readonly IShellService _shellService;
        private readonly IWindowSelector _windowSelector;
        private readonly SoundPlayService _soundPlayService;
        private readonly KeyStateService _keyStateService;
        /// <summary>
        /// Kept as a delegate rather than an instance so each Create call asks for its own handler;
        /// whether that is a new object depends on the delegate.
        /// </summary>
        private readonly Func<KeyHookHandler> _keyHookHandlerFactory;

        // Constructor
        public CaptureSessionViewModelFactory(
            ISettingStore settingStore,
            IShortcutKeyStore shortcutKeyStore,
            IShellService shellService,
            IWindowSelector windowSelector,
            SoundPlayService soundPlayService,
            KeyStateService keyStateService,
            Func<KeyHookHandler> keyHookHandlerFactory) {
            _settingStore           = settingStore;
            _shortcutKeyStore       = shortcutKeyStore;
            _shellService           = shellService;
            _windowSelector         = windowSelector;
            _soundPlayService       = soundPlayService;
            _keyStateService        = keyStateService;
            _keyHookHandlerFactory  = keyHookHandlerFactory;
        }

        // Methods
        public CaptureSessionViewModel Create(ICaptureSession captureSession) {
            // Arguments are positional, so their order must match the view model constructor's
            // parameters.
            return new CaptureSessionViewModel(
                captureSession,
                _settingStore,
                _shortcutKeyStore,
                _shellService,
                _windowSelector,
                _soundPlayService,
                _keyStateService,
                _keyHookHandlerFactory());
        }
    }
}
