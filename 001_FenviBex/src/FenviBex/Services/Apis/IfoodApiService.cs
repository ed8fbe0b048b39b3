/*
 * Wraps a failed iFood HTTP response as an exception, keeping the status code and raw response
 * body for callers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FenviBex.Data;

namespace FenviBex.Data;

public sealed class IfoodApiException : Exception
{
    public IfoodApiException(HttpStatusCode status, string body) : base($"iFood respondeu {(int)status}: {body}")
    {
        Status = status;
        Body = body;
    }

    public HttpStatusCode Status { get; }
    public string Body { get; }
}
