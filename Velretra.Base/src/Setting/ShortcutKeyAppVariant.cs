/*
 * Two enums that SettingStore stores as strings: the app variant and the URL copy format.
 */
using Velretra.Base.Setting.Store;

namespace Velretra.Base.Setting
{
    public enum ShortcutKeyAppVariant
    {
        Standard,
        Teams,
    }

    public enum CopyURLFormat
    {
        PageURL,
        FileURL,
    }
}
