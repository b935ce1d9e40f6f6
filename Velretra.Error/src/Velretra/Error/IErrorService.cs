/*
 * Contract for tracking a single current error, with events raised when an error is recorded and
 * when it is resolved.
 */
using System;

namespace Velretra.Error
{
    public interface IErrorService
    {
        event EventHandler<NewErrorEventArgs> OnNewError;
        event EventHandler<EventArgs> OnErrorResolved;
        void NewError(Exception ex);
        void NewError(Exception ex, string message);
        void ResolveCurrentError();
    }
}
