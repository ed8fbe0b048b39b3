/*
 * Wraps a remote menu and image HTTP API: it obtains a per-shop auth token, posts a menu JSON,
 * uploads item images, and polls the outcome of a menu task. Every call goes through GetAsync or a
 * direct post, then ReadAsync, which turns HTTP failures into NinetyNineApiException and bodies
 * into JsonDocument. The JSON-level result is judged by the numeric errno field, where 0 means
 * success, and Ensure turns any other value into InvalidOperationException carrying errmsg. The
 * usual order is AuthTokenAsync, then UploadAsync or UploadImageAsync with that token, then
 * TaskResultAsync with the returned task id until it stops returning null.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenviBex.Data;

/// <summary>
/// Cliente da API de catálogo e imagens da 99, base https://openapi.99food.com.
/// </summary>
public sealed class NinetyNineMenuClient
{
    /// <summary>
    /// Read once when the type is first used, so changing the environment variable later has no
    /// effect on a running process.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("PDV_NINETYNINE_MENU_URL") ?? "https://openapi.99food.com";

    private readonly HttpClient _http;

    public NinetyNineMenuClient(HttpClient http) => _http = http;

    /// <summary>Obtém o auth_token da LOJA: busca; se ainda não existir, gera e busca de novo.</summary>
    public async Task<string> AuthTokenAsync(string appId, string secret, string shopId, CancellationToken ct)
    {
        // The same credential query is reused for all three requests below, so get and refresh
        // always target the same shop.
        var query = $"?app_id={Uri.EscapeDataString(appId)}&app_secret={Uri.EscapeDataString(secret)}&app_shop_id={Uri.EscapeDataString(shopId)}";

        using (var doc = await GetAsync("/v1/auth/authtoken/get" + query, ct))
        {
            // Token yields an empty string on any nonzero errno, so an error here falls through to
            // refresh instead of throwing.
            var t = Token(doc.RootElement);
            if (t != null && t.Length > 0) return t;
        }
        // Refresh only creates the token; its response is checked but not read, and a second get
        // fetches the value.
        using (var doc = await GetAsync("/v1/auth/authtoken/refresh" + query, ct))
            Ensure(doc.RootElement, "gerar o token da loja");
        using var doc2 = await GetAsync("/v1/auth/authtoken/get" + query, ct);
        Ensure(doc2.RootElement, "obter o token da loja");
        var t2 = Token(doc2.RootElement);
        if (t2 == null || t2.Length == 0) throw new InvalidOperationException("A 99 não devolveu o token da loja.");
        return t2;
    }

    private static string Token(JsonElement root)
    {
        // A missing or non-numeric errno counts as failure, the same as a nonzero one.
        if (!root.TryGetProperty("errno", out var e) || e.ValueKind != JsonValueKind.Number || e.GetInt64() != 0)
            return "";
        return root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? IfoodApiClient.Str(d, "auth_token") : "";
    }

    /// <summary>Envia o cardápio e devolve o taskID (errno 10005 = limite de 2 envios a cada 2 min).</summary>
    public async Task<long> UploadAsync(string authToken, string menuJson, CancellationToken ct)
    {
        // The menu JSON must be an object at its root; the token is written into it, replacing any
        // auth_token key already present.
        var node = JsonNode.Parse(menuJson)!.AsObject();
        node["auth_token"] = authToken;
        using var content = new StringContent(node.ToJsonString(), Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.PostAsync(BaseUrl + "/v1/item/item/upload", content, ct);
        using var doc = await ReadAsync(response, ct);
        var root = doc.RootElement;
        // Checked before Ensure so the rate-limit case gets its own message instead of the generic
        // one with code 10005.
        if (Errno(root) == 10005) throw new InvalidOperationException("A 99 aceita no máximo 2 envios de cardápio a cada 2 minutos. Aguarde e envie de novo.");
        Ensure(root, "receber o cardápio");
        // Returns 0 when the response lacks data.taskID or it is not an integer, so callers get no
        // exception in that case.
        return root.TryGetProperty("data", out var data) && data.TryGetProperty("taskID", out var task)
            && task.TryGetInt64(out var id) ? id : 0;
    }

    /// <summary>
    /// Envia a imagem do item e devolve o endereço da 99 para colar no campo image do
    /// item. Se a 99 recusar com errno 10005, aguarda e tenta de novo, até 3 tentativas.
    /// </summary>
    public async Task<string> UploadImageAsync(string authToken, byte[] bytes, string mime, string fileName, string ext, CancellationToken ct)
    {
        // The form is rebuilt on each pass because it is disposed at the end of every iteration.
        for (var attempt = 1; ; attempt++)
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(authToken), "auth_token");
            form.Add(new StringContent(ext), "ext");
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(file, "image_file", fileName);

            using var response = await _http.PostAsync(BaseUrl + "/v3/image/image/uploadImage", form, ct);
            using var doc = await ReadAsync(response, ct);
            var root = doc.RootElement;
            // Attempts 1 and 2 wait 10 seconds and retry on errno 10005; on attempt 3 the response
            // goes to GiftUrl, where Ensure throws with code 10005. The worst case is two waits,
            // 20 seconds in total.
            if (Errno(root) == 10005 && attempt < 3)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
                continue;
            }
            return GiftUrl(root);
        }
    }

    /// <summary>
    /// Endereço da imagem ou, em caso de erro, a mensagem que a 99 mandou. O "erro"
    /// 10001 com o endereço na mensagem é tratado como sucesso.
    /// </summary>
    private static string GiftUrl(JsonElement root)
    {
        if (Errno(root) == 10001)
        {
            var m = System.Text.RegularExpressions.Regex.Match(
                IfoodApiClient.Str(root, "errmsg"), @"gift_url is:\s*(https?://\S+?)\.?\s*$");
            if (m.Success) return m.Groups[1].Value;
        }

        // If the 10001 message did not match, Ensure throws here, since 10001 is nonzero.
        Ensure(root, "receber a foto");
        var giftUrl = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? IfoodApiClient.Str(d, "giftUrl") : "";
        if (giftUrl.Length == 0) throw new InvalidOperationException("A 99 não devolveu o endereço da foto.");
        return giftUrl;
    }

    /// <summary>
    /// Returns an empty string for any extension other than .png, .jpg or .jpeg, with case ignored.
    /// </summary>
    public static string ImageMime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "",
    };

    /// <summary>
    /// Consulta o resultado do processamento do cardápio. Devolve o que a 99 recusou;
    /// null enquanto não houver resposta.
    /// </summary>
    public async Task<List<string>?> TaskResultAsync(string authToken, long taskId, CancellationToken ct)
    {
        using var doc = await GetAsync("/v1/item/item/getMenuTaskInfo?auth_token=" + Uri.EscapeDataString(authToken)
            + "&task_id=" + taskId.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        var root = doc.RootElement;
        // Rate limiting is reported as "no answer yet" (null) rather than as an error.
        if (Errno(root) == 10005) return null; // limite de 2 por 2 min: tenta de novo depois
        Ensure(root, "informar o resultado do cardápio");
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;

        var status = data.TryGetProperty("status", out var s) && s.TryGetInt32(out var si) ? si : 0;
        // Only status 1 or 2 means processing has finished; any other value, including a missing
        // status (0), returns null so the caller polls again.
        if (status != 1 && status != 2) return null;

        var failures = new List<string>();
        if (data.TryGetProperty("operationList", out var ops) && ops.ValueKind == JsonValueKind.Array)
            foreach (var op in ops.EnumerateArray())
                if (op.TryGetProperty("failedList", out var failed) && failed.ValueKind == JsonValueKind.Array)
                    foreach (var f in failed.EnumerateArray())
                    {
                        // Uses the first non-empty of item, category and menu name. FirstOrDefault
                        // gives null when all are empty, hence the fallback. With categoryName
                        // "Drinks", appItemID "42" and message "bad price", the entry is "Drinks
                        // (cód. 42): bad price".
                        var nome = new[] { "itemName", "categoryName", "menuName" }
                            .Select(k => IfoodApiClient.Str(f, k)).FirstOrDefault(v => v.Length > 0) ?? "";
                        var id = IfoodApiClient.Str(f, "appItemID");
                        failures.Add((nome.Length > 0 ? nome : IfoodApiClient.Str(f, "operationType"))
                            + (id.Length > 0 ? $" (cód. {id})" : "") + ": " + IfoodApiClient.Str(f, "message"));
                    }
        // Status 2 with no listed failures still returns a non-empty list, so callers can treat a
        // non-empty result as rejection.
        if (status == 2 && failures.Count == 0)
            failures.Add("A 99 recusou o cardápio sem informar o motivo: " + IfoodApiClient.Str(data, "message"));
        return failures;
    }

    /// <summary>
    /// -1 marks a missing or non-numeric errno, so it is never mistaken for success (0).
    /// </summary>
    private static long Errno(JsonElement root) =>
        root.TryGetProperty("errno", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : -1;

    private async Task<JsonDocument> GetAsync(string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(BaseUrl + path, ct);
        return await ReadAsync(response, ct);
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new NinetyNineApiException(response.StatusCode, body);
        // An empty or whitespace body parses as {}, which has no errno, so Ensure reports code -1
        // instead of the parser throwing.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }

    private static void Ensure(JsonElement root, string action)
    {
        var errno = root.TryGetProperty("errno", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : -1;
        if (errno != 0) throw new InvalidOperationException($"A 99 não conseguiu {action}: {IfoodApiClient.Str(root, "errmsg")} (código {errno}).");
    }
}
