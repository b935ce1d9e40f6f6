/*
 * Reports which capture and recording features the OS supports by testing a stored Version. Each
 * property needs major version exactly 10 and a minimum build. For 10.0.22631 the first three
 * properties are true and the 60 FPS one is false. Any other major, such as 6 or 11, makes all
 * four false.
 */
using System;

namespace Velretra.Base.Utils;

public class VideoFeatureAvailabilityChecker
{
    /// <summary>
    /// Only Major and Build are read; Minor and Revision affect no result.
    /// </summary>
    private readonly Version _osVersion;

    /// <summary>
    /// 実行環境の OS バージョンから動作を判定する
    /// </summary>
    public VideoFeatureAvailabilityChecker()
        : this(Environment.OSVersion.Version)
    {
    }

    /// <summary>
    /// Takes any version in place of the running OS's. A null argument is stored as is and makes
    /// each property throw NullReferenceException.
    /// </summary>
    public VideoFeatureAvailabilityChecker(Version osVersion)
    {
        _osVersion = osVersion;
    }

    /// <summary>
    /// Velretra Desktop キャプチャ開始前にアプリ自体のキャプチャを除外できる機能が動作するかどうか
    /// </summary>
    /// \see https://learn.microsoft.com/ja-jp/windows/win32/api/winuser/nf-winuser-setwindowdisplayaffinity#display-affinity-functionality-requirements
    public bool IsExcludeFromCaptureSupported => _osVersion.Major is 10 && _osVersion.Build >= 19041;

    /// <summary>
    /// Direct3D11CaptureFramePoolのCreateFreeThreaded の仕組みを使ってリアルタイムエンコードが可能かどうか
    /// </summary>
    /// \see https://learn.microsoft.com/ja-jp/uwp/api/windows.graphics.capture.direct3d11captureframepool.createfreethreaded?view=winrt-22621#windows-graphics-capture-direct3d11captureframepool-createfreethreaded(windows-graphics-directx-direct3d11-idirect3ddevice-windows-graphics-directx-directxpixelformat-system-int32-windows-graphics-sizeint32)
    public bool IsRealtimeEncodingSupported => _osVersion.Major is 10 && _osVersion.Build >= 19041;

    /// <summary>
    /// Velretra が動画キャプチャ中であることを示す赤枠の表示を無効にできるかどうか
    /// </summary>
    /// \see https://learn.microsoft.com/ja-jp/windows/win32/api/graphicscaptureaccess/nf-graphicscaptureaccess-graphicscaptureaccessmanager-requestaccessasync
    public bool IsDisablingRecordingIndicatingBorderSupported => _osVersion.Major is 10 && _osVersion.Build >= 20348;

    /// <summary>
    /// 60FPS の動画収録が可能かどうか
    /// </summary>
    public bool IsHighFrameRateRecordingSupported => _osVersion.Major is 10 && _osVersion.Build >= 26100;
}
