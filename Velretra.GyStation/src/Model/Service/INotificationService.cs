using System.Drawing;

namespace Velretra.GyStation.Model.Service
{
    /// <summary>
    /// The tray icon's balloon, used where toasts are not available; a click opens clickUrl.
    /// </summary>
    public interface INotificationService
    {
        void Notify(string title, string content, Icon icon, string clickUrl);
    }
}
