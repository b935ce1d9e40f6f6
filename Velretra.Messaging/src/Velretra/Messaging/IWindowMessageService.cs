/*
 * Receives control messages and raises an event for each recognized one.
 */
using System;

namespace Velretra.Messaging
{
    public interface IWindowMessageService : IDisposable
    {
        event EventHandler<ControlMessage> ControlMessageReceived;
    }
}
