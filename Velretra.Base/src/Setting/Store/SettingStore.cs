/*
 * Persists application settings in two places: the identifier string goes through a FileStore, and
 * the other settings go through one RegistryAccessor bound to the Settings key path, while
 * installation times are read directly from the 32-bit LocalMachine view. Two registry settings
 * decide which FileStore serves the identifier: DevModeTokenEnv, read once in the constructor to
 * pick the dev file name, and DevModeEnabled, read again on each identifier call. Booleans and
 * integers use the accessor's typed calls; enums, dates and resolutions are stored as text and
 * parsed back, and text that cannot be read becomes null or a caller default.
 */
using Velretra.Base.Setting.Store;
using System;
using System.Globalization;

namespace Velretra.Base.Setting.Store
{
    /// <summary>
    /// Gyazoアプリケーションの設定値を管理
    /// VelretraIDはファイルに、その他の設定値は
    /// Windowsレジストリに読み書きする。
    /// </summary>
    public class SettingStore : ISettingStore
    {
        /// <summary>
        /// Key path given to RegistryAccessor; every value name below is read and written under it,
        /// so changing this or any value name leaves previously saved values unread.
        /// </summary>
        private const string VelretraRegistrySettingPath = @"Software\Velretra\Velretra\Settings";
        /// <summary>
        /// Stored value names need not match the constant names: this one is stored as StayTray and
        /// the next as PrintScreen, so look up the string when inspecting the registry.
        /// </summary>
        private const string KeepInTaskTrayValue = "StayTray";
        private const string LaunchByPrintScreen = "PrintScreen";
        private const string PlaySoundValueName = "PlaySound";
        private const string UseIeConfigValueName = "UseIEConfig";
        private const string OpenBrowserValueName = "OpenBrowser";
        private const string CopyURLToClipboardValueName = "CopyURLToClipboard";
        private const string CopyURLFormatPersonalValueName = "CopyURLFormatPersonal";
        private const string CopyURLFormatTeamsValueName = "CopyURLFormatTeams";
        private const string ShortcutKeyAppVariantValueName = "ShortcutKeyAppVariant";
        private const string ProExpiresAtValueName = "ProExpiresAt";
        private const string SentryDeviceId = "SentryDeviceId";
        private const string GoogleAnalyticsClientId = "GoogleAnalyticsClientId";
        private const string InstantReplayRecordingDuration = "InstantReplayRecordingDuration";
        private const string DisplayGameStartNotification = "DisplayGameStartNotification";
        private const string DisplayReplayNotRunningNotification = "DisplayReplayNotRunningNotification";
        /// <summary>
        /// Stored as RecordReplayAudio, which differs from the constant's name; anything reading
        /// the registry directly must use the string.
        /// </summary>
        private const string ReplayRecordSystemAudio = "RecordReplayAudio";
        private const string ReplayRecordMicAudio = "ReplayRecordMicAudio";
        private const string ReplayVolumeNormalization = "ReplayVolumeNormalization";
        private const string GifMovieResolutionValueName = "GifMovieResolution";
        private const string VideoFrameRateValueName = "VideoFrameRate";
        private const string GifRecordSystemAudio = "GifRecordSystemAudio";
        private const string GifRecordMicAudio = "GifRecordMicAudio";
        private const string LastMicSoundDeviceId = "LastMicSoundDeviceId";
        private const string VideoVolumeNormalization = "VideoVolumeNormalization";
        /// <summary>
        /// This value and its Teams counterpart are separate entries, so each app variant keeps its
        /// own duration.
        /// </summary>
        private const string VideoRecordingDurationSec = "VideoRecordingDurationSec";
        private const string VideoRecordingDurationSecTeams = "VideoRecordingDurationSecTeams";
        private const string LastCameraDeviceId = "LastCameraDeviceId";
        private const string CameraWindowWidth = "CameraWindowWidth";
        private const string CameraWindowPosition = "CameraWindowPosition";
        private const string VideoFastStartup = "VideoFastStartup";
        private const string ExcludeControlBarFromRecording = "ExcludeControlBarFromRecording";
        private const string UseNewVideoEncoder = "UseNewVideoEncoder";
        private const string ReduceMicNoise = "ReduceMicNoise";
        private const string UseScreenTopLauncher = "UseScreenTopLauncher";
        private const string KeyScreenLauncherLocation = "ScreenLauncherLocation";
        private const string TermsAccepted = "TermsAccepted";
        private const string AnalyticsDebugMode = "AnalyticsDebugMode";
        private const string UploadHighQuality = "UploadHighQuality";
        private const string DevModeEnabled = "DevModeEnabled";
        private const string DevModeTokenEnv = "DevModeTokenEnv";
        private const string DevModeApiBaseUrl = "DevModeApiBaseUrl";
        private const string DevModeVideoUploadApiBaseUrl = "DevModeVideoUploadApiBaseUrl";
        private const string DevModeCookie = "DevModeCookie";
        /// <summary>
        /// Dev-mode values are ordinary entries under the same key, read and written like any other
        /// setting.
        /// </summary>
        private const string DevModeSkipVideoRecordingDurationValidation = "DevModeSkipVideoRecordingDurationValidation";

