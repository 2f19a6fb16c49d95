using System;
using System.Net;

namespace MineLia.System.Exceptions;

/// <summary>
/// Thrown when the cloud returns a non-success HTTP status.
/// Carries a human-readable message so callers can surface it directly,
/// along with the original <see cref="StatusCode"/> when known.
/// </summary>
public class CloudHttpException : Exception
{
    /// <summary>
    /// Null when the status was not known, for example when this was built from an inner exception.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    public CloudHttpException(string message, HttpStatusCode? statusCode = null) : base(message)
    {
        StatusCode = statusCode;
    }

    public CloudHttpException(string message, Exception innerException) : base(message, innerException) { }
}
