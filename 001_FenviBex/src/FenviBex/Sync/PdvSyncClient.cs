/*
 * Wraps one HttpClient that talks to the back office's PHP scripts on behalf of a single terminal.
 * The constructor sets the base address, the token through PdvSyncAuthentication and the
 * CNPJ/branch headers once, so they go out on every request made through this client. Most calls
 * go through SendAsync against pdv.php with an action query, while the license, ticket,
 * credential, table-app and delivery-link calls post to their own scripts and handle 404 and parse
 * errors themselves. SynchronizeAsync is the main path: it drains PdvStore's event and fiscal
 * queues, then downloads catalog, customers, images, credits and receivables back into the store.
 * SubscribeTablesAsync turns realtime notices into an async stream.
 */
using System.IO.Compression;
using FenviBex.Data;
using FenviBex.Licensing;
using FenviBex.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace FenviBex.Sync;

public sealed class PdvSyncClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose. Its default headers are also sent with image
    /// downloads and the realtime-ticket request, not only with pdv.php calls.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// Holds what SettingsStore.Clone returned, not the caller's instance. TerminalId, number and
    /// name are read from it on each push, fiscal upload and license call.
    /// </summary>
    private readonly TerminalSettings settings;

    public PdvSyncClient(TerminalSettings settings, HttpMessageHandler? handler = null)
    {
        this.settings = SettingsStore.Clone(settings);
        // Without a supplied handler, redirects are switched off, so a 3xx reply reaches the
        // status checks below as a failure instead of being followed. A supplied handler is used
        // with its own behaviour.
        client = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler);
        // The 25-second limit covers each request, including large catalog pages and image
        // downloads. A timeout surfaces as TaskCanceledException, which none of the catch filters
        // in this class handle.
        client.Timeout = TimeSpan.FromSeconds(25);
        // Trailing slashes are trimmed and exactly one is added, so relative paths resolve under
        // the configured folder. For example, an ApiUrl ending in "/api//" becomes ".../api/" and
        // "pdv.php" resolves to ".../api/pdv.php". Without the final slash, Uri resolution would
        // replace the "api" segment.
        client.BaseAddress = new Uri(settings.ApiUrl.TrimEnd('/') + "/");
        PdvSyncAuthentication.Apply(client.DefaultRequestHeaders, settings.Token);
        client.DefaultRequestHeaders.Add("X-PDV-CNPJ", settings.MatrixDocument);
        client.DefaultRequestHeaders.Add("X-PDV-FILIAL", settings.BranchDocument);
    }

    /// <summary>
    /// Uses GET when body is null and a JSON POST otherwise. The action is placed into the query
    /// unescaped, so callers can append extra parameters inside it, as in
    /// "catalog&amp;combo=1&amp;after=0", and must escape user values themselves.
    /// </summary>
    private async Task<PdvApiResponse> SendAsync(string action, object? body = null, CancellationToken token = default)
    {
        using var response = body is null
            ? await client.GetAsync($"pdv.php?action={action}", token)
            : await client.PostAsJsonAsync($"pdv.php?action={action}", body, SettingsStore.Json, token);
        PdvApiResponse? data;
        // The body is read before the status is checked, so an error reply's own message can be
        // shown. A body that is not JSON becomes a hint to check the address.
        try { data = await response.Content.ReadFromJsonAsync<PdvApiResponse>(SettingsStore.Json, token); }
        catch (JsonException) { throw new InvalidOperationException("O servidor não retornou uma resposta válida da API do PDV novo. Confira o endereço."); }
        // A 2xx reply still fails when ok is missing or false. An empty body also fails, because
        // data is null.
        if (!response.IsSuccessStatusCode || data?.Ok != true)
            throw new InvalidOperationException(data?.Message is { Length: > 0 } ? data.Message : $"Falha de conexão: HTTP {(int)response.StatusCode}.");
        return data;
    }

    /// <summary>
    /// Reuses the bootstrap action as a connectivity check: it succeeds only when the URL, headers
    /// and token are accepted and ok comes back true.
    /// </summary>
    public Task<PdvApiResponse> TestAsync(CancellationToken token = default) =>
        SendAsync("bootstrap", token: token);

    public Task<PdvApiResponse> PushQuotationMirrorAsync(
        IReadOnlyList<Quotations.Quotation> items,
        CancellationToken token = default)
    {
        // The list is wrapped as { quotations: [...] }. An empty list is sent as is.
        return SendAsync("quotation-mirror", new { quotations = items }, token);
    }

    public Task<PdvApiResponse> SendQuotationEmailAsync(
        string recipient,
        long quotationNumber,
        byte[] pdf,
        CancellationToken token = default)
    {
        // Both checks run before any request, so a blank recipient or an empty PDF never reaches
        // the server. The PDF travels base64-encoded inside the JSON body, which makes it about a
        // third larger.
        if (string.IsNullOrWhiteSpace(recipient))
            throw new InvalidOperationException("O cliente não possui e-mail cadastrado.");
        if (pdf.Length == 0)
            throw new InvalidOperationException("O PDF do orçamento está vazio.");
        return SendAsync(
            "quotation-email",
            new
            {
                recipient = recipient.Trim(),
                quotationNumber,
                pdf = Convert.ToBase64String(pdf),
            },
            token);
    }

    // Busca um único produto na retaguarda, para atualizar na hora quando alguém toca num
    // produto que ainda não está no catálogo deste PDV.
    public async Task<Product?> FetchProductAsync(long id, CancellationToken token = default)
    {
        // Reuses the paged catalog action with after=id-1 and then picks the exact id from the
        // returned page. For id 42, the request uses after=41, and the method returns null if
        // product 42 is not on that page.
        var response = await SendAsync($"catalog&combo=1&after={id - 1}", token: token);
        return response.Products.FirstOrDefault(product => product.Id == id);
    }

    public async Task<string> GetRealtimeTicketAsync(CancellationToken token = default)
    {
        // Posts an empty object to its own script instead of going through SendAsync, so a body
        // that is not JSON reaches the caller as JsonException. A reply without an access token
        // counts as a failure even when ok is true.
        using var response = await client.PostAsJsonAsync(
            "realtime_ticket.php",
            new { },
            SettingsStore.Json,
            token);
        var data = await response.Content.ReadFromJsonAsync<PdvApiResponse>(SettingsStore.Json, token);
        if (!response.IsSuccessStatusCode || data?.Ok != true || string.IsNullOrWhiteSpace(data.AccessToken))
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 }
                ? data.Message
                : "Não foi possível entrar no canal de atualização em tempo real.");
        }
        return data.AccessToken;
    }

    public async Task<PdvLicenseResponse?> FetchLicenseAsync(CancellationToken token = default)
    {
        // Identifies the terminal by id, number and name taken from the cloned settings.
        using var response = await client.PostAsJsonAsync(
            "license.php",
            new
            {
                terminalId = settings.TerminalId,
                terminalNumber = settings.TerminalNumber,
                terminalName = settings.TerminalName,
            },
            SettingsStore.Json,
            token);
        // A 404 is the only case that returns null. Every other failure below throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Servidor antigo, ainda sem a rota da licença: não é falha do operador.
            return null;
        }
        PdvLicenseResponse? data;
        try
        {
            data = await response.Content.ReadFromJsonAsync<PdvLicenseResponse>(token);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("O servidor não retornou uma resposta válida da licença.");
        }
        // Any non-2xx status or an ok flag other than true throws, preferring the server's message
        // over the HTTP status text.
        if (!response.IsSuccessStatusCode || data?.Ok != true)
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 } message
                ? data.Message
                : $"Falha ao consultar a licença: HTTP {(int)response.StatusCode}.");
        }
        return data;
    }

    public async Task<(string AppId, string Secret)> GetNinetyNineCredentialsAsync(
        string environment,
        CancellationToken token = default)
    {
        // The environment value is passed through unchanged.
        using var response = await client.PostAsJsonAsync(
            "ninetynine_credentials.php",
            new { environment },
            SettingsStore.Json,
            token);
        NinetyNineCredentialsResponse? data;
        try
        {
            data = await response.Content.ReadFromJsonAsync<NinetyNineCredentialsResponse>(SettingsStore.Json, token);
        }
        catch (JsonException)
        {
            // A reply that is not JSON is reported as a back office that lacks this route, instead
            // of as a generic bad response.
            throw new InvalidOperationException("O servidor não tem a API de credenciais do 99Food. Atualize a retaguarda.");
        }
        // Both an app id and a secret must be non-blank, otherwise the reply counts as a failure.
        // Values are trimmed before they are returned.
        if (!response.IsSuccessStatusCode || data?.Ok != true || string.IsNullOrWhiteSpace(data.AppId) ||
            string.IsNullOrWhiteSpace(data.Secret))
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 } message
                ? data.Message
                : $"Falha ao buscar as credenciais do 99Food: HTTP {(int)response.StatusCode}.");
        }
        return (data.AppId.Trim(), data.Secret.Trim());
    }

    /// <summary>
    /// Only app_id carries an explicit wire name. Ok, Message and Secret bind through
    /// SettingsStore.Json's rules.
    /// </summary>
    private sealed class NinetyNineCredentialsResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        [JsonPropertyName("app_id")]
        public string AppId { get; set; } = "";
        public string Secret { get; set; } = "";
    }

    // === Cópia do login do App Pedido na Mesa (lojistas, aparelhos, PIN) ===========================
    // A cópia fica guardada na retaguarda do PDV.

    public async Task<TableAppBackup?> GetTableAppBackupAsync(CancellationToken token = default)
    {
        // Null covers three cases: a 404, a body that is not JSON, and a stored backup with no
        // store id. Only a reply with a non-2xx status or ok not true throws.
        using var response = await client.PostAsJsonAsync(
            "mesa_app.php", new { action = "get" }, SettingsStore.Json, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        TableAppBackupResponse? data;
        try { data = await response.Content.ReadFromJsonAsync<TableAppBackupResponse>(token); }
        catch (JsonException) { return null; }
        if (!response.IsSuccessStatusCode || data?.Ok != true)
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 } message
                ? data.Message
                : $"Falha ao ler a cópia do App Pedido na Mesa: HTTP {(int)response.StatusCode}.");
        }
        if (data.Backup is null || string.IsNullOrWhiteSpace(data.Backup.StoreId))
            return null;
        // Maps the snake_case wire types to the app's records, so those names stay inside this
        // class.
        return new TableAppBackup(
            data.Backup.StoreId,
            data.Backup.AdminPinHash,
            data.Backup.Devices.Select(device => new TableAppBackupDevice(
                device.DeviceId, device.Name, device.TokenHash, device.CreatedAt)).ToList());
    }

    public async Task SaveTableAppBackupAsync(TableAppBackup backup, CancellationToken token = default)
    {
        // The device list is copied item by item into wire types, in the same order as the source
        // list.
        var payload = new TableAppBackupPayload
        {
            StoreId = backup.StoreId,
            AdminPinHash = backup.AdminPinHash,
            Devices = backup.Devices.Select(device => new TableAppBackupDevicePayload
            {
                DeviceId = device.DeviceId,
                Name = device.Name,
                TokenHash = device.TokenHash,
                CreatedAt = device.CreatedAt,
            }).ToList(),
        };
        // Posted without SettingsStore.Json. The JsonPropertyName attributes on the request types
        // fix the wire names either way.
        using var response = await client.PostAsJsonAsync(
            "mesa_app.php",
            new TableAppBackupRequest { Action = "save", Backup = payload },
            token);
        // Parse errors are swallowed, so the status-based message is used. Unlike the read, a 404
        // is not special here: it throws with its HTTP status.
        TableAppBackupResponse? data = null;
        try { data = await response.Content.ReadFromJsonAsync<TableAppBackupResponse>(token); }
        catch (JsonException) { }
        if (!response.IsSuccessStatusCode || data?.Ok != true)
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 } message
                ? data.Message
                : $"Falha ao salvar a cópia do App Pedido na Mesa: HTTP {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Body shape for the save call: {"action":"save","backup":{...}}.
    /// </summary>
    private sealed class TableAppBackupRequest
    {
        [JsonPropertyName("action")] public string Action { get; set; } = "";
        [JsonPropertyName("backup")] public TableAppBackupPayload? Backup { get; set; }
    }

    private sealed class TableAppBackupResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("backup")] public TableAppBackupPayload? Backup { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
    }

    private sealed class TableAppBackupPayload
    {
        [JsonPropertyName("store_id")] public string StoreId { get; set; } = "";
        [JsonPropertyName("admin_pin_hash")] public string AdminPinHash { get; set; } = "";
        [JsonPropertyName("devices")] public List<TableAppBackupDevicePayload> Devices { get; set; } = new();
    }

    private sealed class TableAppBackupDevicePayload
    {
        [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("token_hash")] public string TokenHash { get; set; } = "";
        [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    }

    // === Cópia dos vínculos de produto do delivery (iFood/99Food) =================================
    // A cópia fica guardada na retaguarda.

    // null = servidor antigo, ainda sem a rota.
    public async Task<List<DeliveryStore.SyncedLink>?> GetDeliveryLinksAsync(CancellationToken token = default)
    {
        // Null means a 404 or a body that is not JSON. An empty list means the server answered
        // with no links.
        using var response = await client.PostAsJsonAsync(
            "delivery_links.php", new { action = "list" }, SettingsStore.Json, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        DeliveryLinksResponse? data;
        try { data = await response.Content.ReadFromJsonAsync<DeliveryLinksResponse>(token); }
        catch (JsonException) { return null; }
        if (!response.IsSuccessStatusCode || data?.Ok != true)
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 } message
                ? data.Message
                : $"Falha ao ler os vínculos de produtos do delivery: HTTP {(int)response.StatusCode}.");
        }
        // Each wire link becomes a SyncedLink in the order received, with every field copied as
        // sent.
        return data.Links.Select(link => new DeliveryStore.SyncedLink(
            link.Source, link.Code, link.ProductId, link.Name, link.UpdatedMs)).ToList();
    }

    // false = servidor antigo, ainda sem a rota.
    public async Task<bool> SaveDeliveryLinksAsync(
        IReadOnlyList<DeliveryStore.SyncedLink> links,
        CancellationToken token = default)
    {
        // Returns false only for a 404. Other failures throw, and true requires ok to be true. A
        // body that is not JSON is ignored, and the status decides the message.
        var payload = links.Select(link => new DeliveryLinkPayload
        {
            Source = link.Source,
            Code = link.Code,
            ProductId = link.ProductId,
            Name = link.Name,
            UpdatedMs = link.UpdatedMs,
        }).ToList();
        using var response = await client.PostAsJsonAsync(
            "delivery_links.php",
            new DeliveryLinksRequest { Action = "save", Links = payload },
            token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return false;
        DeliveryLinksResponse? data = null;
        try { data = await response.Content.ReadFromJsonAsync<DeliveryLinksResponse>(token); }
        catch (JsonException) { }
        if (!response.IsSuccessStatusCode || data?.Ok != true)
        {
            throw new InvalidOperationException(data?.Message is { Length: > 0 } message
                ? data.Message
                : $"Falha ao salvar os vínculos de produtos do delivery: HTTP {(int)response.StatusCode}.");
        }
        return true;
    }

    private sealed class DeliveryLinksRequest
    {
        [JsonPropertyName("action")] public string Action { get; set; } = "";
        [JsonPropertyName("links")] public List<DeliveryLinkPayload> Links { get; set; } = new();
    }

    private sealed class DeliveryLinksResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("links")] public List<DeliveryLinkPayload> Links { get; set; } = new();
    }

    private sealed class DeliveryLinkPayload
    {
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("updated_ms")] public long UpdatedMs { get; set; }
    }

    public async Task<CustomerData> LookupCustomerCnpjAsync(
        string document,
        CancellationToken token = default)
    {
        // The normalized document must be exactly 14 characters long. It is escaped before it goes
        // into the query, because SendAsync does not escape the action.
        var clean = TerminalSettings.NormalizeDocument(document);
        if (clean.Length != 14)
            throw new InvalidOperationException("Informe um CNPJ válido para consultar.");
        var response = await SendAsync(
            $"customer-cnpj&document={Uri.EscapeDataString(clean)}",
            token: token);
        return response.CnpjLookup.ToCustomer();
    }

    public async Task<ExchangeLookupResult> LookupExchangeAsync(
        string document,
        CancellationToken token = default)
    {
        var clean = TerminalSettings.NormalizeDocument(document);
        // After normalization, only lengths 11 or 14 are accepted, the CPF and CNPJ sizes. A
        // missing credit balance becomes 0.
        if (clean.Length is not 11 and not 14)
            throw new InvalidOperationException("Informe o CPF ou CNPJ do cliente.");
        var response = await SendAsync("exchange-lookup", new { document = clean }, token);
        return new ExchangeLookupResult
        {
            Document = response.Document,
            Customer = response.Customer,
            CreditBalance = response.CreditBalance ?? 0,
            Sales = response.Sales,
        };
    }

    public async Task<CreditStatement> CreditStatementAsync(string document, CancellationToken token = default)
    {
        // There is no length check here: whatever normalization yields is sent, and a rejection
        // surfaces as the server's message.
        var response = await SendAsync("credit-statement",
            new { document = TerminalSettings.NormalizeDocument(document) }, token);
        return new CreditStatement
        {
            Document = response.Document,
            CustomerName = response.CustomerName,
            Balance = response.CreditBalance ?? 0,
            Movements = response.Movements,
        };
    }

    public async Task<ExchangeLookupResult> SearchExchangeAsync(string mode, string term,
        CancellationToken token = default)
    {
        // The mode is sent unchanged and only the term is trimmed. The result fills just Sales and
        // Coupon, leaving the other fields at their defaults.
        var response = await SendAsync("exchange-search", new { mode, term = term.Trim() }, token);
        return new ExchangeLookupResult { Sales = response.Sales, Coupon = response.Coupon };
    }

    public async Task<decimal?> PushManualCreditAsync(ManualCreditRecord credit,
        CancellationToken token = default)
    {
        // The record is serialized to a JsonElement, so it is sent as a nested JSON object rather
        // than a string.
        var payload = JsonSerializer.SerializeToElement(credit, SettingsStore.Json);
        // Uses the same push envelope as the queued events in SynchronizeAsync, but sends
        // immediately.
        var ack = await SendAsync("push", new
        {
            terminalId = settings.TerminalId,
            eventId = credit.Id,
            type = "manual_credit",
            payload,
        }, token);
        // An ok reply that acknowledges a different id is still treated as unconfirmed. The
        // returned balance may be null when the server omits it.
        if (ack.AckId != credit.Id)
            throw new InvalidOperationException("O servidor não confirmou o crédito enviado.");
        return ack.CreditBalance;
    }

    public async Task<decimal?> PushExchangeAsync(ExchangeRecord exchange,
        CancellationToken token = default)
    {
        var payload = JsonSerializer.SerializeToElement(exchange, SettingsStore.Json);
        // Same envelope and acknowledgement rule as PushManualCreditAsync, with type "exchange".
        var ack = await SendAsync("push", new
        {
            terminalId = settings.TerminalId,
            eventId = exchange.Id,
            type = "exchange",
            payload,
        }, token);
        if (ack.AckId != exchange.Id)
            throw new InvalidOperationException("O servidor não confirmou a troca enviada.");
        return ack.CreditBalance;
    }

    private async Task<PdvApiResponse> UploadFiscalAsync(
        PendingFiscalUpload item,
        CancellationToken token)
    {
        // The file must still exist, and its lowercase hex SHA-256 must match the stored hash,
        // compared ignoring case. An edited XML therefore raises InvalidDataException, which
        // SynchronizeAsync records against the item.
        if (!File.Exists(item.XmlPath))
            throw new FileNotFoundException("O XML fiscal processado não foi encontrado.", item.XmlPath);
        // The hashing stream is closed before the upload reopens the file.
        await using (var hashStream = File.OpenRead(item.XmlPath))
        {
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, token)).ToLowerInvariant();
            if (!string.Equals(hash, item.XmlHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O XML fiscal foi alterado depois do processamento.");
        }
        // If the stored payload is the JSON literal null, the metadata starts empty instead of
        // throwing.
        var metadata = JsonSerializer
                           .Deserialize<Dictionary<string, JsonElement>>(item.Payload, SettingsStore.Json)
                       ?? new Dictionary<string, JsonElement>();
        var fields = new Dictionary<string, object?>();
        foreach (var pair in metadata)
        {
            // Clone detaches each value from the parsed document, so the copy can be serialized
            // again on its own.
            fields[pair.Key] = pair.Value.Clone();
        }

        // Set after the copy, so it overrides any terminalId already present in the stored
        // payload.
        fields["terminalId"] = settings.TerminalId;
        // The multipart body has two parts: "metadata" as JSON text, and "xml" carrying the file
        // name and an application/xml type.
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(JsonSerializer.Serialize(fields, SettingsStore.Json),
            Encoding.UTF8, "application/json"), "metadata");
        // The XML is streamed from disk rather than loaded whole. The using declarations keep the
        // stream open until the post completes.
        await using var file = File.OpenRead(item.XmlPath);
        using var xml = new StreamContent(file);
        xml.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
        content.Add(xml, "xml", Path.GetFileName(item.XmlPath));
        using var response = await client.PostAsync("pdv.php?action=fiscal-upload", content, token);
        PdvApiResponse? data;
        try { data = await response.Content.ReadFromJsonAsync<PdvApiResponse>(SettingsStore.Json, token); }
        catch (JsonException) { throw new InvalidOperationException("O servidor não retornou uma resposta fiscal válida."); }
        if (!response.IsSuccessStatusCode || data?.Ok != true)
            throw new InvalidOperationException(data?.Message is { Length: > 0 } ? data.Message : $"Falha no envio fiscal: HTTP {(int)response.StatusCode}.");
        return data;
    }

    // Sincronização com a retaguarda: envia a fila de eventos (vendas, clientes, caixa...) e os XML
    // fiscais processados; depois baixa usuários, cadastros, formas de pagamento, catálogo com imagens,
    // clientes, créditos de troca e o espelho de contas a receber. force = recarga completa.
    public async Task SynchronizeAsync(PdvStore store, CancellationToken token, Action<SyncProgress> onProgress, bool force = false)
    {
        // Captured before anything is sent, so the snapshot's timestamps mark when this run began.
        var startedAt = DateTimeOffset.Now;
        // Total counts only events pending at the start. Done can pass it if new events are queued
        // during the run, since paging continues by sequence.
        int total = await store.PendingCountAsync(), done = 0;
        long after = 0;
        // Pages by Sequence, with each batch starting after the last item seen. Items already
        // tried in this run, whether marked sent or failed, are not fetched again, and the loop
        // ends on the first empty batch.
        for (var batch = await store.PendingAsync(); batch.Count > 0; batch = await store.PendingAsync(after))
            foreach (var item in batch)
            {
                token.ThrowIfCancellationRequested();
                after = item.Sequence;
                try
                {
                    // The stored text is parsed so it is sent as a JSON value, not as a string.
                    // Malformed text raises JsonException, which marks only this item as failed.
                    using var payload = JsonDocument.Parse(item.Payload);
                    var ack = await SendAsync("push", new
                    {
                        terminalId = settings.TerminalId,
                        eventId = item.Id,
                        type = item.Kind,
                        payload = payload.RootElement,
                    }, token);
                    // An ok reply that acknowledges another id counts as a failure for this item.
                    if (ack.AckId != item.Id)
                        throw new InvalidOperationException("O servidor não confirmou o evento enviado.");
                    await store.MarkAsync(item.Id, true);
                }
                catch (Exception exception) when (exception is InvalidOperationException or JsonException)
                {
                    await store.MarkAsync(item.Id, false, exception.Message);
                }
                // Progress is reported after each item, whether it succeeded or failed.
                onProgress(new SyncProgress("Enviando vendas e eventos", ++done, total, item.Kind));
            }

        // The cursor and counter are reset because the fiscal queue has its own sequence.
        after = 0;
        done = 0;
        for (var batch = await store.PendingFiscalAsync(); batch.Count > 0; batch = await store.PendingFiscalAsync(after))
            foreach (var item in batch)
            {
                token.ThrowIfCancellationRequested();
                after = item.Sequence;
                try
                {
                    await UploadFiscalAsync(item, token);
                    await store.MarkFiscalAsync(item.Id, true);
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or InvalidDataException or JsonException)
                {
                    await store.MarkFiscalAsync(item.Id, false, exception.Message);
                }
                // The total is passed as 0 because the fiscal queue is not counted beforehand.
                onProgress(new SyncProgress("Enviando XML fiscais", ++done, 0, item.Kind));
            }

        onProgress(new SyncProgress("Baixando usuários e cadastros", 0, 0, ""));
        // One bootstrap call supplies users, departments, payments, cash operations and delivery
        // price ranges for the snapshot.
        var basics = await SendAsync("bootstrap", token: token);
        var snapshot = new CatalogSnapshot
        {
            UsersAuthoritative = true,
            Users = basics.Users,
            Departments = basics.Departments,
            Payments = basics.Payments,
            ExchangeCreditPayment = basics.ExchangeCreditPayment,
            CreditSalePayment = basics.CreditSalePayment,
            CashOperations = basics.CashOperations,
            DeliveryPriceRanges = basics.DeliveryPriceRanges,
            UpdatedAt = startedAt,
            FullSyncAt = startedAt,
        };
        // Pages by the highest id seen: each request asks for after=last, and ids not above last
        // are dropped. For example, pages ending at 500 and 980 lead to after=500, then after=980,
        // then an empty page stops the loop. A server that repeats a page cannot keep the loop
        // running, because its ids are filtered out.
        for (long last = 0; ;)
        {
            var page = (await SendAsync($"catalog&combo=1&after={last}", token: token)).Products.Where(product => product.Id > last).ToList();
            if (page.Count == 0) break;
            snapshot.Products.AddRange(page);
            last = page.Max(product => product.Id);
            onProgress(new SyncProgress("Baixando produtos", snapshot.Products.Count, 0, ""));
        }
        for (long last = 0; ;)
        {
            // Same paging as products, keyed by RemoteId.
            var page = (await SendAsync($"customers&after={last}", token: token)).Customers.Where(customer => customer.RemoteId > last).ToList();
            if (page.Count == 0) break;
            snapshot.Customers.AddRange(page);
            last = page.Max(customer => customer.RemoteId);
            onProgress(new SyncProgress("Baixando clientes", snapshot.Customers.Count, 0, ""));
        }
        // DefaultIfEmpty yields 0 for an empty list, so the cursor becomes "0" instead of Max
        // throwing.
        snapshot.ProductCursor = snapshot.Products.Select(product => (long)product.Id).DefaultIfEmpty().Max().ToString();
        snapshot.CustomerCursor = snapshot.Customers.Select(customer => customer.RemoteId).DefaultIfEmpty().Max().ToString();

        // Counts only entries that have a remote path, the same filter the two loops use, so done
        // finishes equal to images.
        var images = snapshot.Products.Count(product => product.ImagePath.Length > 0) + snapshot.Departments.Count(department => department.ImagePath.Length > 0);
        done = 0;
        foreach (var product in snapshot.Products.Where(product => product.ImagePath.Length > 0))
        {
            // The remote path is replaced by the local file path, or by an empty string when the
            // download fails and no earlier file exists.
            product.ImagePath = await DownloadImageAsync("p" + product.Id, product.ImagePath, product.ImageVersion, force, token);
            onProgress(new SyncProgress("Baixando imagens", ++done, images, product.Name));
        }
        foreach (var department in snapshot.Departments.Where(department => department.ImagePath.Length > 0))
        {
            department.ImagePath = await DownloadImageAsync("d" + department.Id, department.ImagePath, department.ImageVersion, force, token);
            onProgress(new SyncProgress("Baixando imagens", ++done, images, department.Name));
        }
        onProgress(new SyncProgress("Gravando catálogo", 0, 0, ""));
        // Nothing from the downloads reaches the store before this call, so an exception earlier
        // in the run leaves the stored catalog as it was.
        await store.ApplyCatalogAsync(snapshot);

        onProgress(new SyncProgress("Baixando créditos de clientes", 0, 0, ""));
        // With force, an empty cursor asks for all credits. Otherwise the stored cursor continues
        // from the previous run, and the server's new cursor is saved along with the credits.
        var credits = await SendAsync("credits&cursor=" + Uri.EscapeDataString(force ? "" : await store.ReadCreditsCursorAsync()), token: token);
        await store.SaveCustomerCreditsAsync(credits.Credits, credits.Cursor);

        // O espelho vale a partir deste momento, já com os recebimentos e vendas a crédito enviados acima.
        onProgress(new SyncProgress("Baixando contas a receber", 0, 0, ""));
        var receivablesAt = DateTimeOffset.Now;
        // A non-empty stored cursor makes the save incremental (cursor.Length > 0 is true). With
        // force, or on a first run, the cursor is empty and the load is full.
        var cursor = force ? "" : await store.ReadReceivablesCursorAsync();
        var titles = await SendAsync("receivables&cursor=" + Uri.EscapeDataString(cursor), token: token);
        if (!await store.SaveReceivablesMirrorAsync(titles.Titles, receivablesAt, cursor.Length > 0, titles.Cursor, titles.OpenCount))
        {
            // O espelho local divergiu da retaguarda: recarrega tudo.
            titles = await SendAsync("receivables&cursor=", token: token);
            // The reload passes false for incremental and its result is not checked, so each sync
            // reloads at most once.
            await store.SaveReceivablesMirrorAsync(titles.Titles, receivablesAt, false, titles.Cursor, titles.OpenCount);
        }
    }

    // Imagem do produto/departamento: baixada uma vez por versão para a pasta local de imagens.
    private async Task<string> DownloadImageAsync(string name, string remote, string version, bool force, CancellationToken token)
    {
        // The local name is the prefix and id, a hyphen, the version with non-alphanumeric
        // characters removed, and the extension of the remote path. For example, "p12" with
        // version "3.1" and a remote ".../a.png" gives "p12-31.png". A new version therefore gets
        // a new file.
        var local = Path.Combine(LocalPaths.Images, name + "-" + string.Concat(version.Where(char.IsLetterOrDigit))
            + Path.GetExtension(new Uri(client.BaseAddress!, remote).AbsolutePath));
        // Without force, an existing file is reused and no request is made.
        if (!force && File.Exists(local)) return local;
        using var response = await client.GetAsync(remote, token);
        // On an HTTP error, an older copy is kept if one exists. Exceptions such as timeouts are
        // not caught and end the sync.
        if (!response.IsSuccessStatusCode) return File.Exists(local) ? local : "";
        Directory.CreateDirectory(LocalPaths.Images);
        // The whole image is buffered in memory and then written, replacing any file with the same
        // name.
        await File.WriteAllBytesAsync(local, await response.Content.ReadAsByteArrayAsync(token), token);
        return local;
    }

    // Avisos do canal em tempo real da retaguarda, para atualizar o mapa de mesas.
    public async IAsyncEnumerable<string> SubscribeTablesAsync([EnumeratorCancellation] CancellationToken token = default)
    {
        // An unbounded channel lets the realtime callback's TryWrite accept every notice without
        // blocking. Notices queue up if the consumer is slow.
        var notices = Channel.CreateUnbounded<string>();
        // The connection lives as long as the enumeration and is disposed when the consumer stops
        // or the token is cancelled. The writer is never completed here, so the stream ends only
        // in those two ways.
        await using var connection = await PdvRealtimeClient.ConnectAsync(settings, notice => notices.Writer.TryWrite(notice), token);
        await foreach (var notice in notices.Reader.ReadAllAsync(token))
            yield return notice;
    }

    public void Dispose()
    {
        // Disposing the HttpClient also disposes the handler it was built with, including one
        // passed to the constructor.
        client.Dispose();
    }
}
