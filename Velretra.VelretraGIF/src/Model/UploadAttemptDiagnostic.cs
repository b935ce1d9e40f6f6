/*
 * Holds diagnostics for one numbered upload attempt, with error details stored as text.
 */
namespace Velretra.VelretraGIF.Model;

public sealed record UploadAttemptDiagnostic(
    int AttemptNumber,
    bool UseIeProxyConfig,
    string ExceptionDetails,
    string HResultChain,
    string WebExceptionStatus,
    string SocketErrorCode);
