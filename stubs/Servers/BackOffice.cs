// Stand-in for the store's back office ("retaguarda") the PDV syncs with, under /api: pdv.php and its
// actions, license.php (the licence server is not rebuilt: it always refuses), realtime_ticket.php and
// the SignalR hub /api/realtime, mesa_app.php, delivery_links.php, ninetynine_credentials.php,
// update.php; the store's own delivery app under /deliveryapp; a CNPJ registry under /cnpj/{cnpj}.
// Its data are plain JSON files under <PDV_STUB_DATA>/backoffice, written from BackOffice.seed.json
// on first start; a change to those files (by hand, as the back office would) is announced on the hub.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.SignalR;

public static class BackOffice
{
    static readonly object Gate = new();
    static readonly ConcurrentDictionary<string, bool> Tickets = new();
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    static string folder = "";

    public static void MapBackOffice(this WebApplication app, string dataFolder)
    {
        folder = Path.Combine(dataFolder, "backoffice");
        Seed();
        var api = app.MapGroup("/api");
        api.MapMethods("/pdv.php", ["GET", "POST"], PdvAsync);
        api.MapPost("/license.php", (HttpRequest request) => Authorize(request) ?? Results.Json(
            new { ok = false, message = "Servidor de licenças indisponível: a licença deste caixa não foi alterada." }, statusCode: 503));
        api.MapPost("/realtime_ticket.php", (HttpRequest request) =>
        {
            if (Authorize(request) is { } refused) return refused;
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            Tickets[ticket] = true;
            return Results.Json(new { ok = true, accessToken = ticket });
        });
        api.MapHub<BackOfficeHub>("/realtime");
        api.MapPost("/mesa_app.php", TableAppBackupAsync);
        api.MapPost("/delivery_links.php", DeliveryLinksAsync);
        api.MapPost("/ninetynine_credentials.php", async (HttpRequest request) =>
        {
            if (Authorize(request) is { } refused) return refused;
            var body = await Body(request);
            var credentials = Read("store")["ninetyNine"]?[body["environment"]?.GetValue<string>() ?? ""];
            return credentials?["app_id"]?.GetValue<string>() is { Length: > 0 }
                ? Results.Json(new { ok = true, message = "", app_id = credentials["app_id"]!.GetValue<string>(), secret = credentials["secret"]!.GetValue<string>() })
                : Results.Json(new { ok = false, message = "Credenciais do 99Food não cadastradas na retaguarda para este ambiente." });
        });
        api.MapGet("/update.php", () =>
        {
            var latest = Directory.GetFiles(Path.Combine(folder, "updates"), "FenviBex-*.zip")
                .Select(path => (path, version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["FenviBex-".Length..], out var v) ? v : null))
                .Where(item => item.version is not null).OrderByDescending(item => item.version).FirstOrDefault();
            if (latest.path is null) return Results.Json(new { ok = true, version = "", url = "", sha256 = "" });
            using var file = File.OpenRead(latest.path);
            return Results.Json(new { ok = true, version = latest.version!.ToString(), url = "updates/" + Path.GetFileName(latest.path), sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() });
        });
        api.MapGet("/updates/{name}", (string name) => FileFrom("updates", name, "application/zip"));
        api.MapGet("/images/{name}", (string name) => FileFrom("images", name, "image/" + Path.GetExtension(name).TrimStart('.')));
        app.MapPost("/deliveryapp/pdv.php", DeliveryAppAsync);
        app.MapPost("/deliveryapp/pedido.php", PlaceDeliveryOrderAsync);
        app.MapGet("/cnpj/{document}", (string document) =>
            FindCnpj(document) is { } found ? Results.Json(found) : Results.Json(new { message = "CNPJ não encontrado." }, statusCode: 404));
        Watch(app.Services.GetRequiredService<IHubContext<BackOfficeHub>>());
    }

    // Announces each change of the data the terminals sync (catalog, users, customers, credits,
    // receivables) to the connected terminals.
    static readonly string[] Synced = ["store", "users", "departments", "products", "payments", "customers", "credits", "receivables"];

    static void Watch(IHubContext<BackOfficeHub> hub)
    {
        var watcher = new FileSystemWatcher(folder, "*.json") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
        FileSystemEventHandler changed = (_, e) =>
        {
            if (Synced.Contains(Path.GetFileNameWithoutExtension(e.Name)))
                _ = hub.Clients.All.SendAsync("changed", Path.GetFileNameWithoutExtension(e.Name));
        };
        watcher.Changed += changed;
        watcher.Created += changed;
        watcher.Renamed += (_, e) => changed(watcher, e);
        watcher.EnableRaisingEvents = true;
        Watchers.Add(watcher);
    }
    static readonly List<FileSystemWatcher> Watchers = [];

    public static bool ValidTicket(string? ticket) => ticket is { Length: > 0 } && Tickets.ContainsKey(ticket);

    static void Seed()
    {
        foreach (var sub in new[] { "events", "fiscal", "quotations", "emails", "updates", "images" })
            Directory.CreateDirectory(Path.Combine(folder, sub));
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BackOffice.seed.json")))!.AsObject();
        foreach (var (name, value) in seed)
        {
            if (name == "images")
            {
                foreach (var (file, base64) in value!.AsObject())
                    if (!File.Exists(Path.Combine(folder, "images", file)))
                        File.WriteAllBytes(Path.Combine(folder, "images", file), Convert.FromBase64String(base64!.GetValue<string>()));
            }
            else if (!File.Exists(Path.Combine(folder, name + ".json")))
                File.WriteAllText(Path.Combine(folder, name + ".json"), value!.ToJsonString(Indented));
        }
    }

    static JsonNode Read(string name)
    {
        lock (Gate)
        {
            var path = Path.Combine(folder, name + ".json");
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))! : new JsonArray();
        }
    }

    static void Write(string name, JsonNode value)
    {
        lock (Gate) File.WriteAllText(Path.Combine(folder, name + ".json"), value.ToJsonString(Indented));
    }

    static async Task<JsonObject> Body(HttpRequest request)
    {
        try { return (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? []; }
        catch (JsonException) { return []; }
    }

    static string Digits(string? value) => new((value ?? "").Where(char.IsLetterOrDigit).ToArray());

    static string Text(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.String => node.GetValue<string>(),
        JsonValueKind.Number => node.ToJsonString(),
        _ => ""
    };

    static decimal Number(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.Number => decimal.Parse(node.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.String => decimal.TryParse(node.GetValue<string>(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0,
        _ => 0
    };

    static IResult Refuse(string message, int status = 200) => Results.Json(new { ok = false, message }, statusCode: status);

    // The terminal's token (Authorization: Bearer) and its matrix CNPJ (X-PDV-CNPJ) must be the store's,
    // and its branch CNPJ (X-PDV-FILIAL) one of the store's branches.
    static IResult? Authorize(HttpRequest request)
    {
        var store = Read("store");
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth[7..] != store["token"]!.GetValue<string>())
            return Refuse("Token do PDV inválido. Confira o token gerado na retaguarda.", 401);
        if (Digits(request.Headers["X-PDV-CNPJ"]) != store["matrixDocument"]!.GetValue<string>())
            return Refuse("O CNPJ da matriz não corresponde a este token.", 403);
        return Branch(request) is null ? Refuse("Filial não encontrada para o CNPJ informado.", 403) : null;
    }

    static JsonNode? Branch(HttpRequest request) =>
        Read("store")["branches"]!.AsArray().FirstOrDefault(branch => branch!["document"]!.GetValue<string>() == Digits(request.Headers["X-PDV-FILIAL"]));

    static IResult FileFrom(string sub, string name, string type)
    {
        var path = Path.Combine(folder, sub, Path.GetFileName(name));
        return File.Exists(path) ? Results.File(path, type) : Results.NotFound();
    }

    /// <summary>
    /// Answers only for the CNPJs listed in cnpj.json, with their stored entries, and gives 404 for
    /// any other number, unlike the Receita Federal register it stands in for, which knows every
    /// registered company.
    /// </summary>
    static JsonObject? FindCnpj(string document) =>
        Read("cnpj").AsArray().FirstOrDefault(item => item!["cnpj"]!.GetValue<string>() == Digits(document))?.DeepClone().AsObject();

    static JsonObject Ok(object? values = null)
    {
        var reply = values is null ? [] : JsonSerializer.SerializeToNode(values)!.AsObject();
        reply["ok"] = true;
        return reply;
    }

    static JsonNode? ById(string collection, long id) =>
        Read(collection).AsArray().FirstOrDefault(item => (long)Number(item!["id"]) == id)?.DeepClone();

    static async Task<IResult> PdvAsync(HttpRequest request)
    {
        if (Authorize(request) is { } refused) return refused;
        var query = request.Query;
        var body = request.HasJsonContentType() ? await Body(request) : [];
        long.TryParse(query["after"], out var after);
        long.TryParse(query["cursor"], out var cursor);
        switch (query["action"].ToString())
        {
            case "bootstrap":
            {
                var store = Read("store");
                var branch = Branch(request)!;
                return Results.Json(new JsonObject
                {
                    ["ok"] = true,
                    ["branchId"] = branch["id"]!.DeepClone(),
                    ["company"] = branch["company"]!.DeepClone(),
                    ["users"] = Read("users"),
                    ["departments"] = Read("departments"),
                    ["payments"] = Read("payments"),
                    ["exchangeCreditPayment"] = ById("payments", (long)Number(store["exchangeCreditPaymentId"])),
                    ["creditSalePayment"] = ById("payments", (long)Number(store["creditSalePaymentId"])),
                    ["cashOperations"] = store["cashOperations"]!.DeepClone(),
                    ["deliveryPriceRanges"] = store["deliveryPriceRanges"]!.DeepClone(),
                });
            }
            case "catalog":
            {
                var page = Read("products").AsArray().Where(product => Number(product!["id"]) > after)
                    .OrderBy(product => Number(product!["id"])).Take(50).Select(product => product!.DeepClone()).ToArray();
                return Results.Json(new JsonObject { ["ok"] = true, ["products"] = new JsonArray(page) });
            }
            case "customers":
            {
                var page = Read("customers").AsArray().Where(customer => Number(customer!["remoteId"]) > after)
                    .OrderBy(customer => Number(customer!["remoteId"])).Take(100).Select(customer => customer!.DeepClone()).ToArray();
                return Results.Json(new JsonObject { ["ok"] = true, ["customers"] = new JsonArray(page) });
            }
            case "credits":
            {
                var credits = Read("credits").AsArray();
                var changed = credits.Where(credit => Number(credit!["seq"]) > cursor)
                    .Select(credit => (JsonNode)new JsonObject { ["document"] = Text(credit!["document"]), ["balance"] = Number(credit["balance"]) }).ToArray();
                return Results.Json(new JsonObject { ["ok"] = true, ["credits"] = new JsonArray(changed), ["cursor"] = MaxSeq(credits, cursor).ToString() });
            }
            case "receivables":
            {
                var titles = Read("receivables").AsArray();
                var open = titles.Where(title => Text(title!["status"]) is "pendente" or "parcial").ToList();
                var sent = (cursor == 0 ? open : titles.Where(title => Number(title!["seq"]) > cursor)).Select(title => title!.DeepClone()).ToArray();
                return Results.Json(new JsonObject { ["ok"] = true, ["titles"] = new JsonArray(sent), ["openCount"] = open.Count, ["cursor"] = MaxSeq(titles, cursor).ToString() });
            }
            case "customer-cnpj":
                return FindCnpj(query["document"].ToString()) is { } found
                    ? Results.Json(new JsonObject { ["ok"] = true, ["cnpjLookup"] = found })
                    : Refuse("CNPJ não encontrado na consulta da Receita.");
            case "exchange-lookup":
            {
                var document = Digits(Text(body["document"]));
                var customer = Read("customers").AsArray().FirstOrDefault(item => Digits(Text(item!["document"])) == document);
                return Results.Json(new JsonObject
                {
                    ["ok"] = true, ["document"] = document, ["customer"] = customer?.DeepClone(), ["creditBalance"] = CreditOf(document),
                    ["sales"] = new JsonArray(Sales().Where(sale => Digits(Text(sale["customer"]?["document"])) == document).Select(ExchangeSale).ToArray()),
                });
            }
            case "exchange-search":
            {
                var term = Text(body["term"]).Trim();
                var mode = Text(body["mode"]);
                JsonObject? coupon = null;
                var sales = Sales().Where(sale => mode switch
                {
                    "coupon" => SaleItems(sale).Any(item => item.Item["exchangeCodes"]?.AsArray().Any(code => Text(code) == term) == true
                        && (coupon ??= new JsonObject { ["code"] = term, ["saleId"] = Text(sale["id"]), ["itemNumber"] = item.Number }) is not null),
                    "product" => SaleItems(sale).Any(item => Text(item.Item["name"]).Contains(term, StringComparison.OrdinalIgnoreCase) || Text(item.Item["ean"]) == term),
                    _ => Text(sale["customer"]?["name"]).Contains(term, StringComparison.OrdinalIgnoreCase) || Text(sale["saleNumber"]) == term,
                }).Select(ExchangeSale).ToArray();
                return Results.Json(new JsonObject { ["ok"] = true, ["sales"] = new JsonArray(sales), ["coupon"] = coupon });
            }
            case "credit-statement":
            {
                var document = Digits(Text(body["document"]));
                var credit = Read("credits").AsArray().FirstOrDefault(item => Text(item!["document"]) == document);
                var customer = Read("customers").AsArray().FirstOrDefault(item => Digits(Text(item!["document"])) == document);
                return Results.Json(new JsonObject
                {
                    ["ok"] = true, ["document"] = document, ["customerName"] = Text(customer?["name"]), ["creditBalance"] = CreditOf(document),
                    ["movements"] = credit?["movements"]?.DeepClone() ?? new JsonArray(),
                });
            }
            case "push":
                return Push(request, body);
            case "fiscal-upload":
                return await FiscalUploadAsync(request);
            case "quotation-mirror":
                foreach (var quotation in body["quotations"]?.AsArray() ?? [])
                    File.WriteAllText(Path.Combine(folder, "quotations", Path.GetFileName(Text(quotation!["id"])) + ".json"), quotation.ToJsonString(Indented));
                return Results.Json(Ok());
            case "quotation-email":
            {
                var recipient = Text(body["recipient"]);
                byte[] pdf;
                try { pdf = Convert.FromBase64String(Text(body["pdf"])); }
                catch (FormatException) { return Refuse("PDF do orçamento inválido."); }
                if (!recipient.Contains('@') || pdf.Length < 5 || !pdf.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
                    return Refuse("E-mail ou PDF do orçamento inválido.");
                var name = $"{DateTime.Now:yyyyMMddHHmmssfff}-orcamento-{Text(body["quotationNumber"])}";
                File.WriteAllText(Path.Combine(folder, "emails", name + ".txt"), $"Para: {recipient}\nAssunto: Orçamento nº {Text(body["quotationNumber"])}\nAnexo: {name}.pdf\n");
                File.WriteAllBytes(Path.Combine(folder, "emails", name + ".pdf"), pdf);
                return Results.Json(Ok());
            }
            default:
                return Refuse("Ação desconhecida: " + query["action"], 400);
        }
    }

    static long MaxSeq(JsonArray items, long cursor) => items.Select(item => (long)Number(item!["seq"])).Append(cursor).Max();

    static decimal? CreditOf(string document) =>
        Read("credits").AsArray().FirstOrDefault(item => Text(item!["document"]) == document) is { } credit ? Number(credit["balance"]) : null;

    static IEnumerable<JsonObject> Events(string type) =>
        Directory.GetFiles(Path.Combine(folder, "events"), "*.json").Select(path => JsonNode.Parse(File.ReadAllText(path))!.AsObject())
            .Where(item => Text(item["type"]) == type);

    static List<JsonObject> Sales() =>
        Events("sale").Select(item => item["payload"]!.AsObject()).Where(sale => Text(sale["status"]) != "cancelada")
            .Where(sale => !Events("sale_cancellation").Any(cancel => Text(cancel["payload"]?["saleId"]) == Text(sale["id"]))).ToList();

    static IEnumerable<(int Number, JsonObject Item)> SaleItems(JsonObject sale) =>
        (sale["items"]?.AsArray() ?? []).Select((item, index) => (index + 1, item!.AsObject())).Where(item => item.Item2["cancelled"]?.GetValue<bool>() != true);

    static JsonNode ExchangeSale(JsonObject sale)
    {
        var returned = Events("exchange").Select(item => item["payload"]!).Where(exchange => Text(exchange["saleId"]) == Text(sale["id"]))
            .SelectMany(exchange => exchange["items"]?.AsArray() ?? []).ToList();
        return new JsonObject
        {
            ["saleId"] = Text(sale["id"]), ["saleNumber"] = (int)Number(sale["saleNumber"]), ["documentType"] = Text(sale["documentType"]),
            ["documentName"] = Text(sale["documentName"]), ["date"] = Text(sale["date"]), ["total"] = Number(sale["total"]),
            ["terminalNumber"] = Text(sale["terminalNumber"]), ["customerName"] = Text(sale["customer"]?["name"]),
            ["items"] = new JsonArray(SaleItems(sale).Select(line =>
            {
                var quantity = Number(line.Item["quantity"]);
                var back = returned.Where(item => (int)Number(item!["saleItemNumber"]) == line.Number).Sum(item => Number(item!["quantity"]));
                return (JsonNode)new JsonObject
                {
                    ["itemNumber"] = line.Number, ["productId"] = (int)Number(line.Item["productId"]), ["code"] = Text(line.Item["ean"]),
                    ["name"] = Text(line.Item["name"]), ["quantity"] = quantity, ["returnedQuantity"] = back, ["availableQuantity"] = quantity - back,
                    ["unitPaid"] = quantity == 0 ? 0 : Math.Round(Number(line.Item["total"]) / quantity, 2), ["total"] = Number(line.Item["total"]),
                };
            }).ToArray()),
        };
    }

    // Each event is kept once per eventId: a repeated push is acknowledged without applying it again.
    static IResult Push(HttpRequest request, JsonObject body)
    {
        var id = Text(body["eventId"]);
        var type = Text(body["type"]);
        if (id.Length == 0 || type.Length == 0 || body["payload"] is not JsonObject payload)
            return Refuse("Evento sem identificação, tipo ou conteúdo.", 400);
        var path = Path.Combine(folder, "events", Path.GetFileName(id) + ".json");
        string document = Digits(Text(payload["customerDocument"]));
        lock (Gate)
        {
            if (!File.Exists(path))
            {
                body["branch"] = Digits(request.Headers["X-PDV-FILIAL"]);
                body["receivedAt"] = DateTimeOffset.Now.ToString("O");
                File.WriteAllText(path, body.ToJsonString(Indented));
                switch (type)
                {
                    case "exchange":
                        AddCredit(document, Number(payload["total"]) - Number(payload["cashRefund"]), "Troca da venda nº " + Text(payload["saleNumber"]), id);
                        break;
                    case "manual_credit":
                        AddCredit(document, Number(payload["amount"]), "Crédito manual: " + Text(payload["reason"]), id);
                        break;
                    case "customer":
                        SaveCustomer(payload);
                        break;
                    case "receivable_payment":
                        PayTitle(Text(payload["titleReference"]), Number(payload["amount"]));
                        break;
                    case "sale":
                        OpenCreditTitle(payload);
                        UseCredit(payload, -1, "Compra nº ");
                        break;
                    case "sale_cancellation":
                        if (Events("sale").FirstOrDefault(sale => Text(sale["eventId"]) == Text(payload["saleId"]))?["payload"] is JsonObject cancelled)
                        {
                            UseCredit(cancelled, 1, "Cancelamento da compra nº ");
                            UpdateTitle(Text(cancelled["id"]), title => title["status"] = "cancelada");
                        }
                        break;
                }
            }
        }
        return Results.Json(new JsonObject { ["ok"] = true, ["ackId"] = id, ["creditBalance"] = document.Length > 0 ? CreditOf(document) : null });
    }

    static void AddCredit(string document, decimal amount, string description, string reference)
    {
        if (document.Length == 0) return;
        var credits = Read("credits").AsArray();
        var credit = credits.FirstOrDefault(item => Text(item!["document"]) == document);
        if (credit is null) credits.Add(credit = new JsonObject { ["document"] = document, ["balance"] = 0m, ["movements"] = new JsonArray() });
        var balance = Number(credit["balance"]) + amount;
        credit["balance"] = balance;
        credit["seq"] = MaxSeq(credits, 0) + 1;
        credit["movements"]!.AsArray().Add(new JsonObject
        {
            ["date"] = DateTime.Now.ToString("yyyy-MM-dd"), ["description"] = description, ["amount"] = amount, ["balance"] = balance, ["reference"] = reference,
        });
        Write("credits", credits);
    }

    static void SaveCustomer(JsonObject customer)
    {
        var customers = Read("customers").AsArray();
        var document = Digits(Text(customer["document"]));
        var existing = customers.FirstOrDefault(item => document.Length > 0 && Digits(Text(item!["document"])) == document
            || Number(customer["remoteId"]) > 0 && Number(item!["remoteId"]) == Number(customer["remoteId"]));
        var saved = customer.DeepClone().AsObject();
        saved["remoteId"] = existing is null ? customers.Select(item => (long)Number(item!["remoteId"])).Append(0).Max() + 1 : Number(existing["remoteId"]);
        if (existing is not null) customers.Remove(existing);
        customers.Add(saved);
        Write("customers", customers);
    }

    // A sale paid (in part) with the store's credit-sale method becomes an open receivable titled by the sale id.
    static void OpenCreditTitle(JsonObject sale)
    {
        var amount = PaidWith(sale, "creditSalePaymentId");
        if (amount <= 0) return;
        var titles = Read("receivables").AsArray();
        titles.Add(new JsonObject
        {
            ["customerId"] = Number(sale["customer"]?["remoteId"]), ["reference"] = Text(sale["id"]), ["customerDocument"] = Digits(Text(sale["customer"]?["document"])),
            ["customerName"] = Text(sale["customer"]?["name"]), ["saleId"] = Text(sale["id"]), ["description"] = "Venda a crédito nº " + Text(sale["saleNumber"]),
            ["amount"] = amount, ["paid"] = 0m, ["document"] = "", ["issueDate"] = DateTime.Now.ToString("yyyy-MM-dd"),
            ["dueDate"] = Text(sale["creditDueDate"]), ["status"] = "pendente", ["seq"] = MaxSeq(titles, 0) + 1,
        });
        Write("receivables", titles);
    }

    // Store credit spent in a sale (the exchange-credit payment method) leaves the customer's balance.
    static void UseCredit(JsonObject sale, int sign, string description)
    {
        var amount = PaidWith(sale, "exchangeCreditPaymentId");
        if (amount > 0) AddCredit(Digits(Text(sale["customer"]?["document"])), sign * amount, description + Text(sale["saleNumber"]), Text(sale["id"]));
    }

    // What the sale paid with the store's payment method named by that setting.
    static decimal PaidWith(JsonObject sale, string method)
    {
        var id = Number(Read("store")[method]);
        return (sale["payments"]?.AsArray() ?? []).Where(payment => Number(payment!["methodId"]) == id).Sum(payment => Number(payment!["amount"]));
    }

    static void UpdateTitle(string reference, Action<JsonNode> change)
    {
        var titles = Read("receivables").AsArray();
        if (titles.FirstOrDefault(item => Text(item!["reference"]) == reference) is not { } title) return;
        change(title);
        title["seq"] = MaxSeq(titles, 0) + 1;
        Write("receivables", titles);
    }

    static void PayTitle(string reference, decimal amount) => UpdateTitle(reference, title =>
    {
        var paid = Number(title["paid"]) + amount;
        title["paid"] = paid;
        title["status"] = paid >= Number(title["amount"]) ? "pago" : paid > 0 ? "parcial" : "pendente";
    });

    // Keeps each processed fiscal XML with its metadata, once the file is whole XML and matches its hash.
    static async Task<IResult> FiscalUploadAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Refuse("Envio fiscal sem formulário.", 400);
        var form = await request.ReadFormAsync();
        var xml = form.Files["xml"];
        JsonObject metadata;
        try { metadata = JsonNode.Parse(form["metadata"].ToString())!.AsObject(); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or NullReferenceException) { return Refuse("Metadados fiscais inválidos.", 400); }
        if (xml is null || xml.Length == 0) return Refuse("XML fiscal ausente.", 400);
        using var buffer = new MemoryStream();
        await xml.CopyToAsync(buffer);
        var hash = Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
        var declared = Text(metadata["xmlHash"]) is { Length: > 0 } xmlHash ? xmlHash : Text(metadata["hash"]);
        if (declared.Length > 0 && !string.Equals(declared, hash, StringComparison.OrdinalIgnoreCase))
            return Refuse("O XML fiscal recebido não confere com o hash informado.");
        try { buffer.Position = 0; XDocument.Load(buffer); }
        catch (System.Xml.XmlException) { return Refuse("O arquivo enviado não é um XML fiscal válido."); }
        var target = Path.Combine(folder, "fiscal", Path.GetFileName(Text(metadata["terminalId"])) is { Length: > 0 } terminal ? terminal : "sem-terminal");
        Directory.CreateDirectory(target);
        var name = Path.GetFileName(xml.FileName);
        await File.WriteAllBytesAsync(Path.Combine(target, name), buffer.ToArray());
        await File.WriteAllTextAsync(Path.Combine(target, name + ".json"), metadata.ToJsonString(Indented));
        return Results.Json(Ok());
    }

    static async Task<IResult> TableAppBackupAsync(HttpRequest request)
    {
        if (Authorize(request) is { } refused) return refused;
        var body = await Body(request);
        var branch = Digits(request.Headers["X-PDV-FILIAL"]);
        var backups = Read("mesa_app") as JsonObject ?? [];
        if (Text(body["action"]) == "save")
        {
            if (body["backup"] is not JsonObject backup || Text(backup["store_id"]).Length == 0) return Refuse("Cópia do App Pedido na Mesa vazia.", 400);
            backups[branch] = backup.DeepClone();
            Write("mesa_app", backups);
            return Results.Json(Ok());
        }
        return Results.Json(new JsonObject { ["ok"] = true, ["message"] = "", ["backup"] = backups[branch]?.DeepClone() });
    }

    static async Task<IResult> DeliveryLinksAsync(HttpRequest request)
    {
        if (Authorize(request) is { } refused) return refused;
        var body = await Body(request);
        var all = Read("delivery_links") as JsonObject ?? [];
        var branch = Digits(request.Headers["X-PDV-FILIAL"]);
        var links = all[branch]?.AsArray() ?? [];
        if (Text(body["action"]) == "save")
        {
            foreach (var link in body["links"]?.AsArray() ?? [])
            {
                var same = links.FirstOrDefault(item => Text(item!["source"]) == Text(link!["source"]) && Text(item!["code"]) == Text(link!["code"]));
                if (same is not null && Number(same["updated_ms"]) > Number(link!["updated_ms"])) continue;
                if (same is not null) links.Remove(same);
                links.Add(link!.DeepClone());
            }
            all[branch] = links.DeepClone();
            Write("delivery_links", all);
            return Results.Json(Ok());
        }
        return Results.Json(new JsonObject { ["ok"] = true, ["message"] = "", ["links"] = links.DeepClone() });
    }

    // The store's own delivery app: orders placed by customers (pedido.php) wait here until the PDV
    // confirms it received them; the PDV reports their status and drives the shop's state and flags.
    static async Task<IResult> DeliveryAppAsync(HttpRequest request)
    {
        if (Authorize(request) is { } refused) return refused;
        var body = await Body(request);
        var app = DeliveryApp();
        var orders = app["pedidos"]!.AsArray();
        switch (request.Query["action"].ToString())
        {
            case "sync":
                foreach (var uuid in body["receipts"]?.AsArray() ?? [])
                    if (orders.FirstOrDefault(order => Text(order!["uuid"]) == Text(uuid)) is { } received) received["recebido"] = true;
                foreach (var status in body["status"]?.AsArray() ?? [])
                    if (orders.FirstOrDefault(order => Text(order!["uuid"]) == Text(status!["uuid"])) is { } order)
                    {
                        order["status"] = Text(status!["status"]);
                        order["motivo"] = Text(status["reason"]);
                    }
                app["preparados"] = Number(body["prepared"]);
                Write("deliveryapp", app);
                var pending = orders.Where(order => order!["recebido"]?.GetValue<bool>() != true && Text(order!["status"]) != "cancelado").Select(order => order!.DeepClone()).ToArray();
                var pause = app["loja"]!["pausaAte"];
                if (pause is not null && DateTimeOffset.TryParse(Text(pause), out var until) && until < DateTimeOffset.Now) app["loja"]!["pausaAte"] = null;
                app["flags"]!["promocoes"] = new JsonArray(app["flags"]!["promocoes"]!.AsArray()
                    .Where(promo => !DateTimeOffset.TryParse(Text(promo!["ate"]), out var end) || end > DateTimeOffset.Now).Select(promo => promo!.DeepClone()).ToArray());
                return Results.Json(new JsonObject { ["ok"] = true, ["pedidos"] = new JsonArray(pending), ["loja"] = app["loja"]!.DeepClone(), ["flags"] = app["flags"]!.DeepClone() });
            case "taxa":
            {
                var price = Number(body["preco"]);
                var products = Read("products").AsArray();
                var fee = products.FirstOrDefault(product => Text(product!["name"]) == "Taxa de entrega" && Number(product["price"]) == price);
                if (fee is null)
                {
                    fee = new JsonObject
                    {
                        ["id"] = products.Select(product => (long)Number(product!["id"])).Append(0).Max() + 1, ["name"] = "Taxa de entrega", ["department"] = "Delivery",
                        ["ean"] = "", ["unit"] = "UN", ["price"] = price, ["stock"] = 0, ["imagePath"] = "", ["imageVersion"] = "", ["deliveryEnabled"] = true,
                        ["fiscal"] = new JsonObject { ["codigo_interno"] = "TAXA", ["ncm_codigo"] = "00000000", ["cfop_codigo"] = "5102", ["origem_mercadoria"] = "0" },
                    };
                    products.Add(fee);
                    Write("products", products);
                }
                return Results.Json(new JsonObject { ["ok"] = true, ["id"] = (long)Number(fee["id"]) });
            }
            case "acao":
            {
                var flags = app["flags"]!.AsObject();
                switch (Text(body["action"]))
                {
                    case "cancelar":
                        if (orders.FirstOrDefault(order => Text(order!["uuid"]) == Text(body["uuid"])) is not { } cancelled) return Refuse("Pedido não encontrado.");
                        cancelled["status"] = "cancelado";
                        cancelled["motivo"] = Text(body["motivo"]);
                        break;
                    case "loja":
                        app["loja"]!["aberta"] = body["aberta"]?.GetValue<bool>() == true;
                        break;
                    case "pausar":
                        app["loja"]!["pausaAte"] = Number(body["minutos"]) > 0 ? DateTimeOffset.Now.AddMinutes((double)Number(body["minutos"])).ToString("O") : null;
                        break;
                    case "tempo_extra":
                        app["loja"]!["tempoExtra"] = Number(body["minutos"]);
                        break;
                    case "destaque" or "esgotado":
                    {
                        var list = flags[Text(body["action"]) == "destaque" ? "destaques" : "esgotados"]!.AsArray();
                        var id = (int)Number(body["id"]);
                        if (list.FirstOrDefault(item => (int)Number(item) == id) is { } present) list.Remove(present);
                        if (body["on"]?.GetValue<bool>() == true) list.Add(id);
                        break;
                    }
                    case "promocao":
                    {
                        var promos = flags["promocoes"]!.AsArray();
                        var id = (int)Number(body["id"]);
                        if (promos.FirstOrDefault(item => (int)Number(item!["id"]) == id) is { } previous) promos.Remove(previous);
                        if (Number(body["preco"]) > 0)
                            promos.Add(new JsonObject { ["id"] = id, ["preco"] = Number(body["preco"]), ["ate"] = DateTimeOffset.Now.AddMinutes((double)Number(body["minutos"])).ToString("O") });
                        break;
                    }
                    default:
                        return Refuse("Ação do delivery desconhecida.", 400);
                }
                Write("deliveryapp", app);
                return Results.Json(Ok());
            }
            default:
                return Refuse("Ação do delivery desconhecida.", 400);
        }
    }

    static async Task<IResult> PlaceDeliveryOrderAsync(HttpRequest request)
    {
        var order = await Body(request);
        if (order["itens"] is not JsonArray { Count: > 0 } || Text(order["cliente"]).Length == 0)
            return Refuse("Pedido sem cliente ou sem itens.", 400);
        var app = DeliveryApp();
        if (app["loja"]!["aberta"]?.GetValue<bool>() != true) return Refuse("A loja está fechada.");
        var orders = app["pedidos"]!.AsArray();
        order["uuid"] = Guid.NewGuid().ToString();
        order["numero"] = orders.Count + 1;
        order["criado"] = DateTimeOffset.Now.ToString("O");
        order["status"] = "novo";
        orders.Add(order);
        Write("deliveryapp", app);
        return Results.Json(new JsonObject { ["ok"] = true, ["uuid"] = order["uuid"]!.DeepClone(), ["numero"] = orders.Count });
    }

    static JsonObject DeliveryApp() => Read("deliveryapp") as JsonObject is { Count: > 0 } app ? app : new JsonObject
    {
        ["loja"] = new JsonObject { ["aberta"] = true, ["pausaAte"] = null },
        ["flags"] = new JsonObject { ["destaques"] = new JsonArray(), ["esgotados"] = new JsonArray(), ["promocoes"] = new JsonArray() },
        ["pedidos"] = new JsonArray(),
    };
}

// Realtime channel of the back office: a terminal connects with a ticket from realtime_ticket.php and is
// told "changed" (with what changed) whenever the back office's data change.
public sealed class BackOfficeHub : Hub
{
    public override Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        var ticket = http?.Request.Query["access_token"].ToString() is { Length: > 0 } query ? query
            : http?.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        if (!BackOffice.ValidTicket(ticket)) Context.Abort();
        return base.OnConnectedAsync();
    }
}
