using System.Net;

namespace NorsaTia.Infrastructure.Exceptions;

/// <inheritdoc />
public class IdentityException : Exception
{
    /// <summary>
    /// Errors may be null, so callers must check ErrorMessages before enumerating. Status defaults
    /// to 500.
    /// </summary>
    public IdentityException(string message, List<string>? errors = default, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        : base(message)
    {
        ErrorMessages = errors;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Additional error messages
    /// </summary>
    public List<string>? ErrorMessages { get; }

    /// <summary>
    /// Category of Exception
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}
