using System.Net.Http.Headers;

namespace FenviBex.Sync;

/// <summary>O token do terminal, gerado na retaguarda, vai em cada chamada como Bearer.</summary>
public static class PdvSyncAuthentication
{
    public static void Apply(HttpRequestHeaders headers, string token)
    {
        if (!string.IsNullOrWhiteSpace(token))
            headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
    }
}
