using System;

namespace Velretra.Base.Setting.Store
{
    /// <summary>
    /// アプリケーション設定値の永続化を担うインターフェース
    /// VelretraIDのファイルへの保存と、各種設定値の
    /// レジストリ経由の読み書きを行う。
    /// </summary>
    public interface ISettingStore
    {
        /// <summary>
        /// VelretraIDを ファイルから読み込みます
        /// </summary>
        /// <param name="defaultValue">ファイルが存在しない場合に返す値</param>
        /// <returns>VelretraID</returns>
        string LoadVelretraId(String defaultValue);

        /// <summary>
        /// VelretraIDを ファイルに書き込みます
        /// </summary>
        /// <param name="velretraId">VelretraID</param>
        void StoreVelretraId(String velretraId);
        /// <summary>
        /// VelretraIDのファイルを削除する
        /// </summary>
        void DeleteVelretraId();

        /// <summary>
        /// タスクトレイに常駐するかの設定値をレジストリから読み込みます
        /// </summary>
        /// <returns>タスクトレイに常駐するか/保存がない場合はNull</returns>
        bool? LoadKeepInTaskTray();
        /// <summary>
        /// タスクトレイに常駐するかの設定値をレジストリに書き込みます
        /// </summary>
        /// <param name="val">タスクトレイに常駐するか</param>
        void StoreKeepInTaskTray(bool val);
        /// <summary>
        /// スクリーンショットを撮る際にシャッター音を鳴らす設定値をレジストリから読み込みます
        /// </summary>
        /// <returns>スクリーンショットを撮る際にシャッター音を鳴らす設定保存がない場合はNull</returns>
        bool? LoadPlaySound();
        /// <summary>
        /// スクリーンショットを撮る際にシャッター音を鳴らす設定値をレジストリに書き込みます
        /// </summary>
        /// <param name="val">スクリーンショットを撮る際にシャッター音を鳴らす設定</param>
        void StorePlaySound(bool val);
        /// <summary>
        /// IEのプロキシ設定を使用するかの設定をレジストリから読み込みます
        /// </summary>
        /// <returns>IEのプロキシ設定を使用するか/保存がない場合はNull</returns>
        bool? LoadUseIeConfig();
        /// <summary>
        /// IEのプロキシ設定を使用するかの設定をレジストリに書き込みます
        /// </summary>
        /// <param name="val">IEのプロキシ設定を使用するか</param>
        void StoreUseIeConfig(bool val);
        /// <summary>
        /// アップロード時にブラウザを自動で開く設定をレジストリから読み込みます
        /// </summary>
        /// <returns>アップロード時にブラウザを自動で開く設定/保存がない場合はNull</returns>
        bool? LoadOpenBrowser();
        /// <summary>
        /// アップロード時にブラウザを自動で開く設定をレジストリに書き込みます
        /// </summary>
        /// <param name="val">アップロード時にブラウザを自動で開く設定</param>
        void StoreOpenBrowser(bool val);

        /// <summary>
        /// アップロード完了時にクリップボードへコピーする設定値を読み込む
        /// </summary>
        bool? LoadCopyURLToClipboard();

        /// <summary>
        /// アップロード完了時にクリップボードへコピーする設定値を保存する
        /// </summary>
        void StoreCopyURLToClipboard(bool val);

        /// <summary>
        /// 個人向けのコピーするURLの形式を読み込む
        /// </summary>
        CopyURLFormat? LoadCopyURLFormatPersonal();

        /// <summary>
        /// 個人向けのコピーするURLの形式を書き込む
        /// </summary>
        void StoreCopyURLFormatPersonal(CopyURLFormat format);

        /// <summary>
        /// Teams向けのコピーするURLの形式を読み込む
        /// </summary>
        CopyURLFormat? LoadCopyURLFormatTeams();

        /// <summary>
        /// Teams向けのコピーするURLの形式を書き込む
        /// </summary>
        void StoreCopyURLFormatTeams(CopyURLFormat format);

