/*
 * Sends control messages to another process's receive window, located by its title.
 */
namespace Velretra.Messaging
{
    public interface IWindowMessageClient
    {
        bool DoesWindowMessageServiceExist();

        void SendControlMessage(ControlMessage controlMessage);

        bool TrySendControlMessage(ControlMessageType messageType);
    }
}
