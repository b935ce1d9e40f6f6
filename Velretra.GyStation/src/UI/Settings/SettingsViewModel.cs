/*
 * Builds one ReactiveProperty per setting through Setting, which also records a save action
 * comparing the property's current value with the last stored one. Save runs those actions in the
 * order the properties were built, then posts SettingsUpdatedEvent and sends the replay control
 * message. Most settings are written straight to the store. The tray and context menu settings
 * also go through AppRegistrar, and the two recording durations turn 0 into null. The view binds
 * to the properties and to the option lists for the choice controls.
 */
using System;
using System.Collections.Generic;
using Reactive.Bindings;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.GyStation.Model.Event;
using Velretra.GyStation.UI.App;
using Velretra.Messaging;

namespace Velretra.GyStation.UI.Settings
{
    /// <summary>
    /// The settings window: each setting the programs read, shown as stored (or as the reader's
    /// default when nothing is stored). Save stores the ones the user changed, so a setting never
    /// touched stays unset, and announces the change.
    /// </summary>
    public class SettingsViewModel
    {
        /// <summary>
        /// Receives SettingsUpdatedEvent on every Save, whether or not any value changed.
        /// </summary>
        private readonly EventBus _eventBus;
        private readonly IWindowMessageClient _windowMessageClientForReplay;
        /// <summary>
        /// One entry per property, added by Setting in construction order; Save runs each of them.
        /// </summary>
        private readonly List<Action> _saves = new List<Action>();

        /// <summary>
        /// Every value is read once, here, so a store change made elsewhere later is not shown by
        /// this instance.
        /// </summary>
        public SettingsViewModel(ISettingStore settingStore, AppRegistrar appRegistrar, EventBus eventBus, Func<string, IWindowMessageClient> windowMessageClientFactory)
        {
            _eventBus = eventBus;
            // The factory is called once, with the replay service's name, and the client is kept
            // for each Save.
            _windowMessageClientForReplay = windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraReplay);

            // General
            KeepInTaskTray = Setting(settingStore.LoadKeepInTaskTray() ?? true, keep =>
            {
                // The store is written first, then the startup registration follows the same
                // checkbox: kept in the tray registers the app as a startup app, otherwise it is
                // unregistered.
                settingStore.StoreKeepInTaskTray(keep);
                if (keep) appRegistrar.RegisterToStartupApps(); else appRegistrar.UnregisterFromStartupApps();
            });
            // Starts from the actual context menu registration, not from the store, and saving
            // only changes the registration; nothing is written to the setting store.
            RegisteredToContextMenu = Setting(appRegistrar.IsRegisteredToContextMenu(), registered =>
            {
                if (registered) appRegistrar.RegisterToContextMenu(); else appRegistrar.UnregisterFromContextMenu();
            });
            // From here on the store's own method is passed directly as the save action.
            LaunchByPrintScreen = Setting(settingStore.LoadLaunchByPrintScreen() ?? false, settingStore.StoreLaunchByPrintScreen);
            ShortcutKeyAppVariant = Setting(settingStore.LoadShortcutKeyAppVariant() ?? DefaultSetting.ShortcutKeyAppVariant, settingStore.StoreShortcutKeyAppVariant);
            ScreenLauncherLocation = Setting(settingStore.LoadScreenLauncherLocationSetting() ?? DefaultSetting.ScreenLauncherLocation, settingStore.StoreScreenLauncherLocationSetting);
            OpenBrowser = Setting(settingStore.LoadOpenBrowser() ?? DefaultSetting.OpenBrowser, settingStore.StoreOpenBrowser);
            CopyURLToClipboard = Setting(settingStore.LoadCopyURLToClipboard() ?? DefaultSetting.CopyURLToClipboard, settingStore.StoreCopyURLToClipboard);
            CopyURLFormatPersonal = Setting(settingStore.LoadCopyURLFormatPersonal() ?? DefaultSetting.CopyURLFormat, settingStore.StoreCopyURLFormatPersonal);
            // Personal and Teams formats fall back to the same default format.
            CopyURLFormatTeams = Setting(settingStore.LoadCopyURLFormatTeams() ?? DefaultSetting.CopyURLFormat, settingStore.StoreCopyURLFormatTeams);
            PlaySound = Setting(settingStore.LoadPlaySound() ?? true, settingStore.StorePlaySound);
            UseIeConfig = Setting(settingStore.LoadUseIeConfig() ?? true, settingStore.StoreUseIeConfig);

