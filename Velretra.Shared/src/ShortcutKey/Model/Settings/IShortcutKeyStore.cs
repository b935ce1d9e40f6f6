namespace Velretra.ShortcutKey.Model.Settings
{
    /// <summary>
    /// The user's shortcuts. Each load returns null when nothing is stored, so the caller takes the
    /// default from DefaultShortcutKeys.
    /// </summary>
    public interface IShortcutKeyStore
    {
        ShortcutKey LoadCaptureImageShortcutKey();
        ShortcutKey LoadCaptureImageInverseShortcutKey();
        ShortcutKey LoadCaptureGifShortcutKey();
        ShortcutKey LoadCaptureGifInverseShortcutKey();
        ShortcutKey LoadCaptureActiveWindowShortcutKey();
        ShortcutKey LoadCaptureActiveWindowInverseShortcutKey();
        ShortcutKey LoadCaptureFullscreenShortcutKey();
        ShortcutKey LoadCaptureFullscreenInverseShortcutKey();
        ShortcutKey LoadCaptureFullscreenGifShortcutKey();
        ShortcutKey LoadCaptureFullscreenGifInverseShortcutKey();
        ShortcutKey LoadFinishAutoRecordingShortcutKey();
    }
}