        /// <summary>
        /// Serves every setting except the identifier file and installation times; it must exist
        /// before the constructor reads DevModeTokenEnv.
        /// </summary>
        private readonly RegistryAccessor _registry;
        /// <summary>
        /// The standard store always uses id.txt, whatever the dev-mode settings say.
        /// </summary>
        private readonly FileStore _stdModeFileStore;
        /// <summary>
        /// Fixed in the constructor: it uses id_dev.txt only when DevModeTokenEnv was "local" at
        /// that moment, otherwise id.txt, in which case both modes share one file.
        /// </summary>
        private readonly FileStore _devModeFileStore;

        /// <summary>
        /// The registry accessor is created first because LoadDevModeTokenEnv reads through it.
        /// </summary>
        public SettingStore()
        {
            _registry = new RegistryAccessor(VelretraRegistrySettingPath);
            _stdModeFileStore = new FileStore(@"id.txt", null);
            // Example: a stored token env of "local" gives the dev store id_dev.txt; null, "" or
            // "Local" all give id.txt, because string equality here is ordinal and case-sensitive.
            var devModeTokenEnv = LoadDevModeTokenEnv();
            _devModeFileStore = devModeTokenEnv == "local"
                ? new FileStore(@"id_dev.txt", null)
                : new FileStore(@"id.txt", null);
        }

        /// <summary>
        /// Reads DevModeEnabled from the registry on every call, so toggling it switches identifier
        /// files at once; a missing value counts as false and picks the standard store.
        /// </summary>
        private FileStore GetFileStoreForCurrentMode()
        {
            var devModeEnabled = LoadDevModeEnabled() ?? false;
            return devModeEnabled ? _devModeFileStore : _stdModeFileStore;
        }
        /// <summary>
        /// VelretraIDを ファイルから読み込みます
        /// </summary>
        /// <param name="defaultValue">ファイルが存在しない場合に返す値</param>
        /// <returns>VelretraID</returns>
        public string LoadVelretraId(string defaultValue)
        {
            // Load, store and delete each resolve the store separately, so a DevModeEnabled change
            // between calls makes them act on different files.
            return GetFileStoreForCurrentMode().LoadVelretraId(defaultValue);
        }
        /// <summary>
        /// VelretraIDを ファイルに書き込みます
        /// </summary>
        /// <param name="velretraId">VelretraID</param>
        public void StoreVelretraId(string velretraId)
        {
            GetFileStoreForCurrentMode().StoreVelretraId(velretraId);
        }
        /// <summary>
        /// VelretraIDのファイルを削除します
        /// </summary>
        public void DeleteVelretraId()
        {
            GetFileStoreForCurrentMode().DeleteVelretraId();   
        }
        /// <summary>
        /// タスクトレイに常駐するかの設定値をレジストリから読み込みます
        /// </summary>
        /// <returns>タスクトレイに常駐するか/保存がない場合はNull</returns>
        public bool? LoadKeepInTaskTray()
        {
            return _registry.GetRegistrySettingBool(KeepInTaskTrayValue);
        }
        /// <summary>
        /// タスクトレイに常駐するかの設定値をレジストリに書き込みます
        /// </summary>
        /// <param name="val">タスクトレイに常駐するか</param>
        public void StoreKeepInTaskTray(bool val)
        {
            _registry.SetRegistrySettingBool(KeepInTaskTrayValue, val);
        }
        /// <summary>
        /// スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承する設定値をレジストリから読み込みます
        /// </summary>
        /// <returns>スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承するか/保存がない場合はNull</returns>
        public bool? LoadLaunchByPrintScreen()
        {
            return _registry.GetRegistrySettingBool(LaunchByPrintScreen);
        }
        /// <summary>
        /// スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承する設定値をレジストリに書き込みます
        /// </summary>
        /// <param name="val">スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承するか</param>
        public void StoreLaunchByPrintScreen(bool val)
        {
            _registry.SetRegistrySettingBool(LaunchByPrintScreen, val);
        }