            // Per application: video, Instant Replay and the replay notices
            VideoFastStartup = Setting(settingStore.LoadVideoFastStartup() ?? DefaultSetting.VideoFastStartup, settingStore.StoreVideoFastStartup);
            // An unset value starts at the GIF default resolution, which the view picks from
            // MovieResolutions.
            GifMovieResolution = Setting(settingStore.LoadGifMovieResolution() ?? DefaultSetting.GifMaxMovieResolution, settingStore.StoreGifMovieResolution);
            VideoFrameRate = Setting(settingStore.LoadVideoFrameRate() ?? DefaultSetting.VideoFrameRate, settingStore.StoreVideoFrameRate);
            // 0 stands for the plan's limit, which is what an unset duration means to the readers.
            VideoRecordingDurationSec = Setting(settingStore.LoadVideoRecordingDurationSec() ?? 0, seconds => settingStore.StoreVideoRecordingDurationSec(seconds > 0 ? seconds : (int?)null));
            // Same mapping as the personal duration: a value of 0 or less is stored as null, so 0
            // clears it and 90 stores 90.
            VideoRecordingDurationSecTeams = Setting(settingStore.LoadVideoRecordingDurationSecTeams() ?? 0, seconds => settingStore.StoreVideoRecordingDurationSecTeams(seconds > 0 ? seconds : (int?)null));
            GifRecordSystemAudio = Setting(settingStore.LoadGifRecordSystemAudio() ?? false, settingStore.StoreGifRecordSystemAudio);
            GifRecordMicAudio = Setting(settingStore.LoadGifRecordMicAudio() ?? false, settingStore.StoreGifRecordMicAudio);
            VideoVolumeNormalization = Setting(settingStore.LoadVideoVolumeNormalization() ?? DefaultSetting.VideoVolumeNormalization, settingStore.StoreVideoVolumeNormalization);
            // These two fall back to a new beta provider's defaults, made for each read.
            ReduceMicNoise = Setting(settingStore.LoadReduceMicNoise() ?? new BetaDefaultSettingProvider().ReduceMicNoise, settingStore.StoreReduceMicNoise);
            UseNewVideoEncoder = Setting(settingStore.LoadUseNewVideoEncoder() ?? new BetaDefaultSettingProvider().UseNewVideoEncoder, settingStore.StoreUseNewVideoEncoder);
            ExcludeControlBarFromRecording = Setting(settingStore.LoadExcludeControlBarFromRecording() ?? DefaultSetting.ExcludeControlBarFromRecording, settingStore.StoreExcludeControlBarFromRecording);
            // Unlike the recording durations, 0 here is stored as 0, not as null.
            InstantReplayRecordingDuration = Setting(settingStore.LoadInstantReplayRecordingDuration() ?? 0, settingStore.StoreInstantReplayRecordingDuration);
            ReplayRecordSystemAudio = Setting(settingStore.LoadReplayRecordSystemAudio() ?? false, settingStore.StoreReplayRecordSystemAudio);
            ReplayRecordMicAudio = Setting(settingStore.LoadReplayRecordMicAudio() ?? false, settingStore.StoreReplayRecordMicAudio);
            ReplayVolumeNormalization = Setting(settingStore.LoadReplayVolumeNormalization() ?? DefaultSetting.ReplayVolumeNormalization, settingStore.StoreReplayVolumeNormalization);
            // Both notice settings start shown when nothing is stored.
            DisplayGameStartNotification = Setting(settingStore.LoadDisplayGameStartNotification() ?? true, settingStore.StoreDisplayGameStartNotification);
            DisplayReplayNotRunningNotification = Setting(settingStore.LoadDisplayReplayNotRunningNotification() ?? true, settingStore.StoreDisplayReplayNotRunningNotification);
        }

