/*
 * Creates a message-receiving service whose window carries the given name.
 */
namespace Velretra.Messaging
{
    public interface IWindowMessageServiceFactory
    {
        IWindowMessageService Create(string windowName);
    }
}
