/*
 * Turns an exception plus an optional caller message into dialog text and shows it through the
 * dialog service. BuildErrorMessage picks a builder by exception type. Each builder puts the
 * message first when present, then type-specific details, and ends with the user-agent string as
 * the version line. Aggregate exceptions are unwrapped to their first inner exception and
 * dispatched again.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using Velretra.Base.Exceptions;
using Velretra.UI.Common;

namespace Velretra.Error.UI
{
    public class ErrorDisplayer
    {
        private readonly IDialogService _dialogService;
        private readonly string _userAgent;

        public ErrorDisplayer(IDialogService dialogService, string userAgent)
        {
            _dialogService = dialogService;
            _userAgent = userAgent;
        }

        public void DisplayError(Exception ex, string message)
        {
            var errorMsg = BuildErrorMessage(ex, message);
            _dialogService.ShowErrorDialog(errorMsg);
        }

        private string BuildErrorMessage(Exception ex, string message)
        {
            string result;
            // Checks run in order and the first match wins, so a type tested earlier takes
            // precedence over any base type tested later; anything unmatched gets the generic
            // format.
            if (ex is FailHttpStatusException)
            {
                result = BuildFailHttpStatusExceptionErrorMessage((FailHttpStatusException)ex, message);
            }
            else if (ex is HttpRequestException)
            {
                result = BuildHttpRequestExceptionErrorMessage((HttpRequestException)ex, message);
            }
            else if(ex is RequiredFileNotFoundException)
            {
                result = BuildRequiredFileNotFoundExceptionErrorMessage((RequiredFileNotFoundException)ex, message);
            }
            else if(ex is VelretraIdStoreException)
            {
                result = BuildVelretraIdStoreExceptionErrorMessage((VelretraIdStoreException)ex, message);
            }
            else if(ex is AggregateException)
            {
                result = BuildAggregateExceptionErrorMessage((AggregateException)ex, message);
            }
            else
            {
                result = BuildExceptionErrorMessage(ex, message);
            }

            return result;
        }

        private string BuildExceptionErrorMessage(Exception ex, string message)
        {
            // Example with message "Upload failed": "Upload failed", a blank line, "Error: " plus
            // the exception message, an InnerError line only if an inner exception exists, then
            // "Version: " and the user agent.
            return (String.IsNullOrEmpty(message) ? "" : message + "\r\n\r\n")
                + "Error: " + ex.Message
                + (ex.InnerException != null ? "\r\nInnerError: " + ex.InnerException.Message : "")
                + "\r\nVersion: " + _userAgent
                + (message != "" ? "" : "\r\n\r\n" + ex.ToString());
        }

        private string BuildAggregateExceptionErrorMessage(AggregateException aex, string message)
        {
            // Only the first inner exception is shown, with the same message. Nested aggregates
            // unwrap again through BuildErrorMessage, and an aggregate with no inner exceptions
            // falls back to the generic format.
            if(aex.InnerExceptions.Count > 0)
            {
                return BuildErrorMessage(aex.InnerExceptions[0], message);
            }

            return BuildExceptionErrorMessage(aex, message);
        }

        private string BuildFailHttpStatusExceptionErrorMessage(FailHttpStatusException ex, string message)
        {
            var sb = new StringBuilder();
            if (!String.IsNullOrEmpty(message))
            {
                sb.AppendLine(message);
                sb.AppendLine("");
            }
            // The status code is printed as its number; for example, a 503 with reason Service
            // Unavailable gives the line "503 Service Unavailable".
            sb.AppendLine(((int)ex.StatusCode).ToString() + " " + ex.ReasonPhrase);
            // The response body is included only when it is non-empty.
            if (!String.IsNullOrEmpty(ex.Content))
            {
                sb.AppendLine(ex.Content);
            }
            sb.AppendLine("");
            sb.AppendLine(_userAgent);
            return sb.ToString();
        }

        private string BuildHttpRequestExceptionErrorMessage(HttpRequestException ex, string message)
        {
            var sb = new StringBuilder();
            if (!String.IsNullOrEmpty(message))
            {
                sb.AppendLine(message);
                sb.AppendLine("");
            }
            sb.AppendLine(ex.Message);
            if (ex.InnerException != null)
            {
                sb.AppendLine(ex.InnerException.Message);
            }
            sb.AppendLine("");
            sb.AppendLine(_userAgent);
            return sb.ToString();
        }

        private string BuildRequiredFileNotFoundExceptionErrorMessage(RequiredFileNotFoundException ex, string message)
        {
            // Only the file name part of FilePath is shown; for example, C:\app\tool.exe gives
            // "File not found : tool.exe", followed by the localized reinstall text.
            return (String.IsNullOrEmpty(message) ? "" : message + "\r\n\r\n")
                + "File not found : " + Path.GetFileName(ex.FilePath) + "\r\n"
                + Multilingual.Search(Multilingual.Key.ErrorRequiredFileNotFound) + "\r\n\r\n"
                + _userAgent;
        }

        private string BuildVelretraIdStoreExceptionErrorMessage(VelretraIdStoreException ex, string message)
        {
            // A null or empty message is replaced by the localized ID-store text, and the save
            // directory is labeled with the localized Save location string.
            return (String.IsNullOrEmpty(message) ? Multilingual.Search(Multilingual.Key.ErrorVelretraIdStoreFailed) : message)
                + "\r\n\r\n"
                + ex.Message
                + "\r\n" + Multilingual.Search(Multilingual.Key.SaveLocation) + ": " + ex.SaveDirectory
                + "\r\n" + _userAgent;
        }
    }
}
