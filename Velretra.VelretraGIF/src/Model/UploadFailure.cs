/*
 * A closed set of upload failure kinds, each carrying only its own detail.
 */
using System.Net;

namespace Velretra.VelretraGIF.Model;

public abstract record UploadFailure
{
    /// <summary>
    /// The private constructor keeps the nested records as the only subtypes.
    /// </summary>
    private UploadFailure() { }

    public sealed record ConnectionFailed : UploadFailure;

    public sealed record TimedOut : UploadFailure;

    public sealed record HttpStatus(HttpStatusCode StatusCode) : UploadFailure;

    public sealed record Unexpected(string ExceptionDetails) : UploadFailure;
}
