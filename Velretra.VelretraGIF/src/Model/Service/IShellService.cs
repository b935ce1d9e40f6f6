using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Service;

/// <summary>
/// What the video programs ask of the desktop: the other Velretra programs, the clipboard, the
/// browser and the tray program's notifications.
/// </summary>
public interface IShellService
{
    /// <summary>
    /// The image-capture program of this program's variant.
    /// </summary>
    void LaunchVelretra();

    void LaunchVelretraGif(AudioRecordingSource audioRecordingSource);

    void LaunchInstantReplay();

    void LaunchGyStationSetting();

    /// <summary>
    /// False when the clipboard stayed held by another program.
    /// </summary>
    Task<bool> SetClipboardText(string text);

    /// <summary>
    /// isAfterUpload: the page opens by itself once an upload is done rather than on a click; both
    /// open it the same way.
    /// </summary>
    void OpenUrlInBrowser(string url, bool isAfterUpload = false);

    /// <summary>
    /// Shown by the tray program (GyStation); nothing shows while it is not running.
    /// </summary>
    void SendBalloonMessage(string title, string message, string url, bool isTeams);
}
