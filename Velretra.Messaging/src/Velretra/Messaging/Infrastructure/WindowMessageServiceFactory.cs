/*
 * Creates a receive window, so Create must run on a thread that can own WPF windows.
 */
namespace Velretra.Messaging.Infrastructure
{
    public class WindowMessageServiceFactory : IWindowMessageServiceFactory
    {
        public IWindowMessageService Create(string windowName)
        {
            return new VelretraMessageReceiveWindow(windowName);
        }
    }
}
