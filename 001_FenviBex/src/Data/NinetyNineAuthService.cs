/*
 * Declares supporting types for an HTTP API client: an exception carrying the response status and
 * body, a key-based secret store abstraction, an adapter over MAUI SecureStorage, and an access
 * token record with its expiry. ClearAll removes every SecureStorage entry, not only keys written
 * through this adapter.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviBex.Data;

public sealed class NinetyNineApiException : Exception
{
    public NinetyNineApiException(HttpStatusCode status, string body) : base($"99Food respondeu {(int)status}: {body}")
    {
        Status = status;
        Body = body;
    }

    public HttpStatusCode Status { get; }
    public string Body { get; } = "";
}

public interface ISecretVault
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}

/// <summary>Adapter do SecureStorage do MAUI para os serviços testáveis.</summary>
public sealed class MauiSecretVault : ISecretVault
{
    public Task<string?> GetAsync(string key) => Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(key);
    public Task SetAsync(string key, string value) => Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(key, value);
    public static void ClearAll() => Microsoft.Maui.Storage.SecureStorage.Default.RemoveAll();
}

public sealed record NinetyNineToken(string AccessToken, DateTimeOffset ExpiresAt);
