/*
 * Wraps the 99 Open Delivery HTTP API for a point-of-sale. RequestTokenAsync trades per-shop
 * credentials for a bearer token with a computed expiry. Every other call passes that token to
 * SendAsync, which builds the request on BaseUrl, turns non-success statuses into
 * NinetyNineApiException and returns parsed JSON or null. Polling fetches events of every listed
 * type since a given instant, and AcknowledgeAsync posts them back. The client stores no token, so
 * callers must request one first and pass it to each call.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace FenviBex.Data;

/// <summary>
/// Cliente HTTP da Open Delivery 99: OAuth por loja (ClientId/Secret — sem merchant-id no caminho, diferente do iFood),
/// polling de eventos e POST dos ACKs.
/// </summary>
public sealed class NinetyNineApiClient
{
    /// <summary>
    /// Read once when the type initializes; the environment variable overrides the default, and
    /// later changes to it are not seen.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("PDV_NINETYNINE_URL") ?? "https://openapi.99food.com/v4/opendelivery";

    /// <summary>
    /// Shared by all calls and never disposed here; its lifetime belongs to whoever injected it.
    /// </summary>
    private readonly HttpClient _http;

    public NinetyNineApiClient(HttpClient http)
    {
        _http = http;
    }

    // Todos os tipos de evento de pedido pedidos no polling.
    public static readonly string[] EventTypes =
    [
        "CREATED", "CONFIRMED", "READY_FOR_PICKUP", "DISPATCHED", "DELIVERED", "CONCLUDED",
        "CANCELLATION_REQUESTED", "CANCELLATION_REQUEST_DENIED", "CANCELLED",
        "ORDER_CANCELLATION_REQUEST", "CANCELLED_DENIED",
    ];

    /// <summary>
    /// Each entry pairs a cancellation code with the Portuguese label shown to the operator.
    /// </summary>
    public static readonly IfoodCancellationReason[] CancellationReasons =
    [
        new("UNAVAILABLE_ITEM", "Item indisponível"),
        new("RESTAURANT_WITHOUT_DELIVERY_PERSON", "Sem entregador disponível"),
        new("INTERNAL_DIFFICULTIES_OF_THE_RESTAURANT", "Dificuldades internas da loja"),
        new("OUTSIDE_DELIVERY_HOURS", "Fora do horário de entrega"),
        new("ORDER_OUTSIDE_THE_DELIVERY_AREA", "Endereço fora da área de entrega"),
        new("OUTDATED_MENU", "Cardápio desatualizado"),
        new("DUPLICATE_APPLICATION", "Pedido duplicado"),
        new("BLOCKED_CUSTOMER", "Cliente bloqueado"),
        new("RISK_AREA", "Área de risco"),
        new("DELIVERY_PROBLEM", "Problema na entrega"),
        new("SYSTEMIC_ISSUES", "Problema no sistema"),
    ];

    // ----------------------------------------------------------- TOKEN

    /// <summary>
    /// OAuth por loja: client_id = AppId_shopId, client_secret = a Secret gerada por loja.
    /// </summary>
    public async Task<NinetyNineToken> RequestTokenAsync(string appId, string shopId, string secret, CancellationToken ct)
    {
        // client_id joins app and shop ids with an underscore, so appId "A1" and shopId "77" give
        // "A1_77".
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = appId + "_" + shopId,
            ["client_secret"] = secret,
            ["grant_type"] = "client_credentials",
        });

        // Posts directly rather than through SendAsync, because there is no bearer token yet and
        // the body is form-encoded instead of JSON.
        using var response = await _http.PostAsync(BaseUrl + "/oauth/token", form, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        // The body is read before the status check so the exception carries the server's error
        // text.
        if (!response.IsSuccessStatusCode)
            throw new NinetyNineApiException(response.StatusCode, json);

        // A blank body is parsed as "{}", so a missing token ends in the explicit exception below
        // rather than a JsonException.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var access = IfoodApiClient.Str(doc.RootElement, "access_token");
        if (access.Length == 0)
            throw new NinetyNineApiException(response.StatusCode, "Resposta sem access_token.");

        // A missing, zero or negative expires_in falls back to 3600 seconds; expires_in 7200
        // received at 10:00 gives an expiry of 12:00.
        var expiresIn = IfoodApiClient.Num(doc.RootElement, "expires_in") ?? 3600m;
        return new NinetyNineToken(access, DateTimeOffset.Now.AddSeconds(expiresIn > 0 ? (double)expiresIn : 3600));
    }

    // -------------------------------------------------------- POLLING

    public async Task<List<JsonElement>> PollAsync(string token, DateTimeOffset fromTime, CancellationToken ct)
    {
        // Repeats eventType once per EventTypes entry. fromTime is converted to UTC at second
        // precision with a literal Z, so 12:30:05 at -03:00 becomes 15:30:05Z, and is then
        // escaped.
        var query = string.Join("&", EventTypes.Select(t => "eventType=" + t))
            + "&fromTime=" + Uri.EscapeDataString(fromTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));

        using var doc = await SendAsync(HttpMethod.Get, "/v1/events:polling?" + query, token, null, ct);
        // A 204 response, an empty body or a non-array root all yield an empty list.
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Array)
            return [];

        // Clone is required because the elements belong to doc, which is disposed when the method
        // returns.
        return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
    }

    /// <summary>
    /// POST /v1/events/acknowledgment com o array exato [{id, externalEventId, completedAt}].
    /// </summary>
    public async Task AcknowledgeAsync(string token, IReadOnlyCollection<(string id, string externalEventId, string completedAt)> events, CancellationToken ct)
    {
        // An empty batch returns without any network call.
        if (events.Count == 0) return;

        // DistinctBy keeps the first entry for each id. The serializer keeps the anonymous
        // property names exactly as written.
        var body = JsonSerializer.Serialize(events
            .DistinctBy(e => e.id) // dedup se a 99 repetir um id no mesmo batch
            .Select(e => new
            {
                id = e.id,
                externalEventId = e.externalEventId,
                completedAt = e.completedAt,
            }));

        // The response body is discarded; error statuses still throw from SendAsync.
        using var _ = await SendAsync(HttpMethod.Post, "/v1/events/acknowledgment", token, body, ct);
    }

    // ------------------------------------------------------- PEDIDOS

    public async Task<JsonElement?> GetOrderAsync(string token, string orderId, CancellationToken ct)
    {
        // A 404 becomes null and every other error status propagates. A 204 or empty body also
        // yields null, so null does not tell these cases apart.
        try
        {
            using var doc = await SendAsync(HttpMethod.Get, "/v1/orders/" + Uri.EscapeDataString(orderId), token, null, ct);
            return doc?.RootElement.Clone();
        }
        catch (NinetyNineApiException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public Task ConfirmAsync(string token, string orderId, DateTimeOffset createdAt, string externalCode, CancellationToken ct)
    {
        // Same UTC second-precision format as the polling fromTime.
        var stamp = createdAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        var body = JsonSerializer.Serialize(new { orderCreatedAt = stamp, externalCode, defaultMessage = "Confirmado no PDV" });
        return ActionAsync(token, orderId, "confirm", body, ct);
    }

    public Task ReadyForPickupAsync(string token, string orderId, CancellationToken ct)
        => ActionAsync(token, orderId, "readyForPickup", null, ct);

    public Task DispatchAsync(string token, string orderId, CancellationToken ct)
        => ActionAsync(token, orderId, "dispatch", null, ct);

    public Task DeliveredAsync(string token, string orderId, CancellationToken ct)
        => ActionAsync(token, orderId, "delivered", null, ct);

    /// <summary>Retirada em loja — fechamento sem delivery.</summary>
    public Task PickedUpAsync(string token, string orderId, CancellationToken ct)
        => ActionAsync(token, orderId, "pickedUp", null, ct);

    /// <summary>Valida o código do cliente na entrega/retirada.</summary>
    public async Task ValidateCodeAsync(string token, string orderId, string deliveryCode, CancellationToken ct)
    {
        // The delivery code goes escaped in the query string, and no body is sent.
        using var _ = await SendAsync(HttpMethod.Post,
            "/v1/orders/" + Uri.EscapeDataString(orderId) + "/validateCode?deliveryCode=" + Uri.EscapeDataString(deliveryCode),
            token, null, ct);
    }

    public Task RequestCancellationAsync(string token, string orderId, string code, string reason, CancellationToken ct)
    {
        // initiator is always sent as MANUAL.
        var body = JsonSerializer.Serialize(new { reason, cancellationCode = code, initiator = "MANUAL" });
        return ActionAsync(token, orderId, "requestCancellation", body, ct);
    }

    /// <summary>Aceita o pedido de cancelamento do cliente.</summary>
    public Task AcceptCancellationAsync(string token, string orderId, CancellationToken ct)
        => ActionAsync(token, orderId, "acceptCancellation", null, ct);

    public Task DenyCancellationAsync(string token, string orderId, string code, string reason, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { reason, cancellationCode = code });
        return ActionAsync(token, orderId, "denyCancellation", body, ct);
    }

    // ----------------------------------------------------- INTERNOS

    private async Task ActionAsync(string token, string orderId, string action, string? body, CancellationToken ct)
    {
        // Only orderId is escaped; action is inserted verbatim, which works because callers pass
        // only fixed action names.
        using var _ = await SendAsync(HttpMethod.Post, "/v1/orders/" + Uri.EscapeDataString(orderId) + "/" + action, token, body, ct);
    }

    /// <summary>
    /// Envia a requisição e devolve o JSON (ou null em 204 / corpo vazio). Status de erro
    /// vira <see cref="NinetyNineApiException"/>.
    /// </summary>
    private async Task<JsonDocument?> SendAsync(HttpMethod method, string path, string token, string? jsonBody, CancellationToken ct)
    {
        // path is appended to BaseUrl as-is, so it must begin with "/".
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8);
            // Replaces the text/plain default that StringContent sets, so the header carries no
            // charset parameter.
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }

        using var response = await _http.SendAsync(request, ct);

        // A 204 returns before the body is read.
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;

        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new NinetyNineApiException(response.StatusCode, text);

        // The caller owns the returned document and must dispose it; every caller here does so
        // with using.
        return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
    }
}
