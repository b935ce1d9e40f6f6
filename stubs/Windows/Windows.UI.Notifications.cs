// Stand-in for Windows.UI.Notifications: the toast that the operating system's notification centre
// shows. The stand-in holds only what GyStation sets on it.
using System;

namespace Windows.UI.Notifications;

public class ToastNotification
{
    public DateTimeOffset? ExpirationTime { get; set; }
}