        /// <summary>
        /// スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承する設定値をレジストリから読み込みます
        /// </summary>
        /// <returns>スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承するか/保存がない場合はNull</returns>
        bool? LoadLaunchByPrintScreen();
        /// <summary>
        /// スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承する設定値をレジストリに書き込みます
        /// </summary>
        /// <param name="val">スクリーンショットを撮る際にプリントスクリーンキーの挙動を継承するか</param>
        void StoreLaunchByPrintScreen(bool val);
        /// <summary>
        /// ショートカットキーで使用するアプリのバリアント読み込みます
        /// </summary>
        /// <returns>アプリの種類/保存がない場合はNull</returns>
        ShortcutKeyAppVariant? LoadShortcutKeyAppVariant();
        /// <summary>
        /// ショートカットキーで使用するアプリのバリアント保存します
        /// </summary>
        /// <param name="variant">アプリの種類</param>
        void StoreShortcutKeyAppVariant(ShortcutKeyAppVariant variant);

        /// <summary>
        /// Gyaz PRO の有効期限を読み込む
        /// </summary>
        /// <returns>有効期限 (UTC)/保存がない場合、規定値</returns>
        DateTime? LoadProExpiresAt(DateTime? defaultValue);

        /// <summary>
        /// Gyaz PRO の有効期限を保存する
        /// </summary>
        /// <param name="expiresAt">有効期限 (UTC)</param>
        void StoreProExpiresAt(DateTime? expiresAt);

        /// <summary>
        /// Sentry のデバイス識別子を読み込む
        /// </summary>
        /// <param name="defaultValue">保存がない場合、規定値</param>
        /// <returns>Sentry のデバイス識別子</returns>
        string LoadSentryDeviceId(string defaultValue);

        /// <summary>
        /// Sentry のデバイス識別子を保存する
        /// </summary>
        /// <param name="deviceId">Sentry のデバイス識別子</param>
        void StoreSentryDeviceId(string deviceId);

        /// <summary>
        /// Google Analytics の client_id を読み込む
        /// </summary>
        /// <param name="defaultValue">保存がない場合、規定値</param>
        /// <returns>Google Analytics の client_id</returns>
        string LoadGoogleAnalyticsClientId(string defaultValue);

        /// <summary>
        /// Google Analytics の client_id を保存する
        /// </summary>
        /// <param name="clientId">Google Analytics の client_id</param>
        void StoreGoogleAnalyticsClientId(string clientId);

        /// <summary>
        /// 最近の5秒動画機能の録画時間の設定値を読み込む
        /// </summary>
        /// <returns>最近の5秒動画機能の録画時間</returns>
        int? LoadInstantReplayRecordingDuration();

        /// <summary>
        /// 最近の5秒動画機能の録画時間の設定値を保存する
        /// </summary>
        /// <param name="duration">最近の5秒動画機能の録画時間</param>
        void StoreInstantReplayRecordingDuration(int duration);

        /// <summary>
        /// Every Load method in this section returns null when nothing is stored, so callers supply
        /// their own defaults.
        /// </summary>
        bool? LoadDisplayGameStartNotification();
        void StoreDisplayGameStartNotification(bool val);

        bool? LoadDisplayReplayNotRunningNotification();
        void StoreDisplayReplayNotRunningNotification(bool val);

        bool? LoadReplayRecordSystemAudio();
        void StoreReplayRecordSystemAudio(bool val);

        bool? LoadReplayRecordMicAudio();
        void StoreReplayRecordMicAudio(bool val);

        bool? LoadReplayVolumeNormalization();
        void StoreReplayVolumeNormalization(bool val);

        /// <summary>
        /// Returns a reference type, so null means unset, and passing null to Store deletes the
        /// saved value.
        /// </summary>
        MovieResolution LoadGifMovieResolution();
        void StoreGifMovieResolution(MovieResolution resolution);

        int? LoadVideoFrameRate();
        void StoreVideoFrameRate(int frameRate);

        bool? LoadGifRecordSystemAudio();
        void StoreGifRecordSystemAudio(bool val);

        bool? LoadGifRecordMicAudio();
        void StoreGifRecordMicAudio(bool val);

