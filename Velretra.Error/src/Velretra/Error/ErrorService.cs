/*
 * Keeps at most one current error. NewError records an exception and raises OnNewError, and
 * further NewError calls are ignored until ResolveCurrentError raises OnErrorResolved and clears
 * the error. The parameterless constructor reports to a null collect service.
 */
using System;

namespace Velretra.Error
{
    public class ErrorService : IErrorService
    {
        private readonly IErrorCollectService _errorCollectService;

        private Exception _currentException;
        private string _currentMessage;

        public event EventHandler<NewErrorEventArgs> OnNewError;
        public event EventHandler<EventArgs> OnErrorResolved;

        public ErrorService()
            : this(new NullErrorCollectService()) { }

        public ErrorService(IErrorCollectService errorCollectService)
        {
            _errorCollectService = errorCollectService;
        }

        public void NewError(Exception ex)
        {
            if (_currentException != null) { return; }
            // Only this overload passes the exception to the collect service, and the returned
            // task is not awaited.
            _errorCollectService.SendExceptionAsync(ex);

            _currentException = ex;
            _currentMessage = null;

            OnNewError?.Invoke(this, new NewErrorEventArgs(ex, null));
        }

        public void NewError(Exception ex, string message)
        {
            if (_currentException != null) { return; }

            _currentException = ex;
            _currentMessage = message;

            OnNewError?.Invoke(this, new NewErrorEventArgs(ex, message));
        }

        public void ResolveCurrentError()
        {
            if (_currentException == null) { return; }

            // Raised before the fields are cleared, so the error still counts as current while
            // handlers run, and a NewError call made from a handler is ignored.
            OnErrorResolved?.Invoke(this, EventArgs.Empty);

            _currentException = null;
            _currentMessage = null;
        }
    }
}
