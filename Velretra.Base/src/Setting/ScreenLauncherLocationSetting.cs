/*
 * Lists where the screen launcher can sit, or Disabled; SettingStore persists the member name.
 */
using Velretra.Base.Setting.Store;

namespace Velretra.Base.Setting
{
    /// <summary>
    /// Screenランチャーの表示位置を表すenum
    /// </summary>
    public enum ScreenLauncherLocationSetting
    {
        Disabled,
        Top,
        Left,
        Right,
        Bottom
    }
}
