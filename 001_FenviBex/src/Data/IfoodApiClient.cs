/*
 * Wraps the store's delivery-platform HTTP API: OAuth device-style login and token refresh,
 * merchant listing, catalog edits and batch updates, event polling and acknowledgment, order
 * actions, store status and interruptions. The two token calls post form data through ReadAsync
 * without a bearer header. Every other call passes a caller-supplied access token into SendAsync,
 * which adds the header, turns non-success replies into IfoodApiException and returns null for 204
 * or blank bodies. Public methods then read fields through the tolerant Str and Num helpers, so
 * missing or oddly typed fields become empty strings, zero or null instead of exceptions. No token
 * or catalog id is cached; each call stands alone.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FenviBex.Data;

/// <summary>Cliente fino da API pública de pedidos do iFood. Qualquer transporte — uma requisição HTTP só, sem nada aberto.</summary>
public sealed class IfoodApiClient
{
    /// <summary>
    /// Read once, when the type is first used; changing the environment variable afterwards has no
    /// effect on this process.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("PDV_IFOOD_URL") ?? "https://merchant-api.ifood.com.br";

    /// <summary>
    /// Supplied by the caller and never disposed here, so its lifetime and default settings belong
    /// to whoever built it.
    /// </summary>
    private readonly HttpClient http;

    public IfoodApiClient(HttpClient http) => this.http = http;

    public async Task<IfoodUserCode> RequestUserCodeAsync(string clientId, CancellationToken ct)
    {
        // Posts only the client id as form data, with no bearer header. A failed reply is thrown
        // by ReadAsync with the response body as the message.
        using var response = await this.http.PostAsync(BaseUrl + "/authentication/v1.0/oauth/userCode",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["clientId"] = clientId }), ct);
        using var doc = await ReadAsync(response, ct);
        var e = doc.RootElement;
        // A missing, non-numeric or non-positive expiresIn falls back to 600 seconds. For example,
        // expiresIn 0 gives an expiry ten minutes from now.
        var expiresIn = Num(e, "expiresIn") ?? 0m;
        // Missing string fields come back as empty strings, so callers must check the user code
        // and verifier themselves.
        return new IfoodUserCode(Str(e, "userCode"), Str(e, "authorizationCodeVerifier"), Str(e, "verificationUrl"),
            Str(e, "verificationUrlComplete"), DateTimeOffset.Now.AddSeconds(expiresIn > 0 ? (double)expiresIn : 600));
    }

    /// <summary>
    /// The current refresh token passed on is empty. If the reply has no refreshToken, the
    /// resulting IfoodToken carries an empty refresh token.
    /// </summary>
    public Task<IfoodToken> ExchangeAuthorizationCodeAsync(string clientId, string clientSecret, string authorizationCode, string verifier, CancellationToken ct) =>
        this.TokenAsync(new Dictionary<string, string>
        {
            ["grantType"] = "authorization_code", ["clientId"] = clientId, ["clientSecret"] = clientSecret,
            ["authorizationCode"] = authorizationCode, ["authorizationCodeVerifier"] = verifier,
        }, "", ct);

    /// <summary>
    /// The old refresh token is passed through so it survives when the server does not rotate it.
    /// </summary>
    public Task<IfoodToken> RefreshAsync(string clientId, string clientSecret, string refreshToken, CancellationToken ct) =>
        this.TokenAsync(new Dictionary<string, string>
        {
            ["grantType"] = "refresh_token", ["clientId"] = clientId, ["clientSecret"] = clientSecret, ["refreshToken"] = refreshToken,
        }, refreshToken, ct);

    /// <summary>
    /// Shared by both grant types: posts the form, requires a non-empty accessToken, and defaults
    /// the lifetime to 3600 seconds when expiresIn is absent or non-positive.
    /// </summary>
    private async Task<IfoodToken> TokenAsync(Dictionary<string, string> form, string currentRefresh, CancellationToken ct)
    {
        using var response = await this.http.PostAsync(BaseUrl + "/authentication/v1.0/oauth/token", new FormUrlEncodedContent(form), ct);
        using var doc = await ReadAsync(response, ct);
        var e = doc.RootElement;
        var access = Str(e, "accessToken");
        // The reply status, often 200, is attached so callers can tell a malformed success from an
        // HTTP failure.
        if (access.Length == 0) throw new IfoodApiException(response.StatusCode, "Resposta sem accessToken.");
        var expiresIn = Num(e, "expiresIn") ?? 0m;
        var refresh = Str(e, "refreshToken");
        // Keeps currentRefresh when the reply omits refreshToken. For example, a refresh reply
        // with only accessToken and expiresIn 7200 keeps the old refresh token and expires two
        // hours from now.
        return new IfoodToken(access, refresh.Length > 0 ? refresh : currentRefresh,
            DateTimeOffset.Now.AddSeconds(expiresIn > 0 ? (double)expiresIn : 3600));
    }

    public async Task<List<IfoodMerchant>> ListMerchantsAsync(string token, CancellationToken ct)
    {
        // A 204 or blank body yields a null document and therefore an empty list.
        using var doc = await this.SendAsync(HttpMethod.Get, "/merchant/v1.0/merchants", token, null, null, ct);
        var result = new List<IfoodMerchant>();
        if (doc is not null && doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in doc.RootElement.EnumerateArray())
            {
                var id = Str(m, "id");
                // Entries without an id are skipped rather than failing the whole list.
                if (id.Length == 0) continue;
                // Falls back to corporateName when name is missing or empty. When both are absent,
                // the merchant name is an empty string.
                result.Add(new IfoodMerchant(id, Str(m, "name") is { Length: > 0 } name ? name : Str(m, "corporateName")));
            }
        }
        return result;
    }

    /// <summary>
    /// Escapes only the merchant id. The rest is appended verbatim, so callers must escape any ids
    /// inside it.
    /// </summary>
    private static string CatalogPath(string merchantId, string rest) =>
        "/catalog/v2.0/merchants/" + Uri.EscapeDataString(merchantId) + rest;

    /// <summary>
    /// O catálogo da loja: o de contexto DEFAULT ou, na falta dele, o primeiro da lista.
    /// </summary>
    public async Task<string> GetCatalogIdAsync(string token, string merchantId, CancellationToken ct)
    {
        // Returns an empty list when the reply is not a JSON array, including a 204.
        using var doc = await this.SendAsync(HttpMethod.Get, CatalogPath(merchantId, "/catalogs"), token, null, null, ct);
        var catalogs = doc is { RootElement.ValueKind: JsonValueKind.Array } ? doc.RootElement.EnumerateArray().ToList() : [];
        // Takes the first catalog whose context array contains DEFAULT, compared without regard to
        // case.
        var pick = catalogs.FirstOrDefault(c => c.TryGetProperty("context", out var ctx) && ctx.ValueKind == JsonValueKind.Array &&
            ctx.EnumerateArray().Any(x => string.Equals(x.GetString(), "DEFAULT", StringComparison.OrdinalIgnoreCase)));
        // When nothing matched, pick is the default JsonElement with kind Undefined, so the first
        // catalog is used. If the list is empty, Str returns "" and the method throws.
        var id = Str(pick.ValueKind == JsonValueKind.Object ? pick : catalogs.FirstOrDefault(), "catalogId");
        // NotFound is used as the status even though the HTTP reply itself succeeded.
        return id.Length > 0 ? id : throw new IfoodApiException(HttpStatusCode.NotFound, "Nenhum catálogo encontrado para a loja no iFood.");
    }

    /// <summary>Caminho das categorias do catálogo da loja (/catalogs/{catalogId}/categories).</summary>
    private async Task<string> CategoriesPathAsync(string token, string merchantId, CancellationToken ct) =>
        $"/catalogs/{Uri.EscapeDataString(await this.GetCatalogIdAsync(token, merchantId, ct))}/categories";

    /// <summary>
    /// Makes two requests: one for the catalog id through CategoriesPathAsync, then one for the
    /// categories with their items.
    /// </summary>
    public async Task<List<IfoodRemoteCategory>> ListCategoriesWithItemsAsync(string token, string merchantId, CancellationToken ct)
    {
        // Both spellings of the include-items flag are sent in one query string.
        var path = await this.CategoriesPathAsync(token, merchantId, ct) + "?includeItems=true&include_items=true";
        using var doc = await this.SendAsync(HttpMethod.Get, CatalogPath(merchantId, path), token, null, null, ct);
        // The reply may be a bare array or an object with a categories array. Anything else, or a
        // null document, gives an empty result.
        var categories = doc?.RootElement;
        if (categories is { ValueKind: not JsonValueKind.Array })
        {
            categories = categories is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty("categories", out var list) ? list : null;
        }
        var result = new List<IfoodRemoteCategory>();
        if (categories is not { ValueKind: JsonValueKind.Array }) return result;
        foreach (var cat in categories.Value.EnumerateArray())
        {
            var items = new List<IfoodRemoteItem>();
            if (cat.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in list.EnumerateArray())
                {
                    var id = Str(it, "id");
                    // Items without an id are dropped. A category whose items are all dropped is
                    // still returned with an empty list.
                    if (id.Length == 0) continue;
                    var name = Str(it, "name");
                    // With no item name, the first product's name is used. If that is missing too,
                    // the name stays empty.
                    if (name.Length == 0 && it.TryGetProperty("products", out var pr) && pr.ValueKind == JsonValueKind.Array && pr.GetArrayLength() > 0)
                        name = Str(pr[0], "name");
                    // Price is read from price.value when price is an object, otherwise from price
                    // as a number or numeric string, and defaults to 0.
                    var price = it.TryGetProperty("price", out var pv) && pv.ValueKind == JsonValueKind.Object
                        ? Num(pv, "value") ?? 0m : Num(it, "price") ?? 0m;
                    // Each item also records its category name, so the flattened items keep their
                    // grouping.
                    items.Add(new IfoodRemoteItem(id, name, Str(it, "externalCode"), price, Str(it, "status"), Str(cat, "name")));
                }
            }
            // Categories are added even without an items array, giving an empty item list.
            result.Add(new IfoodRemoteCategory(Str(cat, "id"), Str(cat, "name"), items));
        }
        return result;
    }

    /// <summary>
    /// Resolves the catalog first, which costs an extra GET, then creates an available DEFAULT-type
    /// category with the given name.
    /// </summary>
    public async Task<string> CreateCategoryAsync(string token, string merchantId, string name, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { name, status = "AVAILABLE", type = "DEFAULT" });
        using var doc = await this.SendAsync(HttpMethod.Post, CatalogPath(merchantId, await this.CategoriesPathAsync(token, merchantId, ct)), token, body, null, ct);
        var id = doc is null ? "" : Str(doc.RootElement, "id");
        // A 204 or a reply without id throws with status OK, because the HTTP call itself
        // succeeded.
        return id.Length > 0 ? id : throw new IfoodApiException(HttpStatusCode.OK, "Resposta sem o id da categoria.");
    }

    /// <summary>
    /// The payload is sent as JSON unchanged and the reply is ignored. Only a non-success status
    /// surfaces, as an exception.
    /// </summary>
    public async Task PutItemAsync(string token, string merchantId, string payload, CancellationToken ct)
    {
        using var discard = await this.SendAsync(HttpMethod.Put, CatalogPath(merchantId, "/items"), token, payload, null, ct);
    }

    /// <summary>Atualiza o externalCode de um item do catálogo do iFood.</summary>
    public async Task PatchItemExternalCodeAsync(string token, string merchantId, string itemId, string externalCode, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { itemId, externalCode });
        // PATCH is built by name. The reply is disposed unread.
        using var discard = await this.SendAsync(new HttpMethod("PATCH"), CatalogPath(merchantId, "/items/externalCode"), token, body, null, ct);
    }

    /// <summary>Preço de vários itens num lote; devolve o batchId.</summary>
    public Task<string> PatchPricesAsync(string token, string merchantId, IEnumerable<(string ItemId, decimal Price)> prices, CancellationToken ct) =>
        this.BatchAsync(token, merchantId, "/products/price", prices.Select(p => (object)new { itemId = p.ItemId, price = new { value = p.Price }, itemType = new[] { "ITEM" } }), ct);

    /// <summary>
    /// Same batch shape as price updates, with the status as AVAILABLE or UNAVAILABLE. For example,
    /// ("x", false) becomes {"itemId":"x","status":"UNAVAILABLE","itemType":["ITEM"]}.
    /// </summary>
    public Task<string> PatchStatusAsync(string token, string merchantId, IEnumerable<(string ItemId, bool Available)> items, CancellationToken ct) =>
        this.BatchAsync(token, merchantId, "/products/status",
            items.Select(s => (object)new { itemId = s.ItemId, status = s.Available ? "AVAILABLE" : "UNAVAILABLE", itemType = new[] { "ITEM" } }), ct);

    /// <summary>Devolve o batchId na hora: o iFood processa o lote de forma assíncrona — a consistência
    /// só aparece num GET desse batch depois. `path` é o recurso do lote (preço ou status).</summary>
    private async Task<string> BatchAsync(string token, string merchantId, string path, IEnumerable<object> body, CancellationToken ct)
    {
        // The sequence is materialized and serialized as one JSON array. An empty input still
        // sends "[]".
        using var doc = await this.SendAsync(new HttpMethod("PATCH"), CatalogPath(merchantId, path), token, JsonSerializer.Serialize(body.ToList()), null, ct);
        // Returns "" when the reply is 204, blank or lacks batchId. Callers cannot then poll
        // GetBatchAsync for that batch.
        return doc is null ? "" : Str(doc.RootElement, "batchId");
    }

    /// <summary>Status de um batch de preço/status — (concluído, ids que falharam). Lê `batchStatus` e, na falta
    /// dele, `status`; cada resultado que não traz `result: "SUCCESS"` conta como falha.</summary>
    public async Task<(bool Completed, List<string> FailedIds)> GetBatchAsync(string token, string merchantId, string batchId, CancellationToken ct)
    {
        // A 204 or blank reply reports the batch as not completed with no failures.
        using var doc = await this.SendAsync(HttpMethod.Get, CatalogPath(merchantId, $"/batch/{Uri.EscapeDataString(batchId)}"), token, null, null, ct);
        if (doc is null) return (false, new List<string>());
        var root = doc.RootElement;
        // Prefers batchStatus and uses status only when batchStatus is missing or empty.
        var bs = Str(root, "batchStatus") is { Length: > 0 } batchStatus ? batchStatus : Str(root, "status");
        var failed = new List<string>();
        if (root.TryGetProperty("results", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // Any result other than SUCCESS, including a missing field, counts as failed. A
                // failure without resourceId adds an empty string.
                if (!Str(item, "result").Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    failed.Add(Str(item, "resourceId"));
            }
        }
        // Only COMPLETED, in any case, counts as done. Completed can be true while FailedIds is
        // non-empty.
        return (bs.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase), failed);
    }

    /// <summary>
    /// The data URL goes in the JSON body. The returned imagePath is "" when the reply lacks it.
    /// </summary>
    public async Task<string> UploadImageAsync(string token, string merchantId, string dataUrl, CancellationToken ct)
    {
        using var doc = await this.SendAsync(HttpMethod.Post, CatalogPath(merchantId, "/image/upload"), token,
            JsonSerializer.Serialize(new { image = dataUrl }), null, ct);
        return doc is null ? "" : Str(doc.RootElement, "imagePath");
    }

    public async Task<List<JsonElement>> PollAsync(string token, string merchantId, CancellationToken ct)
    {
        // The merchant filter header is sent only when a merchant id is given. An empty id polls
        // without it.
        using var doc = await this.SendAsync(HttpMethod.Get, "/events/v1.0/events:polling", token, null,
            merchantId.Length > 0 ? new Dictionary<string, string> { ["x-polling-merchants"] = merchantId } : null, ct);
        // Each event is cloned because the document is disposed when the method returns, and
        // elements of a disposed JsonDocument cannot be read. A 204 yields an empty list.
        return doc is { RootElement.ValueKind: JsonValueKind.Array }
            ? doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList()
            : [];
    }

    public async Task AcknowledgeAsync(string token, IReadOnlyCollection<string> eventIds, CancellationToken ct)
    {
        // Returns without a request for an empty collection.
        if (eventIds.Count == 0) return;
        // Duplicates are removed before building the body. For example, ["a","a","b"] is sent as
        // [{"id":"a"},{"id":"b"}].
        var body = JsonSerializer.Serialize(eventIds.Distinct().Select(id => new { id }));
        using var discard = await this.SendAsync(HttpMethod.Post, "/events/v1.0/events/acknowledgment", token, body, null, ct);
    }

    /// <summary>Snapshot atual do pedido. 404 = não existe no iFood — volta null.</summary>
    public async Task<JsonElement?> GetOrderAsync(string token, string orderId, CancellationToken ct)
    {
        try
        {
            // A blank or 204 reply also yields null, the same as a 404.
            using var doc = await this.SendAsync(HttpMethod.Get, $"/order/v1.0/orders/{Uri.EscapeDataString(orderId)}", token, null, null, ct);
            // Cloned so the returned element outlives the disposed document.
            return doc?.RootElement.Clone();
        }
        catch (IfoodApiException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// These four order actions differ only in the path segment, and each sends an empty JSON body.
    /// </summary>
    public Task ConfirmAsync(string token, string orderId, CancellationToken ct) => this.ActionAsync(token, orderId, "confirm", null, ct);
    public Task StartPreparationAsync(string token, string orderId, CancellationToken ct) => this.ActionAsync(token, orderId, "startPreparation", null, ct);
    public Task ReadyToPickupAsync(string token, string orderId, CancellationToken ct) => this.ActionAsync(token, orderId, "readyToPickup", null, ct);
    public Task DispatchAsync(string token, string orderId, CancellationToken ct) => this.ActionAsync(token, orderId, "dispatch", null, ct);
    /// <summary>
    /// The body carries the reason's description and code, taken from a value that
    /// CancellationReasonsAsync usually supplies.
    /// </summary>
    public Task RequestCancellationAsync(string token, string orderId, IfoodCancellationReason reason, CancellationToken ct) =>
        this.ActionAsync(token, orderId, "requestCancellation", JsonSerializer.Serialize(new { reason = reason.Description, cancellationCode = reason.Code }), ct);

    /// <summary>Motivos de cancelamento aceitos pelo iFood para o pedido (lista direta ou dentro de `reasons`).</summary>
    public async Task<List<IfoodCancellationReason>> CancellationReasonsAsync(string token, string orderId, CancellationToken ct)
    {
        using var doc = await this.SendAsync(HttpMethod.Get, $"/order/v1.0/orders/{Uri.EscapeDataString(orderId)}/cancellationReasons", token, null, null, ct);
        var root = doc?.RootElement;
        // An object with a reasons property is unwrapped. An object without it stays an object and
        // yields an empty list.
        if (root is { ValueKind: not JsonValueKind.Array } && root is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("reasons", out var reasons))
            root = reasons;
        var result = new List<IfoodCancellationReason>();
        if (root is { ValueKind: JsonValueKind.Array })
        {
            foreach (var e in root.Value.EnumerateArray())
            {
                // Uses code, falling back to cancelCodeId. Entries with neither are skipped, so
                // the list holds only usable codes.
                var code = Str(e, "code") is { Length: > 0 } c ? c : Str(e, "cancelCodeId");
                if (code.Length > 0) result.Add(new IfoodCancellationReason(code, Str(e, "description")));
            }
        }
        return result;
    }

    /// <summary>
    /// Disponibilidade final da loja aberta para entrega. O payload de merchant/status pode conter várias
    /// operações e validações, por isso aqui se decide apenas se a loja pode aceitar novos pedidos.
    /// </summary>
    public async Task<IfoodStoreStatus> GetStoreStatusAsync(string token, string merchantId, CancellationToken ct)
    {
        using var doc = await this.SendAsync(
            HttpMethod.Get,
            $"/merchant/v1.0/merchants/{Uri.EscapeDataString(merchantId)}/status",
            token,
            null,
            null,
            ct);
        // A 204 passes null, which ParseStoreStatus treats as closed with no reasons.
        return ParseStoreStatus(doc?.RootElement);
    }

    /// <summary>
    /// Internal and static so it can be exercised without HTTP.
    /// </summary>
    internal static IfoodStoreStatus ParseStoreStatus(JsonElement? root)
    {
        // Accepts an array of statuses or a single status object. Anything else becomes an empty
        // list, so the store is reported closed.
        List<JsonElement> statuses = root is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().ToList()
            : root is { ValueKind: JsonValueKind.Object } item
                ? [item]
                : [];

        // Várias integrações podem reportar operações diferentes. Para o PDV, a operação de
        // entrega é a única que decide se um pedido delivery pode ser recebido.
        var delivery = statuses
            .Where(s => Str(s, "operation").Equals("delivery", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Non-delivery operations count only when no delivery entry exists at all.
        if (delivery.Count > 0) statuses = delivery;

        // The store counts as open when at least one remaining status is open.
        var open = statuses.Any(IsOpenAvailableState);
        var reasons = new List<string>();
        // Only statuses that agree with the verdict give reasons. When the store is open, the
        // notes of closed operations are left out. When it is closed, every status contributes.
        foreach (var status in statuses.Where(s => IsOpenAvailableState(s) == open))
        {
            reasons.Add(MessageText(status));
            if (status.TryGetProperty("validations", out var validations) && validations.ValueKind == JsonValueKind.Array)
            {
                // Validations in state OK are ignored. The others add their message text, or their
                // code when there is no message.
                foreach (var validation in validations.EnumerateArray()
                    .Where(v => !Str(v, "state").Equals("OK", StringComparison.OrdinalIgnoreCase)))
                {
                    var message = MessageText(validation);
                    reasons.Add(message.Length > 0 ? message : Str(validation, "code"));
                }
            }
        }
        // Empty and duplicate reasons are removed and the rest are joined with " · ". The raw JSON
        // is kept, and is "" for a null root.
        return new IfoodStoreStatus(open, string.Join(" · ", reasons.Where(x => x.Length > 0).Distinct()), root?.GetRawText() ?? "");
    }

    private static string MessageText(JsonElement e)
    {
        // A message that is absent or not an object gives no text.
        if (!e.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) return "";
        return string.Join(" · ", new[]
        {
            Str(message, "title"),
            Str(message, "subtitle"),
            Str(message, "description"),
        }.Where(x => x.Length > 0));
    }

    /// <summary>
    /// Requires available to be JSON true, so a string "true" does not count. A missing state
    /// passes, which means {"available":true} counts as open.
    /// </summary>
    internal static bool IsOpenAvailableState(JsonElement status)
    {
        var isAvailable = status.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.True;
        var state = Str(status, "state").ToUpperInvariant();
        // For example, available true with state WARNING is open, but with state CLOSED it is not.
        return isAvailable && state is not ("CLOSED" or "ERROR");
    }

    /// <summary>
    /// IDs das interrupções da loja vigentes agora (ou que começam no próximo minuto).
    /// </summary>
    public async Task<List<string>> ListActiveInterruptionsAsync(string token, string merchantId, CancellationToken ct)
    {
        using var doc = await this.SendAsync(HttpMethod.Get,
            $"/merchant/v1.0/merchants/{Uri.EscapeDataString(merchantId)}/interruptions", token, null, null, ct);
        var ids = new List<string>();
        // A 204 or a non-array reply gives no interruptions.
        if (doc is not { RootElement.ValueKind: JsonValueKind.Array }) return ids;
        var now = DateTimeOffset.Now;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            // A missing or unparseable end counts as open-ended, and a missing start counts as
            // already begun.
            var end = DateTimeOffset.TryParse(Str(e, "end"), out var parsedEnd) ? parsedEnd : DateTimeOffset.MaxValue;
            var start = DateTimeOffset.TryParse(Str(e, "start"), out var parsedStart) ? parsedStart : DateTimeOffset.MinValue;
            var id = Str(e, "id");
            // Keeps interruptions that start no later than one minute from now and end after now.
            // At 10:00, one from 10:00:30 to 11:00 is kept and one starting at 10:02 is not.
            if (id.Length > 0 && start <= now.AddMinutes(1) && end > now) ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Cria uma interrupção da loja, de agora até `end`.
    /// </summary>
    public async Task CreateInterruptionAsync(string token, string merchantId, string description, DateTimeOffset end, CancellationToken ct)
    {
        // The id is a fresh GUID, so repeated calls create separate interruptions.
        var body = JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid().ToString(),
            description,
            start = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
            end = end.ToString("yyyy-MM-ddTHH:mm:ssK"),
        });
        // The reply is disposed without being read.
        using var doc = await this.SendAsync(HttpMethod.Post,
            $"/merchant/v1.0/merchants/{Uri.EscapeDataString(merchantId)}/interruptions", token, body, null, ct);
    }

    /// <summary>
    /// Both ids are escaped into the path. A failed delete throws.
    /// </summary>
    public async Task DeleteInterruptionAsync(string token, string merchantId, string interruptionId, CancellationToken ct)
    {
        using var discard = await this.SendAsync(HttpMethod.Delete,
            $"/merchant/v1.0/merchants/{Uri.EscapeDataString(merchantId)}/interruptions/{Uri.EscapeDataString(interruptionId)}",
            token, null, null, ct);
    }

    // ---- Primitivos ------------------------------------------------------

    /// <summary>Executa a ação do pedido. Corpo nulo vai como corpo vazio.</summary>
    private async Task ActionAsync(string token, string orderId, string action, string? body, CancellationToken ct)
    {
        // Sending "" instead of null still attaches JSON content, so every order action posts an
        // empty application/json body.
        using var discard = await this.SendAsync(HttpMethod.Post, $"/order/v1.0/orders/{Uri.EscapeDataString(orderId)}/{action}", token, body ?? "", null, ct);
    }

    /// <summary>
    /// Callers own the returned document and must dispose it. Null means a 204 or a blank success
    /// body.
    /// </summary>
    private async Task<JsonDocument?> SendAsync(HttpMethod method, string path, string token, string? jsonBody, Dictionary<string, string>? headers, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        // Every call through here carries the bearer token. The token endpoints avoid this path
        // and use ReadAsync instead.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (headers != null)
        {
            // Extra headers skip validation, so values are sent as given.
            foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        }
        if (jsonBody != null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8);
            // Set explicitly to application/json, replacing the text/plain type StringContent
            // would otherwise carry.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        using var response = await this.http.SendAsync(request, ct);
        // Returns before reading the body, so a 204 never reaches JSON parsing.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        var text = await response.Content.ReadAsStringAsync(ct);
        // The raw error body becomes the exception message together with the status.
        if (!response.IsSuccessStatusCode) throw new IfoodApiException(response.StatusCode, text);
        // Invalid JSON in a success reply throws a JsonException from Parse.
        return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
    }

    /// <summary>
    /// Unlike SendAsync, this never returns null: a blank success body is parsed as "{}" so field
    /// lookups simply come back empty.
    /// </summary>
    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new IfoodApiException(response.StatusCode, text);
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }

    // O iFood manda campo que um dia volta string, outro dia volta número — e nem todo campo opcional.
    internal static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        } : "";

    /// <summary>
    /// Returns null when the field is missing, when it does not fit a decimal, or when it is a
    /// string that cannot be parsed.
    /// </summary>
    internal static decimal? Num(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n)) return n;
        // Strings are parsed with the invariant culture, so "12.50" gives 12.50 whatever the
        // machine's locale.
        return v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;
    }
}
