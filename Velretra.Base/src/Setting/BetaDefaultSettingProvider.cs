namespace Velretra.Base.Setting;

/// <summary>
/// ベータ版を利用する際の設定のデフォルト値を返すプロバイダ
/// </summary>
public class BetaDefaultSettingProvider
{
    /// <summary>
    /// 新しい動画エンコードシステムを利用するか
    /// </summary>
    public bool UseNewVideoEncoder => false;

    public bool ReduceMicNoise => false;
}