        /// <summary>
        /// Maps the stored lowercase strings back to the enum; anything else, including null, an
        /// empty string or "Teams" with a capital letter, falls to the default case and yields
        /// null.
        /// </summary>
        public ShortcutKeyAppVariant? LoadShortcutKeyAppVariant()
        {
            var rawVariant = _registry.GetRegistrySettingString(ShortcutKeyAppVariantValueName);
            switch (rawVariant)
            {
                case "standard": return ShortcutKeyAppVariant.Standard;
                case "teams": return ShortcutKeyAppVariant.Teams;
                default: return null;
            }
        }

        /// <summary>
        /// Writes the lowercase form that LoadShortcutKeyAppVariant reads; an integer cast to the
        /// enum outside the two members throws ArgumentException before anything is written.
        /// </summary>
        public void StoreShortcutKeyAppVariant(ShortcutKeyAppVariant variant)
        {
            string toStore;
            switch(variant)
            {
                case ShortcutKeyAppVariant.Standard: toStore = "standard"; break;
                case ShortcutKeyAppVariant.Teams: toStore = "teams"; break;
                default: throw new ArgumentException($"Unsupported variant : {variant}");
            }
            _registry.SetRegistrySettingString(ShortcutKeyAppVariantValueName, toStore);
        }

        /// <summary>
        /// アップロード時にブラウザを自動で開く設定をレジストリから読み込みます
        /// </summary>
        /// <returns>アップロード時にブラウザを自動で開く設定/保存がない場合はNull</returns>
        public bool? LoadOpenBrowser()
        {
            return _registry.GetRegistrySettingBool(OpenBrowserValueName);
        }
        /// <summary>
        /// アップロード時にブラウザを自動で開く設定をレジストリに書き込みます
        /// </summary>
        /// <param name="val">アップロード時にブラウザを自動で開く設定</param>
        public void StoreOpenBrowser(bool val)
        {
            _registry.SetRegistrySettingBool(OpenBrowserValueName, val);
        }

        public bool? LoadCopyURLToClipboard()
        {
            return _registry.GetRegistrySettingBool(CopyURLToClipboardValueName);
        }
        public void StoreCopyURLToClipboard(bool val)
        {
            _registry.SetRegistrySettingBool(CopyURLToClipboardValueName, val);
        }