        /// <summary>
        /// The option lists are fixed when the view model is built.
        /// </summary>
        public Array ShortcutKeyAppVariants { get; } = Enum.GetValues(typeof(ShortcutKeyAppVariant));
        public Array ScreenLauncherLocations { get; } = Enum.GetValues(typeof(ScreenLauncherLocationSetting));
        public Array CopyURLFormats { get; } = Enum.GetValues(typeof(CopyURLFormat));
        public IEnumerable<MovieResolution> MovieResolutions => MovieResolution.AvailableResolutions;
        public int[] VideoFrameRates { get; } = { 30, 60 };

        /// <summary>
        /// Each property holds only the shown value; nothing reaches the store until Save runs its
        /// action.
        /// </summary>
        public ReactiveProperty<bool> KeepInTaskTray { get; }
        public ReactiveProperty<bool> RegisteredToContextMenu { get; }
        public ReactiveProperty<bool> LaunchByPrintScreen { get; }
        public ReactiveProperty<ShortcutKeyAppVariant> ShortcutKeyAppVariant { get; }
        public ReactiveProperty<ScreenLauncherLocationSetting> ScreenLauncherLocation { get; }
        public ReactiveProperty<bool> OpenBrowser { get; }
        public ReactiveProperty<bool> CopyURLToClipboard { get; }
        public ReactiveProperty<CopyURLFormat> CopyURLFormatPersonal { get; }
        public ReactiveProperty<CopyURLFormat> CopyURLFormatTeams { get; }
        public ReactiveProperty<bool> PlaySound { get; }
        public ReactiveProperty<bool> UseIeConfig { get; }

        public ReactiveProperty<bool> VideoFastStartup { get; }
        public ReactiveProperty<MovieResolution> GifMovieResolution { get; }
        public ReactiveProperty<int> VideoFrameRate { get; }
        public ReactiveProperty<int> VideoRecordingDurationSec { get; }
        public ReactiveProperty<int> VideoRecordingDurationSecTeams { get; }
        public ReactiveProperty<bool> GifRecordSystemAudio { get; }
        public ReactiveProperty<bool> GifRecordMicAudio { get; }
        public ReactiveProperty<bool> VideoVolumeNormalization { get; }
        public ReactiveProperty<bool> ReduceMicNoise { get; }
        public ReactiveProperty<bool> UseNewVideoEncoder { get; }
        public ReactiveProperty<bool> ExcludeControlBarFromRecording { get; }
        public ReactiveProperty<int> InstantReplayRecordingDuration { get; }
        public ReactiveProperty<bool> ReplayRecordSystemAudio { get; }
        public ReactiveProperty<bool> ReplayRecordMicAudio { get; }
        public ReactiveProperty<bool> ReplayVolumeNormalization { get; }
        public ReactiveProperty<bool> DisplayGameStartNotification { get; }
        public ReactiveProperty<bool> DisplayReplayNotRunningNotification { get; }

        /// <summary>
        /// Stores the changed settings, then tells this program (SettingsUpdatedEvent) and Instant
        /// Replay (the SettingsUpdated message), which reload theirs; the video programs read theirs
        /// at each start, and this program restarts the warmed-up one.
        /// </summary>
        public void Save()
        {
            // Each action writes only a changed value, so a Save with no edits writes nothing but
            // still announces.
            foreach (var save in _saves)
            {
                save();
            }
            // Posted after every store has run, so a listener that reloads from the store sees the
            // new values.
            _eventBus.Post(new SettingsUpdatedEvent());
            // The returned result is not used here.
            _windowMessageClientForReplay.TrySendControlMessage(ControlMessageType.SettingsUpdated);
        }

        /// <summary>
        /// Creates the bound property and a save action that closes over it and over saved, the
        /// last value known to be in the store.
        /// </summary>
        private ReactiveProperty<T> Setting<T>(T value, Action<T> store)
        {
            var property = new ReactiveProperty<T>(value);
            // saved starts as the loaded or fallback value. Example: PlaySound loads null and
            // shows true; left at true, Save writes nothing; toggled to false, Save stores false.
            var saved = value;
            _saves.Add(() =>
            {
                // Equals(object, object) compares boxed ints, bools and enums by value and accepts
                // null, so a value switched away and back counts as unchanged.
                if (!Equals(property.Value, saved))
                {
                    store(property.Value);
                    // Updating saved keeps a second Save from writing the same value again.
                    saved = property.Value;
                }
            });
            return property;
        }
    }
}
