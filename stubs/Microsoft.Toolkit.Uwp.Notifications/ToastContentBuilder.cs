// Host stand-in for Microsoft.Toolkit.Uwp.Notifications: the toast builder GyStation calls. Showing
// a toast is the operating system's notification centre, which is not here: Show builds the toast
// and lets the caller customize it, and nothing is displayed.
using System;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications;

public enum ToastActivationType
{
    Protocol
}

public delegate void CustomizeToast(ToastNotification toast);

public class ToastContentBuilder
{
    public ToastContentBuilder AddText(string text) => this;

    public ToastContentBuilder AddAppLogoOverride(Uri uri) => this;

    public ToastContentBuilder AddInlineImage(Uri uri) => this;

    public ToastContentBuilder AddButton(string content, ToastActivationType activationType, string arguments) => this;

    public ToastContentBuilder SetProtocolActivation(Uri protocol) => this;

    public void Show(CustomizeToast customize = null)
    {
        customize?.Invoke(new ToastNotification());
    }
}

public static class ToastNotificationManagerCompat
{
    /// <summary>
    /// Removes the app's registration with the notification centre; the stand-in registers none.
    /// </summary>
    public static void Uninstall()
    {
    }
}