        /// <summary>
        /// Blank or whitespace text returns null without parsing; otherwise Enum.TryParse, which is
        /// case-sensitive in this overload, turns "FileURL" into FileURL and "fileurl" into null.
        /// TryParse also accepts numeric text, so "1" reads as FileURL.
        /// </summary>
        public CopyURLFormat? LoadCopyURLFormatPersonal()
        {
            var str = _registry.GetRegistrySettingString(CopyURLFormatPersonalValueName);
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            CopyURLFormat format;
            if (Enum.TryParse(str, out format))
            {
                return format;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Stores the member name, such as "PageURL", which is the form LoadCopyURLFormatPersonal
        /// parses back.
        /// </summary>
        public void StoreCopyURLFormatPersonal(CopyURLFormat format)
        {
            _registry.SetRegistrySettingString(CopyURLFormatPersonalValueName, format.ToString());
        }

        /// <summary>
        /// Same parsing as the personal format but under its own value name, so the two formats are
        /// saved independently.
        /// </summary>
        public CopyURLFormat? LoadCopyURLFormatTeams()
        {
            var str = _registry.GetRegistrySettingString(CopyURLFormatTeamsValueName);
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            CopyURLFormat format;
            if (Enum.TryParse(str, out format))
            {
                return format;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the member name so LoadCopyURLFormatTeams can parse it back.
        /// </summary>
        public void StoreCopyURLFormatTeams(CopyURLFormat format)
        {
            _registry.SetRegistrySettingString(CopyURLFormatTeamsValueName, format.ToString());
        }

        /// <summary>
        /// スクリーンショットを撮る際にシャッター音を鳴らす設定をレジストリから読み込みます
        /// </summary>
        /// <returns>スクリーンショットを撮る際にシャッター音を鳴らす設定/保存がない場合はNull</returns>
        public bool? LoadPlaySound()
        {
            return _registry.GetRegistrySettingBool(PlaySoundValueName);
        }
        /// <summary>
        /// スクリーンショットを撮る際にシャッター音を鳴らす設定をレジストリに書き込みます
        /// </summary>
        /// <param name="val">スクリーンショットを撮る際にシャッター音を鳴らす設定</param>
        public void StorePlaySound(bool val)
        {
            _registry.SetRegistrySettingBool(PlaySoundValueName, val);
        }
        /// <summary>
        /// IEのプロキシ設定を使用するかの設定をレジストリから読み込みます
        /// </summary>
        /// <returns>IEのプロキシ設定を使用するか/保存がない場合はNull</returns>
        public bool? LoadUseIeConfig()
        {
            return _registry.GetRegistrySettingBool(UseIeConfigValueName);
        }
        /// <summary>
        /// IEのプロキシ設定を使用するかの設定をレジストリに書き込みます
        /// </summary>
        /// <param name="val">IEのプロキシ設定を使用するか</param>
        public void StoreUseIeConfig(bool val)
        {
            _registry.SetRegistrySettingBool(UseIeConfigValueName, val);
        }

        /// <summary>
        /// Blank text and text that DateTime.Parse rejects both fall back to defaultValue, so a
        /// corrupt entry behaves like a missing one; the catch takes every exception type.
        /// </summary>
        public DateTime? LoadProExpiresAt(DateTime? defaultValue)
        {
            var str = _registry.GetRegistrySettingString(ProExpiresAtValueName);
            if (String.IsNullOrWhiteSpace(str))
            {
                return defaultValue;
            }
            try
            {
                // Text written by StoreProExpiresAt carries no offset, so the parsed DateTime has
                // Kind Unspecified; its UTC meaning rests on the interface's contract, not on the
                // parsed value.
                return DateTime.Parse(str, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Null is saved as an empty string rather than deleting the entry; LoadProExpiresAt maps
        /// that empty string back to its defaultValue.
        /// </summary>
        public void StoreProExpiresAt(DateTime? expiresAt)
        {
            var str = "";
            if (expiresAt.HasValue)
            {
                // The "s" pattern gives yyyy-MM-ddTHH:mm:ss with no offset and no fractional
                // seconds, so sub-second precision and the DateTimeKind do not survive the round
                // trip.
                str = expiresAt.Value.ToString("s", CultureInfo.InvariantCulture);
            }
            _registry.SetRegistrySettingString(ProExpiresAtValueName, str);
        }

        /// <summary>
        /// Sentryのデバイス識別子を読み込みます
        /// </summary>
        /// <param name="defaultValue">保存値がない場合に返す既定値</param>
        /// <returns>Sentryのデバイス識別子</returns>
        public string LoadSentryDeviceId(string defaultValue)
        {
            // Empty or whitespace-only text counts as absent and yields defaultValue; this pairs
            // with StoreSentryDeviceId writing null as an empty string.
            var value = _registry.GetRegistrySettingString(SentryDeviceId);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// Sentryのデバイス識別子を保存します
        /// </summary>
        /// <param name="deviceId">Sentryのデバイス識別子</param>
        public void StoreSentryDeviceId(string deviceId)
        {
            // Null becomes an empty string instead of a deleted entry, and the next load then
            // returns the caller's default.
            _registry.SetRegistrySettingString(SentryDeviceId, deviceId ?? "");
        }

        /// <summary>
        /// Google Analytics の client_id を読み込みます
        /// </summary>
        /// <param name="defaultValue">保存値がない場合に返す既定値</param>
        /// <returns>Google Analytics の client_id</returns>
        public string LoadGoogleAnalyticsClientId(string defaultValue)
        {
            // Same absent-means-default rule as LoadSentryDeviceId: blank text returns
            // defaultValue.
            var value = _registry.GetRegistrySettingString(GoogleAnalyticsClientId);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// Google Analytics の client_id を保存します
        /// </summary>
        /// <param name="clientId">Google Analytics の client_id</param>
        public void StoreGoogleAnalyticsClientId(string clientId)
        {
            _registry.SetRegistrySettingString(GoogleAnalyticsClientId, clientId ?? "");
        }

        /// <summary>
        /// 最近の5秒動画機能の録画時間の設定値を読み込む
        /// </summary>
        /// <returns>録画時間（秒）</returns>
        public int? LoadInstantReplayRecordingDuration()
        {
            // Passes the accessor's nullable integer through; no range check on the seconds is
            // made here.
            return _registry.GetRegistrySettingInt(InstantReplayRecordingDuration);
        }

        /// <summary>
        /// 最近の5秒動画機能の録画時間の設定値を保存する
        /// </summary>
        /// <param name="seconds">録画時間（秒）</param>
        public void StoreInstantReplayRecordingDuration(int seconds)
        {
            _registry.SetRegistrySettingInt(InstantReplayRecordingDuration, seconds);
        }

        /// <summary>
        /// ゲーム開始時に通知を表示するか をレジストリから読み込みます
        /// </summary>
        /// <returns>ゲーム開始時に通知を表示するか/保存がない場合はnull</returns>
        public bool? LoadDisplayGameStartNotification()
        {
            return _registry.GetRegistrySettingBool(DisplayGameStartNotification);
        }

        /// <summary>
        /// ゲーム開始時に通知を表示するか をレジストリに保存します
        /// </summary>
        /// <param name="val">ゲーム開始時に通知を表示するか</param>
        public void StoreDisplayGameStartNotification(bool val)
        {
            _registry.SetRegistrySettingBool(DisplayGameStartNotification, val);
        }

        /// <summary>
        /// 最近の5秒動画機能が稼働していない場合に警告を表示するか をレジストリから読み込みます
        /// </summary>
        /// <returns>最近の5秒動画機能が稼働していない場合に警告を表示するか/保存がない場合はnull</returns>
        public bool? LoadDisplayReplayNotRunningNotification()
        {
            return _registry.GetRegistrySettingBool(DisplayReplayNotRunningNotification);
        }

        /// <summary>
        /// 最近の5秒動画機能が稼働していない場合に警告を表示するか をレジストリに保存します
        /// </summary>
        /// <param name="val">最近の5秒動画機能が稼働していない場合に警告を表示するか</param>
        public void StoreDisplayReplayNotRunningNotification(bool val)
        {
            _registry.SetRegistrySettingBool(DisplayReplayNotRunningNotification, val);
        }

        public bool? LoadReplayRecordSystemAudio()
        {
            return _registry.GetRegistrySettingBool(ReplayRecordSystemAudio);
        }

        public void StoreReplayRecordSystemAudio(bool val)
        {
            _registry.SetRegistrySettingBool(ReplayRecordSystemAudio, val);
        }

        public bool? LoadReplayRecordMicAudio()
        {
            return _registry.GetRegistrySettingBool(ReplayRecordMicAudio);
        }

        public void StoreReplayRecordMicAudio(bool val)
        {
            _registry.SetRegistrySettingBool(ReplayRecordMicAudio, val);
        }

        public bool? LoadReplayVolumeNormalization()
        {
            return _registry.GetRegistrySettingBool(ReplayVolumeNormalization);
        }

        public void StoreReplayVolumeNormalization(bool val)
        {
            _registry.SetRegistrySettingBool(ReplayVolumeNormalization, val);
        }

        /// <summary>
        /// Blank text returns null; other text goes to MovieResolution.Parse unchanged and, unlike
        /// LoadProExpiresAt, no catch surrounds the parse here.
        /// </summary>
        public MovieResolution LoadGifMovieResolution()
        {
            var str = _registry.GetRegistrySettingString(GifMovieResolutionValueName);
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }
            return MovieResolution.Parse(str);
        }
        /// <summary>
        /// Null deletes the entry so the next load returns null; otherwise ToString must produce
        /// text that MovieResolution.Parse accepts for the round trip to work.
        /// </summary>
        public void StoreGifMovieResolution(MovieResolution resolution)
        {
            if (resolution == null)
            {
                _registry.DeleteValue(GifMovieResolutionValueName);
                return;
            }
            _registry.SetRegistrySettingString(GifMovieResolutionValueName, resolution.ToString());
        }

        /// <summary>
        /// The frame rate is kept as a plain integer; no validation is applied on either read or
        /// write.
        /// </summary>
        public int? LoadVideoFrameRate()
        {
            return _registry.GetRegistrySettingInt(VideoFrameRateValueName);
        }
        public void StoreVideoFrameRate(int frameRate)
        {
            _registry.SetRegistrySettingInt(VideoFrameRateValueName, frameRate);
        }

        public bool? LoadGifRecordSystemAudio()
        {
            return _registry.GetRegistrySettingBool(GifRecordSystemAudio);
        }

        public void StoreGifRecordSystemAudio(bool val)
        {
            _registry.SetRegistrySettingBool(GifRecordSystemAudio, val);
        }

        public bool? LoadGifRecordMicAudio()
        {
            return _registry.GetRegistrySettingBool(GifRecordMicAudio);
        }

        public void StoreGifRecordMicAudio(bool val)
        {
            _registry.SetRegistrySettingBool(GifRecordMicAudio, val);
        }

        /// <summary>
        /// Returns the stored text as it is, without the blank-to-default rule that the identifier
        /// loads apply.
        /// </summary>
        public string LoadLastMicSoundDeviceId()
        {
            return _registry.GetRegistrySettingString(LastMicSoundDeviceId);
        }

        /// <summary>
        /// Passes deviceId straight through; unlike the identifier stores, a null is not turned
        /// into an empty string here.
        /// </summary>
        public void StoreLastMicSoundDeviceId(string deviceId)
        {
            _registry.SetRegistrySettingString(LastMicSoundDeviceId, deviceId);
        }

        public bool? LoadVideoVolumeNormalization()
        {
            return _registry.GetRegistrySettingBool(VideoVolumeNormalization);
        }

        public void StoreVideoVolumeNormalization(bool val)
        {
            _registry.SetRegistrySettingBool(VideoVolumeNormalization, val);
        }

        /// <summary>
        /// 動画長の設定値を読み込む
        /// </summary>
        /// <returns>録画時間（秒）</returns>
        public int? LoadVideoRecordingDurationSec()
        {
            return _registry.GetRegistrySettingInt(VideoRecordingDurationSec);
        }

        /// <summary>
        /// Null removes the entry so the next load returns null; a number is written as an integer.
        /// Example: 30 stores 30, and null deletes the entry.
        /// </summary>
        public void StoreVideoRecordingDurationSec(int? val)
        {
            if (val == null)
            {
                _registry.DeleteValue(VideoRecordingDurationSec);
                return;
            }
            _registry.SetRegistrySettingInt(VideoRecordingDurationSec, (int)val);
        }

        /// <summary>
        /// Teams用の動画長の設定値を読み込む
        /// </summary>
        /// <returns>録画時間（秒）</returns>
        public int? LoadVideoRecordingDurationSecTeams()
        {
            return _registry.GetRegistrySettingInt(VideoRecordingDurationSecTeams);
        }

        /// <summary>
        /// Same delete-on-null rule as the standard duration, kept under its own value name.
        /// </summary>
        public void StoreVideoRecordingDurationSecTeams(int? val)
        {
            if (val == null)
            {
                _registry.DeleteValue(VideoRecordingDurationSecTeams);
                return;
            }
            _registry.SetRegistrySettingInt(VideoRecordingDurationSecTeams, (int)val);
        }

        public string LoadLastCameraDeviceId()
        {
            return _registry.GetRegistrySettingString(LastCameraDeviceId);
        }

        /// <summary>
        /// The value is written unchanged; no null check is made here, unlike the camera window
        /// position.
        /// </summary>
        public void StoreLastCameraDeviceId(string val)
        {
            _registry.SetRegistrySettingString(LastCameraDeviceId, val);
        }

        public int? LoadCameraWindowWidth()
        {
            return _registry.GetRegistrySettingInt(CameraWindowWidth);
        }

        /// <summary>
        /// Null deletes the width entry; any other value, including zero or a negative number, is
        /// written unchanged.
        /// </summary>
        public void StoreCameraWindowWidth(int? width)
        {
            if (width == null)
            {
                _registry.DeleteValue(CameraWindowWidth);
                return;
            }
            _registry.SetRegistrySettingInt(CameraWindowWidth, (int)width);
        }

        /// <summary>
        /// The position is kept as text; this class does not interpret its format.
        /// </summary>
        public string LoadCameraWindowPosition()
        {
            return _registry.GetRegistrySettingString(CameraWindowPosition);
        }

        /// <summary>
        /// Null deletes the entry, but an empty string is still written, so null and "" are stored
        /// differently.
        /// </summary>
        public void StoreCameraWindowPosition(string value)
        {
            if (value == null)
            {
                _registry.DeleteValue(CameraWindowPosition);
                return;
            }
            _registry.SetRegistrySettingString(CameraWindowPosition, value);
        }

        public bool? LoadVideoFastStartup()
        {
            return _registry.GetRegistrySettingBool(VideoFastStartup);
        }

        public void StoreVideoFastStartup(bool val)
        {
            _registry.SetRegistrySettingBool(VideoFastStartup, val);
        }

        public bool? LoadExcludeControlBarFromRecording()
        {
            return _registry.GetRegistrySettingBool(ExcludeControlBarFromRecording);
        }

        public void StoreExcludeControlBarFromRecording(bool val)
        {
            _registry.SetRegistrySettingBool(ExcludeControlBarFromRecording, val);
        }

        public bool? LoadUseNewVideoEncoder()
        {
            return _registry.GetRegistrySettingBool(UseNewVideoEncoder);
        }

        public void StoreUseNewVideoEncoder(bool val)
        {
            _registry.SetRegistrySettingBool(UseNewVideoEncoder, val);
        }

        public bool? LoadReduceMicNoise()
        {
            return _registry.GetRegistrySettingBool(ReduceMicNoise);
        }

        public void StoreReduceMicNoise(bool val)
        {
            _registry.SetRegistrySettingBool(ReduceMicNoise, val);
        }

        /// <summary>
        /// This boolean is stored separately from ScreenLauncherLocation, and nothing here keeps
        /// the two consistent.
        /// </summary>
        public bool? LoadUseScreenTopLauncher()
        {
            return _registry.GetRegistrySettingBool(UseScreenTopLauncher);
        }
        public void StoreUseScreenTopLauncher(bool val)
        {
            _registry.SetRegistrySettingBool(UseScreenTopLauncher, val);
        }

        /// <summary>
        /// Same parse rules as the URL formats: blank text or a name TryParse rejects gives null,
        /// and case must match, so "Top" parses while "top" yields null.
        /// </summary>
        public ScreenLauncherLocationSetting? LoadScreenLauncherLocationSetting()
        {
            var str = _registry.GetRegistrySettingString(KeyScreenLauncherLocation);
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            ScreenLauncherLocationSetting locationSetting;
            if (Enum.TryParse(str, out locationSetting))
            {
                return locationSetting;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the member name, such as "Left", in the form LoadScreenLauncherLocationSetting
        /// parses.
        /// </summary>
        public void StoreScreenLauncherLocationSetting(ScreenLauncherLocationSetting val)
        {
            _registry.SetRegistrySettingString(KeyScreenLauncherLocation, val.ToString());
        }



        /// <summary>
        /// 利用同意の確認が行われたかを読み込む
        /// </summary>
        /// <returns>確認が行われたか/未設定の場合はnull</returns>
        public bool? LoadTermsAccepted()
        {
            return _registry.GetRegistrySettingBool(TermsAccepted);
        }

        /// <summary>
        /// 利用同意の確認が行われたかを保存する
        /// </summary>
        /// <param name="val">確認が行われたか</param>
        public void StoreTermsAccepted(bool val)
        {
            _registry.SetRegistrySettingBool(TermsAccepted, val);
        }

        /// <summary>
        /// 分析機能のテスト送信を有効にするかを読み込む
        /// </summary>
        /// <returns>テスト送信を有効にするか/未設定の場合はnull</returns>
        public bool? LoadAnalyticsDebugMode()
        {
            return _registry.GetRegistrySettingBool(AnalyticsDebugMode);
        }

        /// <summary>
        /// 分析機能のテスト送信を有効にするかを保存する
        /// </summary>
        /// <param name="val">テスト送信を有効にするか</param>
        public void StoreAnalyticsDebugMode(bool val)
        {
            _registry.SetRegistrySettingBool(AnalyticsDebugMode, val);
        }

        /// <summary>
        /// 高画質でアップロードするかを読み込む
        /// </summary>
        /// <returns>高画質でアップロードするか/未設定の場合はnull</returns>
        public bool? LoadUploadHighQuality()
        {
            return _registry.GetRegistrySettingBool(UploadHighQuality);
        }

        /// <summary>
        /// 高画質でアップロードするかを保存する
        /// </summary>
        /// <param name="val">高画質でアップロードするか</param>
        public void StoreUploadHighQuality(bool val)
        {
            _registry.SetRegistrySettingBool(UploadHighQuality, val);
        }

        /// <summary>
        /// Read on every identifier load, store and delete to choose between the two FileStore
        /// instances.
        /// </summary>
        public bool? LoadDevModeEnabled()
        {
            return _registry.GetRegistrySettingBool(DevModeEnabled);
        }

        /// <summary>
        /// Changing this switches which identifier file later identifier calls use; the stored
        /// identifier is not copied between the files.
        /// </summary>
        public void StoreDevModeEnabled(bool val)
        {
            _registry.SetRegistrySettingBool(DevModeEnabled, val);
        }

        /// <summary>
        /// The constructor also reads this to pick the dev identifier file name.
        /// </summary>
        public string LoadDevModeTokenEnv()
        {
            return _registry.GetRegistrySettingString(DevModeTokenEnv);
        }

        /// <summary>
        /// A new value changes the dev identifier file only for SettingStore instances constructed
        /// afterwards, because the choice is made in the constructor.
        /// </summary>
        public void StoreDevModeTokenEnv(string env)
        {
            _registry.SetRegistrySettingString(DevModeTokenEnv, env);
        }

        public string LoadDevModeApiBaseUrl()
        {
            return _registry.GetRegistrySettingString(DevModeApiBaseUrl);
        }

        public void StoreDevModeApiBaseUrl(string baseUrl)
        {
            _registry.SetRegistrySettingString(DevModeApiBaseUrl, baseUrl);
        }

        public string LoadDevModeVideoUploadApiBaseUrl()
        {
            return _registry.GetRegistrySettingString(DevModeVideoUploadApiBaseUrl);
        }

        public void StoreDevModeVideoUploadApiBaseUrl(string baseUrl)
        {
            _registry.SetRegistrySettingString(DevModeVideoUploadApiBaseUrl, baseUrl);
        }

        public string LoadDevModeCookie()
        {
            return _registry.GetRegistrySettingString(DevModeCookie);
        }

        public void StoreDevModeCookie(string cookie)
        {
            _registry.SetRegistrySettingString(DevModeCookie, cookie);
        }

        public bool? LoadDevModeSkipVideoRecordingDurationValidation()
        {
            return _registry.GetRegistrySettingBool(DevModeSkipVideoRecordingDurationValidation);
        }

        public void StoreDevModeSkipVideoRecordingDurationValidation(bool value)
        {
            _registry.SetRegistrySettingBool(DevModeSkipVideoRecordingDurationValidation, value);
        }

        /// <summary>
        /// レジストリに保存されたインストール日時情報を読み取ります
        /// </summary>
        /// <returns>32bitレジストリから読み取ったインストール日時情報。</returns>
        /// <remarks>
        /// VelretraInstallerの実装に依存しているので注意が必要です。
        /// </remarks>
        public InstallationTimes LoadInstallationTimes()
        {
            // Reads the three timestamps independently, so any of them can be null while the
            // others are present; each read opens the registry key anew.
            return new InstallationTimes(
                LoadInstallationTime("InitialInstallTime"),
                LoadInstallationTime("LastManualInstallTime"),
                LoadInstallationTime("LastInstallTime")
            );
        }

        /// <summary>
        ///     Loads the installation time from the registry.
        /// </summary>
        private DateTimeOffset? LoadInstallationTime(string valueName)
        {
            // Read from LocalMachine rather than through _registry, which is bound to a different
            // path; per the remarks above, this path and the value names must match what the
            // installer writes.
            var subKey = @"SOFTWARE\Dorderio\Velretra\Installation";
            try
            {
                // Registry32 selects the 32-bit view even in a 64-bit process; the using blocks
                // dispose both handles, including on the early returns.
                using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var installationKey = hklm.OpenSubKey(subKey))
                {
                    // A missing key, a missing value and a value that is not a string all map to
                    // null instead of throwing.
                    if (installationKey == null)
                    {
                        return null;
                    }

                    var value = installationKey.GetValue(valueName);
                    if (value == null)
                    {
                        return null;
                    }

                    if (!(value is string))
                    {
                        return null;
                    }

                    DateTimeOffset time;
                    // TryParse uses the current culture here, so how the text parses depends on
                    // the machine's regional settings; a failed parse yields null.
                    if (DateTimeOffset.TryParse((string)value, out time))
                    {
                        return time;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as denied access, also yields null, so callers cannot tell a
                // read error from an absent time.
                return null;
            }
        }
    }
}
