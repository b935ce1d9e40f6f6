/*
 * Event data for a new error: the exception and an optional message, which is null when it comes
 * from the single-argument NewError.
 */
using System;

namespace Velretra.Error
{
    public class NewErrorEventArgs : System.EventArgs
    {
        public Exception Exception { get; private set; }
        public string Message { get; private set; }
        public NewErrorEventArgs(Exception ex, string message)
        {
            Exception = ex;
            Message = message;
        }
    }
}
