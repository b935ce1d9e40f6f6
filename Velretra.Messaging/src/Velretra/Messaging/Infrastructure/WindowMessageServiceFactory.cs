namespace Velretra.Messaging.Infrastructure
{
    public class WindowMessageServiceFactory : IWindowMessageServiceFactory
    {
        public IWindowMessageService Create(string windowName)
        {
            var messageReceiveWindow = new VelretraMessageReceiveWindow(windowName);
            return messageReceiveWindow;
        }
    }
}
