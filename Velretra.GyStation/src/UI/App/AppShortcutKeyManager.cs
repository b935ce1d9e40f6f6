/*
 * Registers the app's global shortcut keys with a ShortcutKeyManager and turns each key press into
 * a launch request on the shell service. ApplyCurrentSetting reads each binding from the shortcut
 * key store, falls back to a default when none is stored, and then adds, replaces or removes the
 * named registration. Start and Stop only forward to the underlying manager. Each capture handler
 * goes through RunIfNotDisabled, which checks a process-wide static switch and a per-instance flag
 * that fullscreen capture holds while its launch is awaited. The finish-instant-replay key raises
 * an event instead, and only when the replay side's window message service is not found.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Velretra.Base.Setting.Store;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.Messaging;
using Velretra.ShortcutKey.Model;
using Velretra.ShortcutKey.Model.Settings;
using Velretra.ShortcutKey.UI;
using DefaultShortcutKeys = Velretra.ShortcutKey.Model.DefaultShortcutKeys;
using CaptureMode = Velretra.GyStation.Model.App.CaptureMode;

namespace Velretra.GyStation.UI.App {
    /// <summary>
    /// Holds no key state of its own; the registrations live in the wrapped ShortcutKeyManager and
    /// are keyed by the name constants below.
    /// </summary>
    public class AppShortcutKeyManager {
        /// <summary>
        /// Each name identifies one registration in the manager, so the AddOrReplace and Remove
        /// calls for the same action always target the same entry.
        /// </summary>
        private static readonly string ShortcutNameCaptureImage = "CaptureImage";

        /// <summary>
        /// Inverse variants call the same launch as their plain counterparts but pass true for the
        /// third argument, which CaptureFullscreenAsync names invertOpenBrowser.
        /// </summary>
        private static readonly string ShortcutNameCaptureImageInverse =
            "CaptureImageInverse";

        private static readonly string ShortcutNameCaptureGif = "CaptureGIF";

        private static readonly string ShortcutNameCaptureGifInverse =
            "CaptureGIFInverse";

        private static readonly string ShortcutNameCaptureActiveWindow =
            "CaptureActiveWindow";

        private static readonly string ShortcutNameCaptureActiveWindowInverse =
            "CaptureActiveWindowInverse";

        private static readonly string ShortcutNameCaptureFullscreen =
            "CaptureFullscreen";

        private static readonly string ShortcutNameCaptureFullscreenInverse =
            "CaptureFullscreenInverse";

        private static readonly string ShortcutNameCaptureFullscreenGif =
            "CaptureFullscreenGIF";

        private static readonly string ShortcutNameCaptureFullscreenGifInverse =
            "CaptureFullscreenGIFInverse";

        /// <summary>
        /// This registration reuses the plain capture-image handler, so pressing PrintScreen
        /// behaves exactly like the CaptureImage shortcut.
        /// </summary>
        private static readonly string ShortcutNameCaptureByPrintScreen =
            "CaptureByPrintScreen";

        private static readonly string ShortcutNameFinishInstantReplay =
            "FinishInstantReplay";

        /// <summary>
        /// Static and public, so the value is shared by every instance. It is read only when a key
        /// is pressed, so setting it suppresses launches without unregistering any key.
        /// </summary>
        public static bool TemporaryDisabled = false;

        /// <summary>
        /// Raised only when the replay window message service does not exist and launches are not
        /// disabled.
        /// </summary>
        public event EventHandler OnFinishInstantReplayWhenNotRunning;

        private readonly ISettingStore _settingStore;
        private readonly IShortcutKeyStore _shortcutKeyStore;
        private readonly IShellService _shellService;
        private readonly ShortcutKeyManager _shortcutKeyManager;
        /// <summary>
        /// Used only to probe whether the replay service's window exists.
        /// </summary>
        private readonly IWindowMessageClient _windowMessageClient;
        private readonly bool _isInstallationTeams;
        /// <summary>
        /// True for as long as a fullscreen capture is being awaited. It blocks every shortcut
        /// action routed through RunIfNotDisabled, not just fullscreen ones.
        /// </summary>
        private bool _isDisabledTemporarily;

        public AppShortcutKeyManager(
            ISettingStore settingStore,
            IShortcutKeyStore shortcutKeyStore,
            IShellService shellService,
            ShortcutKeyManager shortcutKeyManager,
            Func<string, IWindowMessageClient> windowMessageClientFactory,
            bool isInstallationTeams
        ) {
            _settingStore = settingStore;
            _shortcutKeyStore = shortcutKeyStore;
            _shellService = shellService;
            _shortcutKeyManager = shortcutKeyManager;
            // The factory is called once, here, with the replay service name, and the resulting
            // client is kept for the instance's lifetime.
            _windowMessageClient =
                windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraReplay);
            _isInstallationTeams = isInstallationTeams;
        }

        public void Start() {
            _shortcutKeyManager.Start();
        }

        public void Stop() {
            _shortcutKeyManager.Stop();
        }

        /// <summary>
        /// Can be called again after settings change, because each step re-reads the stores and
        /// replaces or removes its own named entry. No step depends on another, so the order does
        /// not matter.
        /// </summary>
        public void ApplyCurrentSetting() {
            ApplyCaptureImageSetting();
            ApplyCaptureGifSetting();
            ApplyCaptureActiveWindowSetting();
            ApplyCaptureFullscreenSetting();
            ApplyCaptureFullscreenGifSetting();
            ApplyPrintScreenSetting();
            ApplyFinishInstantReplaySetting();
        }

        /// <summary>
        /// A null from the store means nothing is saved and the default is used. A saved binding
        /// whose key is none reaches ApplyShortcutKey and removes the registration, which is how a
        /// user clears a shortcut.
        /// </summary>
        private void ApplyCaptureImageSetting() {
            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureImageShortcutKey() ?? DefaultShortcutKeys.CaptureImage,
                ShortcutNameCaptureImage,
                OnCaptureImageShortcut
            );

            ApplyShortcutKey(_shortcutKeyStore.LoadCaptureImageInverseShortcutKey() ??
                             DefaultShortcutKeys.CaptureImageInverse,
                ShortcutNameCaptureImageInverse,
                OnCaptureImageInverseShortcut
            );
        }

        private void ApplyCaptureGifSetting() {
            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureGifShortcutKey() ?? DefaultShortcutKeys.CaptureGif,
                ShortcutNameCaptureGif,
                OnCaptureGifShortcut
            );

            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureGifInverseShortcutKey() ?? DefaultShortcutKeys.CaptureGifInverse,
                ShortcutNameCaptureGifInverse,
                OnCaptureGifInverseShortcut
            );
        }

        private void ApplyCaptureActiveWindowSetting() {
            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureActiveWindowShortcutKey() ?? DefaultShortcutKeys.CaptureActiveWindow,
                ShortcutNameCaptureActiveWindow,
                OnCaptureActiveWindowShortcut
            );

            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureActiveWindowInverseShortcutKey() ??
                DefaultShortcutKeys.CaptureActiveWindowInverse,
                ShortcutNameCaptureActiveWindowInverse,
                OnCaptureActiveWindowInverseShortcut
            );
        }

        private void ApplyCaptureFullscreenSetting() {
            ApplyShortcutKey(_shortcutKeyStore.LoadCaptureFullscreenShortcutKey() ??
                             DefaultShortcutKeys.CaptureFullscreen,
                ShortcutNameCaptureFullscreen,
                OnCaptureFullscreenShortcut
            );

            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureFullscreenInverseShortcutKey() ??
                DefaultShortcutKeys.CaptureFullscreenInverse,
                ShortcutNameCaptureFullscreenInverse,
                OnCaptureFullscreenInverseShortcut
            );
        }

        private void ApplyCaptureFullscreenGifSetting() {
            ApplyShortcutKey(_shortcutKeyStore.LoadCaptureFullscreenGifShortcutKey() ??
                             DefaultShortcutKeys.CaptureFullscreenGif,
                ShortcutNameCaptureFullscreenGif,
                OnCaptureFullscreenGifShortcut
            );

            ApplyShortcutKey(
                _shortcutKeyStore.LoadCaptureFullscreenGifInverseShortcutKey() ??
                DefaultShortcutKeys.CaptureFullscreenGifInverse,
                ShortcutNameCaptureFullscreenGifInverse,
                OnCaptureFullscreenGifInverseShortcut
            );
        }

        private void ApplyFinishInstantReplaySetting() {
            // The store method and the default carry auto-recording names, but the binding is
            // registered under the FinishInstantReplay name.
            ApplyShortcutKey(_shortcutKeyStore.LoadFinishAutoRecordingShortcutKey() ??
                             DefaultShortcutKeys.DoneAutoRecording,
                ShortcutNameFinishInstantReplay,
                OnFinishInstantReplayShortcut
            );
        }

        private void ApplyShortcutKey(
            Velretra.ShortcutKey.Model.ShortcutKey shortcutKey,
            string shortcutName,
            EventHandler<ShortcutKeyEventArgs> handler
        ) {
            // A none key is not registered with empty keys. The named entry is dropped instead, so
            // an earlier binding for the same action stops firing.
            if (shortcutKey.Key.IsNoneKey) {
                _shortcutKeyManager.Remove(shortcutName);
                return;
            }

            // The model's modifier value is converted to WPF ModifierKeys. Adding under an
            // existing name replaces the old binding rather than adding a second one.
            _shortcutKeyManager.AddOrReplace(
                shortcutName,
                shortcutKey.Key.Key,
                shortcutKey.ModifierKey.ToModifierKeys(),
                handler
            );
        }

        private void ApplyPrintScreenSetting() {
            // A missing setting (null) counts as off. When it is on, the bare PrintScreen key
            // (Key.Snapshot) is bound with no modifiers.
            if (_settingStore.LoadLaunchByPrintScreen() ?? false) {
                _shortcutKeyManager.AddOrReplace(
                    ShortcutNameCaptureByPrintScreen,
                    Key.Snapshot,
                    ModifierKeys.None,
                    OnCaptureImageShortcut
                );
            }
            else {
                _shortcutKeyManager.Remove(ShortcutNameCaptureByPrintScreen);
            }
        }

        /// <summary>
        /// Region capture without inversion. The event is marked handled even when the launch was
        /// skipped because shortcuts were disabled.
        /// </summary>
        private void OnCaptureImageShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretra(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        false,
                        mode: CaptureMode.Region
                    );
                }
            );
            e.Handled = true;
        }

        private void OnCaptureImageInverseShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretra(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        true,
                        mode: CaptureMode.Region
                    );
                }
            );
            e.Handled = true;
        }

        /// <summary>
        /// GIF launch; the last argument is false here and true only in the two fullscreen GIF
        /// handlers.
        /// </summary>
        private void OnCaptureGifShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretraGif(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        false,
                        false
                    );
                }
            );
            e.Handled = true;
        }

        private void OnCaptureGifInverseShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretraGif(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        true,
                        false
                    );
                }
            );
            e.Handled = true;
        }

        /// <summary>
        /// Same as the image capture, but uses ForegroundWindow mode instead of Region.
        /// </summary>
        private void OnCaptureActiveWindowShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretra(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        false,
                        mode: CaptureMode.ForegroundWindow
                    );
                }
            );
            e.Handled = true;
        }

        private void OnCaptureActiveWindowInverseShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretra(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        true,
                        mode: CaptureMode.ForegroundWindow
                    );
                }
            );
            e.Handled = true;
        }

        /// <summary>
        /// CaptureFullscreenAsync is async void, so this returns at its first await and Handled is
        /// set before the launch finishes.
        /// </summary>
        private void OnCaptureFullscreenShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => { CaptureFullscreenAsync(LaunchOrigin.ShortcutKey, false); });
            e.Handled = true;
        }

        private void OnCaptureFullscreenInverseShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => { CaptureFullscreenAsync(LaunchOrigin.ShortcutKey, true); });
            e.Handled = true;
        }

        private void OnCaptureFullscreenGifShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretraGif(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        false,
                        true
                    );
                }
            );
            e.Handled = true;
        }

        private void OnCaptureFullscreenGifInverseShortcut(object sender, ShortcutKeyEventArgs e) {
            RunIfNotDisabled(() => {
                    _shellService.LaunchVelretraGif(
                        LaunchOrigin.ShortcutKey,
                        LaunchVariant.Auto,
                        true,
                        true
                    );
                }
            );
            e.Handled = true;
        }

        /// <summary>
        /// Unlike the other handlers, this one never sets e.Handled. When the replay service window
        /// exists, nothing happens here at all.
        /// </summary>
        private void OnFinishInstantReplayShortcut(object sender, ShortcutKeyEventArgs e) {
            if (!_windowMessageClient.DoesWindowMessageServiceExist()) {
                RunIfNotDisabled(() => { OnFinishInstantReplayWhenNotRunning?.Invoke(this, EventArgs.Empty); });
            }
        }

        /// <summary>
        /// Both the instance flag and the static flag must be false for the action to run.
        /// Otherwise the press is silently dropped.
        /// </summary>
        private void RunIfNotDisabled(Action action) {
            if (!_isDisabledTemporarily && !TemporaryDisabled) {
                action();
            }
        }

        /// <summary>
        /// Guards against overlapping launches. For example, a press at 0 s sets the flag, so any
        /// shortcut pressed before the launch completes, or before the 3-second token cancels it,
        /// is ignored.
        /// </summary>
        private async void CaptureFullscreenAsync(LaunchOrigin launchOrigin, bool invertOpenBrowser) {
            try {
                _isDisabledTemporarily = true;
                // The token is passed to the launch, and cancellation after 3 seconds surfaces as
                // the OperationCanceledException caught below. The using declaration disposes the
                // source when the method exits after the await.
                using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _shellService.LaunchVelretra(
                    launchOrigin,
                    LaunchVariant.Auto,
                    invertOpenBrowser,
                    mode: CaptureMode.Fullscreen,
                    token: tokenSource.Token
                );
            }
            catch (OperationCanceledException) {
                // no-op
            }
            finally {
                // Clearing the flag in finally re-enables shortcuts after success, cancellation or
                // any other exception.
                _isDisabledTemporarily = false;
            }
        }
    }
}
