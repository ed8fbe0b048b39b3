using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FenviBex.Data;
using FenviBex.Services.Aplicacao;

namespace FenviBex.Data;

public sealed class IfoodApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string Body { get; }
}
