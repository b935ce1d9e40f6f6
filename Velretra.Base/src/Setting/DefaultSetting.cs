/*
 * Holds application-wide defaults as static readonly fields and constants. The readonly fields are
 * set when the class is first used. GifMaxMovieResolution takes the first entry of
 * MovieResolution.AvailableResolutions, so it follows that list's order, and First throws if the
 * list is empty.
 */
using System;
using System.Linq;

namespace Velretra.Base.Setting;

/// <summary>
/// Gyazoアプリケーション全体で共通のデフォルト設定クラス
/// </summary>
public static class DefaultSetting
{
    /// <summary>
    /// Gif/動画キャプチャの 最大解像度
    /// </summary>
    public static readonly MovieResolution GifMaxMovieResolution = MovieResolution.AvailableResolutions.First();

    public static readonly CopyURLFormat CopyURLFormat = CopyURLFormat.PageURL;

    public static readonly ShortcutKeyAppVariant ShortcutKeyAppVariant = ShortcutKeyAppVariant.Teams;

    public static readonly ScreenLauncherLocationSetting ScreenLauncherLocation = ScreenLauncherLocationSetting.Top;

    /// <summary>
    /// 動画締結時間 長時間の動画
    /// </summary>
    public static readonly TimeSpan LongVideoDuration = TimeSpan.FromSeconds(600);

    /// <summary>
    /// 動画締結時間 短時間の動画
    /// </summary>
    public static readonly TimeSpan ShortVideoDuration = TimeSpan.FromSeconds(7);

    /// <summary>
    /// Constants are copied into calling code at compile time, so a change takes effect in other
    /// assemblies only after they are rebuilt.
    /// </summary>
    public const int VideoFrameRate = 30;
    public const bool OpenBrowser = true;
    public const bool CopyURLToClipboard = true;
    public const bool VideoFastStartup = true;
    public const bool ExcludeControlBarFromRecording = true;
    public const bool VideoVolumeNormalization = true;
    public const bool ReplayVolumeNormalization = true;
    public const bool UploadHighQuality = false;
}
