/*
 * Pairs a control message type with optional string data; null data makes the client send a bare
 * message instead of a WM_COPYDATA payload.
 */
namespace Velretra.Messaging
{
    public class ControlMessage
    {
        public ControlMessageType MessageType { get; private set; }
        public string Data { get; private set; }

        public ControlMessage(ControlMessageType messageType, string data)
        {
            MessageType = messageType;
            Data = data;
        }

        public ControlMessage(ControlMessageType messageType) : this(messageType, null)
        {
        }
    }
}