        string LoadLastMicSoundDeviceId();
        void StoreLastMicSoundDeviceId(string deviceId);

        bool? LoadVideoVolumeNormalization();
        void StoreVideoVolumeNormalization(bool val);

        /// <summary>
        /// Storing null deletes the value rather than writing zero.
        /// </summary>
        int? LoadVideoRecordingDurationSec();
        void StoreVideoRecordingDurationSec(int? val);

        int? LoadVideoRecordingDurationSecTeams();
        void StoreVideoRecordingDurationSecTeams(int? val);

        string LoadLastCameraDeviceId();
        void StoreLastCameraDeviceId(string deviceId);

        /// <summary>
        /// Storing null deletes the saved width.
        /// </summary>
        int? LoadCameraWindowWidth();

        void StoreCameraWindowWidth(int? width);

        string LoadCameraWindowPosition();
        void StoreCameraWindowPosition(string value);

        bool? LoadVideoFastStartup();
        void StoreVideoFastStartup(bool val);

        bool? LoadExcludeControlBarFromRecording();
        void StoreExcludeControlBarFromRecording(bool val);

        bool? LoadUseNewVideoEncoder();
        void StoreUseNewVideoEncoder(bool val);

        bool? LoadReduceMicNoise();
        void StoreReduceMicNoise(bool val);

        bool? LoadUseScreenTopLauncher();
        void StoreUseScreenTopLauncher(bool val);

        ScreenLauncherLocationSetting? LoadScreenLauncherLocationSetting();
        void StoreScreenLauncherLocationSetting(ScreenLauncherLocationSetting val);

        /// <summary>
        /// 利用同意の確認が行われたかを読み込む
        /// </summary>
        /// <returns>確認が行われたか/未設定の場合はnull</returns>
        bool? LoadTermsAccepted();

        /// <summary>
        /// 利用同意の確認が行われたかを保存する
        /// </summary>
        /// <param name="val">確認が行われたか</param>
        void StoreTermsAccepted(bool val);

        /// <summary>
        /// 分析機能のテスト送信を有効にするかを読み込む
        /// </summary>
        /// <returns>テスト送信を有効にするか/未設定の場合はnull</returns>
        bool? LoadAnalyticsDebugMode();
        /// <summary>
        /// 分析機能のテスト送信を有効にするかを保存する
        /// </summary>
        /// <param name="val">テスト送信を有効にするか</param>
        void StoreAnalyticsDebugMode(bool val);

        /// <summary>
        /// 高画質でアップロードするかを読み込む
        /// </summary>
        /// <returns>高画質でアップロードするか/未設定の場合はnull</returns>
        bool? LoadUploadHighQuality();

        /// <summary>
        /// 高画質でアップロードするかを保存する
        /// </summary>
        /// <param name="val">高画質でアップロードするか</param>
        void StoreUploadHighQuality(bool val);

        /// <summary>
        /// Dev mode also decides which id file the id methods read and write.
        /// </summary>
        bool? LoadDevModeEnabled();
        void StoreDevModeEnabled(bool val);

        /// <summary>
        /// "local" selects a separate dev id file, but only when the store is constructed.
        /// </summary>
        string LoadDevModeTokenEnv();
        void StoreDevModeTokenEnv(string env);

        string LoadDevModeApiBaseUrl();
        void StoreDevModeApiBaseUrl(string baseUrl);

        string LoadDevModeVideoUploadApiBaseUrl();
        void StoreDevModeVideoUploadApiBaseUrl(string baseUrl);

        string LoadDevModeCookie();
        void StoreDevModeCookie(string cookie);

        bool? LoadDevModeSkipVideoRecordingDurationValidation();
        void StoreDevModeSkipVideoRecordingDurationValidation(bool val);

        /// <summary>
        /// レジストリに保存されたインストール日時情報を読み取ります
        /// </summary>
        /// <returns>32bitレジストリから読み取ったインストール日時情報。</returns>
        /// <remarks>
        /// VelretraInstallerの実装に依存しているので注意が必要です。
        /// </remarks>
        InstallationTimes LoadInstallationTimes();
    }
}
