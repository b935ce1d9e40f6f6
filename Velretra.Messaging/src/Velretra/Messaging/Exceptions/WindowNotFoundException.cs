/*
 * Signals that no window with the requested service title exists.
 */
using System;

namespace Velretra.Messaging.Exceptions
{
    [Serializable]
    internal class WindowNotFoundException : Exception
    {
        public WindowNotFoundException() : base()
        {
        }
    }
}
