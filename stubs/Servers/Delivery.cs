// Stand-in for iFood's merchant API (under /ifood: PDV_IFOOD_URL=http://127.0.0.1:5090/ifood) and 99Food's
// Open Delivery and menu APIs (under /99food: PDV_NINETYNINE_URL=http://127.0.0.1:5090/99food/v4/opendelivery,
// PDV_NINETYNINE_MENU_URL=http://127.0.0.1:5090/99food). It keeps stores, tokens, catalogs, orders and
// events in <data>/delivery.json. Orders are placed as a customer would, through
// POST /ifood/customer/orders and POST /99food/customer/orders (items from the store's catalog, or
// named with their price); the store side then sees them through polling.
// A store links itself the way iFood's partner portal does: POST /ifood/portal/authorize
// {userCode, merchantName} answers the authorization code; 99Food shops are registered with
// POST /99food/developer/shops {appId, shopId, secret?}, which answers the shop's secret (the app's
// secret when given, as the back office holds it; else a new one).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Serves both platforms from one State held under a single lock. Each handler runs through Locked,
/// which writes the whole state back to the JSON file after the handler returns, even for reads and
/// refused requests. Order status changes go through Move, which records an event; the polling
/// endpoints return those events for each platform and store until they are acknowledged.
/// </summary>
public static class Delivery
{
    private sealed class State
    {
        public List<IfoodMerchant> Merchants { get; set; } = [];
        public List<IfoodGrant> Grants { get; set; } = [];
        public List<JsonObject> Orders { get; set; } = [];
        public List<DeliveryEvent> Events { get; set; } = [];
        public List<JsonObject> Batches { get; set; } = [];
        public List<NinetyNineShop> Shops { get; set; } = [];
        public List<JsonObject> MenuTasks { get; set; } = [];
    }

    private sealed class IfoodMerchant
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string CatalogId { get; set; } = "";
        public List<JsonObject> Interruptions { get; set; } = [];
        public List<JsonObject> Categories { get; set; } = [];
        public List<JsonObject> Items { get; set; } = [];
    }

    /// <summary>A user code on its way to become tokens: clientId, code, verifier, then the authorization.</summary>
    private sealed class IfoodGrant
    {
        public string ClientId { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string Verifier { get; set; } = "";
        public DateTimeOffset ExpiresAt { get; set; }
        public string AuthorizationCode { get; set; } = "";
        public List<string> MerchantIds { get; set; } = [];
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset TokenExpiresAt { get; set; }
    }

    private sealed class NinetyNineShop
    {
        public string AppId { get; set; } = "";
        public string ShopId { get; set; } = "";
        public string Secret { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public DateTimeOffset TokenExpiresAt { get; set; }
        public string AuthToken { get; set; } = "";
        public JsonObject? Menu { get; set; }
    }

    private sealed class DeliveryEvent
    {
        public string Platform { get; set; } = "";
        public string Store { get; set; } = "";
        public string Id { get; set; } = "";
        public string OrderId { get; set; } = "";
        public string Code { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public bool Acknowledged { get; set; }
    }

    private static readonly object Gate = new();
    private static State state = new();
    private static string file = "";
    private static string imageFolder = "";

    public static void MapDelivery(this WebApplication app, string dataFolder)
    {
        file = Path.Combine(dataFolder, "delivery.json");
        imageFolder = Path.Combine(dataFolder, "delivery-images");
        if (File.Exists(file)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new State();
        MapIfood(app.MapGroup("/ifood"));
        MapNinetyNine(app.MapGroup("/99food"));
        app.MapGet("/delivery-images/{name}", (string name) =>
            File.Exists(Path.Combine(imageFolder, Path.GetFileName(name)))
                ? Results.File(Path.Combine(imageFolder, Path.GetFileName(name)))
                : Results.NotFound());
    }

    private static void MapIfood(RouteGroupBuilder g)
    {
        g.MapPost("/authentication/v1.0/oauth/userCode", (HttpRequest r) => Locked(() =>
        {
            var clientId = r.Form["clientId"].ToString();
            if (clientId.Length == 0) return IfoodError(400, "BadRequest", "clientId obrigatório.");
            var grant = new IfoodGrant { ClientId = clientId, UserCode = Code(8, "ABCDEFGHJKLMNPQRSTUVWXYZ"), Verifier = Token(), ExpiresAt = DateTimeOffset.Now.AddMinutes(10) };
            state.Grants.Add(grant);
            var portal = $"{r.Scheme}://{r.Host}/ifood/portal";
            return Results.Json(new { userCode = grant.UserCode, authorizationCodeVerifier = grant.Verifier, verificationUrl = portal, verificationUrlComplete = portal + "?code=" + grant.UserCode, expiresIn = 600 });
        }));

        // The merchant, logged in the partner portal, types the user code and authorizes the app for a store.
        g.MapPost("/portal/authorize", (JsonObject body) => Locked(() =>
        {
            var grant = state.Grants.FirstOrDefault(x => x.UserCode == Str(body, "userCode").Trim().ToUpperInvariant() && x.ExpiresAt > DateTimeOffset.Now);
            if (grant is null) return IfoodError(404, "NotFound", "Código inválido ou expirado.");
            var name = Str(body, "merchantName").Trim();
            var merchant = state.Merchants.FirstOrDefault(m => m.Name == name) ?? new IfoodMerchant { Id = Guid.NewGuid().ToString(), Name = name.Length > 0 ? name : "Loja", CatalogId = Guid.NewGuid().ToString() };
            if (!state.Merchants.Contains(merchant)) state.Merchants.Add(merchant);
            if (!grant.MerchantIds.Contains(merchant.Id)) grant.MerchantIds.Add(merchant.Id);
            grant.AuthorizationCode = Code(10, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789");
            return Results.Json(new { authorizationCode = grant.AuthorizationCode, merchantId = merchant.Id });
        }));

        g.MapPost("/authentication/v1.0/oauth/token", (HttpRequest r) => Locked(() =>
        {
            var f = r.Form;
            var grant = f["grantType"].ToString() switch
            {
                "authorization_code" => state.Grants.FirstOrDefault(x => x.AuthorizationCode.Length > 0 && x.AuthorizationCode == f["authorizationCode"]
                    && x.Verifier == f["authorizationCodeVerifier"] && x.ClientId == f["clientId"]),
                "refresh_token" => state.Grants.FirstOrDefault(x => x.RefreshToken.Length > 0 && x.RefreshToken == f["refreshToken"] && x.ClientId == f["clientId"]),
                _ => null
            };
            // The client secret is only required to be non-empty and is never compared with a
            // stored secret, so any value passes here, whereas iFood's token endpoint rejects a
            // wrong client secret.
            if (grant is null || f["clientSecret"].ToString().Length == 0) return IfoodError(401, "Unauthorized", "Credenciais ou código inválidos.");
            grant.AuthorizationCode = "";
            grant.AccessToken = Token();
            grant.RefreshToken = Token();
            grant.TokenExpiresAt = DateTimeOffset.Now.AddHours(6);
            return Results.Json(new { accessToken = grant.AccessToken, refreshToken = grant.RefreshToken, type = "bearer", expiresIn = 21600 });
        }));

        g.MapGet("/merchant/v1.0/merchants", (HttpRequest r) => Ifood(r, null, (grant, _) =>
            Results.Json(state.Merchants.Where(m => grant.MerchantIds.Contains(m.Id)).Select(m => new { id = m.Id, name = m.Name, corporateName = m.Name }))));

        g.MapGet("/merchant/v1.0/merchants/{m}/status", (HttpRequest r, string m) => Ifood(r, m, (_, merchant) =>
        {
            var closed = Active(merchant!).FirstOrDefault();
            return Results.Json(new[]
            {
                new
                {
                    operation = "delivery", available = closed is null, state = closed is null ? "OK" : "CLOSED",
                    message = new { title = closed is null ? "Loja aberta" : "Loja fechada", subtitle = closed is null ? "" : Str(closed, "description"), description = "" },
                    validations = closed is null ? [] : new[] { new { id = "unavailabilities", code = "unavailabilities.active", state = "CLOSED", message = new { title = "Interrupção ativa", subtitle = Str(closed, "description"), description = "" } } }
                }
            });
        }));

        g.MapGet("/merchant/v1.0/merchants/{m}/interruptions", (HttpRequest r, string m) => Ifood(r, m, (_, merchant) => Results.Json(merchant!.Interruptions)));

        g.MapPost("/merchant/v1.0/merchants/{m}/interruptions", (HttpRequest r, string m, JsonObject body) => Ifood(r, m, (_, merchant) =>
        {
            if (!DateTimeOffset.TryParse(Str(body, "start"), out var start) || !DateTimeOffset.TryParse(Str(body, "end"), out var end) || end <= start)
                return IfoodError(400, "BadRequest", "Início e fim da interrupção inválidos.");
            var id = Str(body, "id").Length > 0 ? Str(body, "id") : Guid.NewGuid().ToString();
            var interruption = new JsonObject { ["id"] = id, ["description"] = Str(body, "description"), ["start"] = start.ToString("O"), ["end"] = end.ToString("O") };
            merchant!.Interruptions.Add(interruption);
            return Results.Created("", interruption);
        }));

        g.MapDelete("/merchant/v1.0/merchants/{m}/interruptions/{id}", (HttpRequest r, string m, string id) => Ifood(r, m, (_, merchant) =>
            merchant!.Interruptions.RemoveAll(i => Str(i, "id") == id) > 0 ? Results.NoContent() : IfoodError(404, "NotFound", "Interrupção não encontrada.")));

        g.MapGet("/events/v1.0/events:polling", (HttpRequest r) => Ifood(r, null, (grant, _) =>
        {
            var wanted = r.Headers["x-polling-merchants"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var events = state.Events.Where(e => e.Platform == "ifood" && !e.Acknowledged && grant.MerchantIds.Contains(e.Store)
                && (wanted.Length == 0 || wanted.Contains(e.Store))).Take(100).ToList();
            return events.Count == 0 ? Results.NoContent() : Results.Json(events.Select(e => new
            {
                id = e.Id, code = e.Code[..Math.Min(3, e.Code.Length)], fullCode = e.Code, orderId = e.OrderId, merchantId = e.Store, createdAt = e.CreatedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }));
        }));

        g.MapPost("/events/v1.0/events/acknowledgment", (HttpRequest r, JsonArray body) => Ifood(r, null, (grant, _) =>
        {
            var ids = body.OfType<JsonObject>().Select(x => Str(x, "id")).ToHashSet();
            foreach (var e in state.Events.Where(e => e.Platform == "ifood" && ids.Contains(e.Id) && grant.MerchantIds.Contains(e.Store))) e.Acknowledged = true;
            return Results.Accepted();
        }));

        g.MapGet("/order/v1.0/orders/{id}", (HttpRequest r, string id) => IfoodOrder(r, id, o => Results.Json(o)));

        foreach (var (action, from, to) in new[]
        {
            ("confirm", new[] { "PLACED" }, "CONFIRMED"),
            ("startPreparation", new[] { "CONFIRMED" }, "PREPARATION_STARTED"),
            ("readyToPickup", new[] { "CONFIRMED", "PREPARATION_STARTED" }, "READY_TO_PICKUP"),
            ("dispatch", new[] { "CONFIRMED", "PREPARATION_STARTED", "READY_TO_PICKUP" }, "DISPATCHED"),
        })
        {
            g.MapPost("/order/v1.0/orders/{id}/" + action, (HttpRequest r, string id) => IfoodOrder(r, id, o =>
            {
                if (!from.Contains(Str(o, "status"))) return IfoodError(400, "InvalidTransition", $"Pedido em {Str(o, "status")} não aceita {action}.");
                Move(o, "ifood", to);
                return Results.Accepted();
            }));
        }

        g.MapGet("/order/v1.0/orders/{id}/cancellationReasons", (HttpRequest r, string id) => IfoodOrder(r, id, o =>
            Str(o, "status") is "CONCLUDED" or "CANCELLED" ? Results.NoContent()
                : Results.Json(IfoodReasons.Select(x => new { cancelCodeId = x.Code, description = x.Description }))));

        g.MapPost("/order/v1.0/orders/{id}/requestCancellation", (HttpRequest r, string id, JsonObject body) => IfoodOrder(r, id, o =>
        {
            if (Str(o, "status") is "CONCLUDED" or "CANCELLED") return IfoodError(400, "InvalidTransition", "Pedido encerrado não pode ser cancelado.");
            if (IfoodReasons.All(x => x.Code != Str(body, "cancellationCode"))) return IfoodError(400, "BadRequest", "cancellationCode inválido.");
            Raise("ifood", o, "CANCELLATION_REQUESTED");
            Move(o, "ifood", "CANCELLED");
            return Results.Accepted();
        }));

        g.MapGet("/catalog/v2.0/merchants/{m}/catalogs", (HttpRequest r, string m) => Ifood(r, m, (_, merchant) =>
            Results.Json(new[] { new { catalogId = merchant!.CatalogId, context = new[] { "DEFAULT" }, status = "AVAILABLE" } })));

        g.MapGet("/catalog/v2.0/merchants/{m}/catalogs/{c}/categories", (HttpRequest r, string m, string c) => Ifood(r, m, (_, merchant) =>
            c != merchant!.CatalogId ? IfoodError(404, "NotFound", "Catálogo não encontrado.") : Results.Json(merchant.Categories.Select(cat => new
            {
                id = Str(cat, "id"), name = Str(cat, "name"), status = Str(cat, "status"),
                items = merchant.Items.Where(i => Str(i, "categoryId") == Str(cat, "id")).Select(i => new
                {
                    id = Str(i, "id"), name = Str(i, "name"), externalCode = Str(i, "externalCode"), status = Str(i, "status"), price = new { value = Num(i, "price") }
                })
            }))));

        g.MapPost("/catalog/v2.0/merchants/{m}/catalogs/{c}/categories", (HttpRequest r, string m, string c, JsonObject body) => Ifood(r, m, (_, merchant) =>
        {
            if (c != merchant!.CatalogId) return IfoodError(404, "NotFound", "Catálogo não encontrado.");
            if (Str(body, "name").Trim().Length == 0) return IfoodError(400, "BadRequest", "Nome da categoria obrigatório.");
            var category = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = Str(body, "name").Trim(), ["status"] = Str(body, "status") };
            merchant.Categories.Add(category);
            return Results.Json(category, statusCode: 201);
        }));

        g.MapPut("/catalog/v2.0/merchants/{m}/items", (HttpRequest r, string m, JsonObject body) => Ifood(r, m, (_, merchant) =>
        {
            var item = body["item"] as JsonObject;
            var product = (body["products"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
            if (item is null || product is null || Str(item, "id").Length == 0) return IfoodError(400, "BadRequest", "item e products são obrigatórios.");
            if (merchant!.Categories.All(c => Str(c, "id") != Str(item, "categoryId"))) return IfoodError(400, "BadRequest", "Categoria do item não existe.");
            if (Str(product, "name").Trim().Length == 0 || Num(item["value"] as JsonObject ?? [], "originalValue") <= 0)
                return IfoodError(400, "BadRequest", "Item sem nome ou sem preço.", [new { field = "value.originalValue", message = "deve ser maior que zero" }]);
            merchant.Items.RemoveAll(i => Str(i, "id") == Str(item, "id"));
            merchant.Items.Add(new JsonObject
            {
                ["id"] = Str(item, "id"), ["categoryId"] = Str(item, "categoryId"), ["name"] = Str(product, "name").Trim(),
                ["externalCode"] = Str(product, "externalCode"), ["status"] = Str(item, "status"),
                ["price"] = Num(item["value"] as JsonObject ?? [], "originalValue"), ["imagePath"] = Str(product, "imagePath"), ["payload"] = body.DeepClone()
            });
            return Results.Ok();
        }));

        g.MapPatch("/catalog/v2.0/merchants/{m}/items/externalCode", (HttpRequest r, string m, JsonObject body) => Ifood(r, m, (_, merchant) =>
        {
            var item = merchant!.Items.FirstOrDefault(i => Str(i, "id") == Str(body, "itemId"));
            if (item is null) return IfoodError(404, "NotFound", "Item não encontrado.");
            if (merchant.Items.Any(i => i != item && Str(i, "externalCode") == Str(body, "externalCode"))) return IfoodError(409, "Conflict", "Código externo já usado.");
            item["externalCode"] = Str(body, "externalCode");
            return Results.Ok();
        }));

        foreach (var (path, field) in new[] { ("/products/price", "price"), ("/products/status", "status") })
        {
            g.MapPatch("/catalog/v2.0/merchants/{m}" + path, (HttpRequest r, string m, JsonArray body) => Ifood(r, m, (_, merchant) =>
            {
                var results = new JsonArray();
                foreach (var change in body.OfType<JsonObject>())
                {
                    var id = Str(change, "itemId");
                    var item = merchant!.Items.FirstOrDefault(i => Str(i, "externalCode") == id || Str(i, "id") == id);
                    var ok = item is not null && (field == "price" ? Num(change["price"] as JsonObject ?? [], "value") > 0 : Str(change, "status") is "AVAILABLE" or "UNAVAILABLE");
                    if (ok) item![field] = field == "price" ? Num(change["price"] as JsonObject ?? [], "value") : Str(change, "status");
                    results.Add(new JsonObject { ["resourceId"] = id, ["result"] = ok ? "SUCCESS" : item is null ? "NOT_FOUND" : "INVALID" });
                }
                var batch = new JsonObject { ["batchId"] = Guid.NewGuid().ToString(), ["merchantId"] = m, ["batchStatus"] = "COMPLETED", ["results"] = results };
                state.Batches.Add(batch);
                return Results.Json(new { batchId = Str(batch, "batchId") }, statusCode: 202);
            }));
        }

        g.MapGet("/catalog/v2.0/merchants/{m}/batch/{batchId}", (HttpRequest r, string m, string batchId) => Ifood(r, m, (_, _) =>
            state.Batches.FirstOrDefault(b => Str(b, "batchId") == batchId && Str(b, "merchantId") == m) is { } batch
                ? Results.Json(batch) : IfoodError(404, "NotFound", "Lote não encontrado.")));

        g.MapPost("/catalog/v2.0/merchants/{m}/image/upload", (HttpRequest r, string m, JsonObject body) => Ifood(r, m, (_, _) =>
        {
            var image = Str(body, "image");
            var ext = image.StartsWith("data:image/png;base64,") ? ".png" : image.StartsWith("data:image/jpeg;base64,") ? ".jpg" : "";
            byte[] bytes;
            try { bytes = Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]); }
            catch (FormatException) { ext = ""; bytes = []; }
            if (ext.Length == 0 || bytes.Length == 0) return IfoodError(400, "BadRequest", "Imagem deve ser PNG ou JPEG em base64.");
            var name = m + "/" + Guid.NewGuid().ToString("N") + ext;
            Directory.CreateDirectory(Path.Combine(imageFolder, m));
            File.WriteAllBytes(Path.Combine(imageFolder, name), bytes);
            return Results.Json(new { imagePath = name });
        }));

        // The customer's app: an order for a store, with items of its catalog (by id or externalCode) or named with their price.
        g.MapPost("/customer/orders", (JsonObject body) => Locked(() =>
        {
            var merchant = state.Merchants.FirstOrDefault(m => m.Id == Str(body, "merchantId"));
            if (merchant is null) return IfoodError(404, "NotFound", "Loja não encontrada.");
            if (Active(merchant).Any()) return IfoodError(409, "StoreClosed", "A loja está fechada.");
            var (items, error) = CustomerItems(body, code => merchant.Items.FirstOrDefault(i => (Str(i, "id") == code || Str(i, "externalCode") == code) && Str(i, "status") == "AVAILABLE")
                is { } i ? (Str(i, "externalCode"), Str(i, "name"), Num(i, "price")) : null);
            if (error.Length > 0) return IfoodError(400, "BadRequest", error);
            var now = DateTimeOffset.UtcNow;
            var takeout = body["address"] is not JsonObject;
            var address = body["address"] as JsonObject ?? [];
            var customer = body["customer"] as JsonObject ?? [];
            var (subtotal, fee, online, method, changeFor) = Totals(body, items);
            var order = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["status"] = "PLACED", ["merchant"] = new JsonObject { ["id"] = merchant.Id, ["name"] = merchant.Name },
                ["displayId"] = (state.Orders.Count(o => Str(o, "platform") == "ifood") % 9000 + 1000).ToString(), ["platform"] = "ifood",
                ["orderType"] = takeout ? "TAKEOUT" : "DELIVERY", ["orderTiming"] = "IMMEDIATE", ["salesChannel"] = "IFOOD",
                ["createdAt"] = Stamp(now), ["extraInfo"] = Str(body, "notes"),
                ["customer"] = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["name"] = Str(customer, "name"), ["documentNumber"] = Str(customer, "document"),
                    ["phone"] = new JsonObject { ["number"] = Str(customer, "phone"), ["localizer"] = Str(customer, "phone").Length > 0 ? "" : Code(8, "0123456789") }
                },
                ["items"] = new JsonArray(items.Select((x, i) => (JsonNode)new JsonObject
                {
                    ["index"] = i + 1, ["id"] = Guid.NewGuid().ToString(), ["externalCode"] = x.Code, ["name"] = x.Name, ["quantity"] = x.Quantity,
                    ["unitPrice"] = x.UnitPrice, ["optionsPrice"] = x.OptionsPrice, ["totalPrice"] = x.Total, ["observations"] = x.Notes,
                    ["options"] = new JsonArray(x.Options.Select(op => (JsonNode)new JsonObject { ["externalCode"] = op.Code, ["name"] = op.Name, ["quantity"] = op.Quantity, ["unitPrice"] = op.UnitPrice }).ToArray())
                }).ToArray()),
                ["total"] = new JsonObject { ["subTotal"] = subtotal, ["deliveryFee"] = fee, ["benefits"] = 0, ["orderAmount"] = subtotal + fee },
                ["payments"] = new JsonObject
                {
                    ["prepaid"] = online ? subtotal + fee : 0, ["pending"] = online ? 0 : subtotal + fee,
                    ["methods"] = new JsonArray(new JsonObject { ["value"] = subtotal + fee, ["currency"] = "BRL", ["method"] = method, ["type"] = online ? "ONLINE" : "OFFLINE", ["cash"] = new JsonObject { ["changeFor"] = changeFor } })
                }
            };
            if (takeout) order["takeout"] = new JsonObject { ["mode"] = "DEFAULT", ["takeoutDateTime"] = Stamp(now.AddMinutes(30)) };
            else order["delivery"] = new JsonObject
            {
                ["mode"] = "DEFAULT", ["deliveredBy"] = Str(body, "deliveredBy") is { Length: > 0 } by ? by.ToUpperInvariant() : "MERCHANT",
                ["deliveryDateTime"] = Stamp(now.AddMinutes(45)), ["pickupCode"] = Code(4, "0123456789"), ["observations"] = Str(address, "observations"),
                ["deliveryAddress"] = new JsonObject
                {
                    ["streetName"] = Str(address, "street"), ["streetNumber"] = Str(address, "number"), ["complement"] = Str(address, "complement"),
                    ["neighborhood"] = Str(address, "neighborhood"), ["city"] = Str(address, "city"), ["state"] = Str(address, "state"),
                    ["postalCode"] = Str(address, "postalCode"), ["reference"] = Str(address, "reference"),
                    ["formattedAddress"] = string.Join(", ", new[] { Str(address, "street"), Str(address, "number") }.Where(x => x.Length > 0))
                }
            };
            state.Orders.Add(order);
            Raise("ifood", order, "PLACED");
            return Results.Json(new { id = Str(order, "id"), displayId = Str(order, "displayId"), total = subtotal + fee }, statusCode: 201);
        }));

        // The delivery company or the customer finishes an order on iFood's side.
        g.MapPost("/customer/orders/{id}/conclude", (string id) => Locked(() =>
            state.Orders.FirstOrDefault(o => Str(o, "id") == id && Str(o, "platform") == "ifood") is not { } o ? IfoodError(404, "NotFound", "Pedido não encontrado.")
                : Str(o, "status") != "DISPATCHED" ? IfoodError(400, "InvalidTransition", "Pedido ainda não saiu para entrega.")
                : Done(() => Move(o, "ifood", "CONCLUDED"))));
    }

    private static readonly (string Code, string Description)[] IfoodReasons =
    [
        ("501", "Problemas de sistema"), ("502", "Pedido em duplicidade"), ("503", "Item indisponível"),
        ("504", "Restaurante sem motoboy"), ("505", "Cardápio desatualizado"), ("506", "Pedido fora da área de entrega"),
        ("507", "Cliente golpista / trote"), ("508", "Fora do horário do delivery"), ("509", "Dificuldades internas do restaurante"),
    ];

    private static IEnumerable<JsonObject> Active(IfoodMerchant merchant) => merchant.Interruptions.Where(i =>
        DateTimeOffset.Parse(Str(i, "start"), CultureInfo.InvariantCulture) <= DateTimeOffset.Now && DateTimeOffset.Parse(Str(i, "end"), CultureInfo.InvariantCulture) > DateTimeOffset.Now);

    private static IResult Ifood(HttpRequest r, string? merchantId, Func<IfoodGrant, IfoodMerchant?, IResult> handle) => Locked(() =>
    {
        var token = r.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase).Trim();
        var grant = state.Grants.FirstOrDefault(x => x.AccessToken.Length > 0 && x.AccessToken == token);
        if (grant is null || grant.TokenExpiresAt < DateTimeOffset.Now) return IfoodError(401, "Unauthorized", "Token inválido ou expirado.");
        var merchant = merchantId is null ? null : state.Merchants.FirstOrDefault(m => m.Id == merchantId);
        if (merchantId is not null && (merchant is null || !grant.MerchantIds.Contains(merchantId))) return IfoodError(403, "Forbidden", "Loja não autorizada para este aplicativo.");
        return handle(grant, merchant);
    });

    private static IResult IfoodOrder(HttpRequest r, string id, Func<JsonObject, IResult> handle) => Ifood(r, null, (grant, _) =>
        state.Orders.FirstOrDefault(o => Str(o, "id") == id && Str(o, "platform") == "ifood" && grant.MerchantIds.Contains(Str(o["merchant"] as JsonObject ?? [], "id"))) is { } o
            ? handle(o) : IfoodError(404, "NotFound", "Pedido não encontrado."));

    private static IResult IfoodError(int status, string code, string message, object[]? details = null) =>
        Results.Json(new { error = new { code, message, details = details ?? [] } }, statusCode: status);

    private static void MapNinetyNine(RouteGroupBuilder g)
    {
        g.MapPost("/developer/shops", (JsonObject body) => Locked(() =>
        {
            var (appId, shopId) = (Str(body, "appId").Trim(), Str(body, "shopId").Trim());
            if (appId.Length == 0 || shopId.Length == 0) return Results.BadRequest(new { message = "appId e shopId são obrigatórios." });
            var shop = state.Shops.FirstOrDefault(s => s.AppId == appId && s.ShopId == shopId);
            if (shop is null) state.Shops.Add(shop = new NinetyNineShop { AppId = appId, ShopId = shopId, Secret = Str(body, "secret") is { Length: > 0 } secret ? secret : Token() });
            return Results.Json(new { appId, shopId, secret = shop.Secret });
        }));

        var od = g.MapGroup("/v4/opendelivery");
        od.MapPost("/oauth/token", (HttpRequest r) => Locked(() =>
        {
            var f = r.Form;
            var shop = state.Shops.FirstOrDefault(s => s.AppId + "_" + s.ShopId == f["client_id"] && s.Secret == f["client_secret"]);
            if (shop is null || f["grant_type"] != "client_credentials") return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            shop.AccessToken = Token();
            shop.TokenExpiresAt = DateTimeOffset.Now.AddHours(2);
            return Results.Json(new { access_token = shop.AccessToken, token_type = "bearer", expires_in = 7200 });
        }));

        od.MapGet("/v1/events:polling", (HttpRequest r) => NinetyNine(r, shop =>
        {
            var types = r.Query["eventType"].Select(x => x ?? "").ToHashSet();
            var from = DateTimeOffset.TryParse(r.Query["fromTime"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : DateTimeOffset.MinValue;
            var events = state.Events.Where(e => e.Platform == "99food" && e.Store == shop.ShopId && !e.Acknowledged && e.CreatedAt >= from
                && (types.Count == 0 || types.Contains(e.Code))).ToList();
            return events.Count == 0 ? Results.NoContent() : Results.Json(events.Select(e => new
            {
                eventId = e.Id, eventType = e.Code, orderId = e.OrderId, orderURL = "/v1/orders/" + e.OrderId, createdAt = e.CreatedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), sourceAppId = shop.AppId
            }));
        }));

        od.MapPost("/v1/events/acknowledgment", (HttpRequest r, JsonArray body) => NinetyNine(r, shop =>
        {
            var ids = body.OfType<JsonObject>().Select(x => Str(x, "id")).ToHashSet();
            foreach (var e in state.Events.Where(e => e.Platform == "99food" && e.Store == shop.ShopId && ids.Contains(e.Id))) e.Acknowledged = true;
            return Results.Accepted();
        }));

        od.MapGet("/v1/orders/{id}", (HttpRequest r, string id) => NinetyNineOrder(r, id, o => Results.Json(Public(o))));

        foreach (var (action, from, to) in new[]
        {
            ("confirm", new[] { "CREATED" }, "CONFIRMED"),
            ("readyForPickup", new[] { "CONFIRMED" }, "READY_FOR_PICKUP"),
            ("dispatch", new[] { "CONFIRMED", "READY_FOR_PICKUP" }, "DISPATCHED"),
            ("delivered", new[] { "DISPATCHED" }, "DELIVERED"),
            ("pickedUp", new[] { "READY_FOR_PICKUP" }, "CONCLUDED"),
        })
        {
            od.MapPost("/v1/orders/{id}/" + action, (HttpRequest r, string id) => NinetyNineOrder(r, id, o =>
            {
                if (!from.Contains(Str(o, "status"))) return Results.Json(new { title = "Transição inválida", status = 422, detail = $"Pedido em {Str(o, "status")} não aceita {action}." }, statusCode: 422);
                if (action == "delivered" && Str(o, "codeValidated") != "true" && (o["requireCode"]?.GetValue<bool>() ?? false))
                    return Results.Json(new { title = "Código não validado", status = 422, detail = "Valide o código de entrega do cliente." }, statusCode: 422);
                Move(o, "99food", to);
                return Results.Accepted();
            }));
        }

        od.MapPost("/v1/orders/{id}/validateCode", (HttpRequest r, string id) => NinetyNineOrder(r, id, o =>
        {
            if (r.Query["deliveryCode"] != Str(o, "deliveryCode")) return Results.Json(new { title = "Código inválido", status = 400, detail = "O código não confere." }, statusCode: 400);
            o["codeValidated"] = "true";
            return Results.Accepted();
        }));

        od.MapPost("/v1/orders/{id}/requestCancellation", (HttpRequest r, string id, JsonObject body) => NinetyNineOrder(r, id, o =>
        {
            if (Str(o, "status") is "CONCLUDED" or "DELIVERED" or "CANCELLED" || Str(body, "cancellationCode").Length == 0)
                return Results.Json(new { title = "Cancelamento recusado", status = 422, detail = "Pedido encerrado ou sem código de cancelamento." }, statusCode: 422);
            Raise("99food", o, "CANCELLATION_REQUESTED");
            Move(o, "99food", "CANCELLED");
            return Results.Accepted();
        }));

        od.MapPost("/v1/orders/{id}/acceptCancellation", (HttpRequest r, string id) => NinetyNineOrder(r, id, o =>
            o["customerCancellation"] is null ? Results.Json(new { title = "Sem pedido de cancelamento", status = 422 }, statusCode: 422)
                : Done(() => { o.Remove("customerCancellation"); Move(o, "99food", "CANCELLED"); })));

        od.MapPost("/v1/orders/{id}/denyCancellation", (HttpRequest r, string id, JsonObject body) => NinetyNineOrder(r, id, o =>
            o["customerCancellation"] is null || Str(body, "cancellationCode").Length == 0 ? Results.Json(new { title = "Sem pedido de cancelamento", status = 422 }, statusCode: 422)
                : Done(() => { o.Remove("customerCancellation"); Raise("99food", o, "CANCELLED_DENIED"); })));

        // Menu and images (errno/errmsg/data answers).
        g.MapGet("/v1/auth/authtoken/get", (HttpRequest r) => MenuShop(r, shop =>
            shop.AuthToken.Length == 0 ? Errno(10002, "auth_token not generated") : Errno(0, "ok", new JsonObject { ["auth_token"] = shop.AuthToken })));

        g.MapGet("/v1/auth/authtoken/refresh", (HttpRequest r) => MenuShop(r, shop =>
        {
            shop.AuthToken = Token();
            return Errno(0, "ok");
        }));

        g.MapPost("/v1/item/item/upload", (JsonObject body) => Locked(() =>
        {
            var shop = state.Shops.FirstOrDefault(s => s.AuthToken.Length > 0 && s.AuthToken == Str(body, "auth_token"));
            if (shop is null) return Errno(10003, "invalid auth_token");
            var failed = new JsonArray();
            var items = (body["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            var ids = items.Select(i => Str(i, "app_item_id")).ToHashSet();
            foreach (var item in items.Where(i => Str(i, "item_name").Trim().Length == 0 || (long)Num(i, "price") <= 0))
                failed.Add(new JsonObject { ["itemName"] = Str(item, "item_name"), ["appItemID"] = Str(item, "app_item_id"), ["operationType"] = "item", ["message"] = "nome ou preço inválido" });
            foreach (var category in (body["categories"] as JsonArray)?.OfType<JsonObject>() ?? [])
                foreach (var missing in (category["app_item_ids"] as JsonArray ?? []).Select(x => x?.ToString() ?? "").Where(x => !ids.Contains(x)))
                    failed.Add(new JsonObject { ["categoryName"] = Str(category, "category_name"), ["appItemID"] = missing, ["operationType"] = "category", ["message"] = "item inexistente" });
            if (body["menus"] is not JsonArray { Count: > 0 })
                failed.Add(new JsonObject { ["menuName"] = "menu", ["operationType"] = "menu", ["message"] = "menu ausente" });
            body.Remove("auth_token");
            if (failed.Count == 0) shop.Menu = body;
            var task = new JsonObject { ["taskID"] = state.MenuTasks.Count + 1, ["shop"] = shop.ShopId, ["status"] = failed.Count == 0 ? 1 : 2,
                ["message"] = failed.Count == 0 ? "sucesso" : "falha", ["operationList"] = new JsonArray(new JsonObject { ["failedList"] = failed }) };
            state.MenuTasks.Add(task);
            return Errno(0, "ok", new JsonObject { ["taskID"] = (int)task["taskID"]! });
        }));

        g.MapGet("/v1/item/item/getMenuTaskInfo", (HttpRequest r) => Locked(() =>
        {
            var shop = state.Shops.FirstOrDefault(s => s.AuthToken.Length > 0 && s.AuthToken == r.Query["auth_token"]);
            var task = state.MenuTasks.FirstOrDefault(t => t["taskID"]!.ToString() == r.Query["task_id"] && Str(t, "shop") == shop?.ShopId);
            return shop is null ? Errno(10003, "invalid auth_token") : task is null ? Errno(10004, "task not found") : Errno(0, "ok", (JsonObject)task.DeepClone());
        }));

        g.MapPost("/v3/image/image/uploadImage", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var file = form.Files["image_file"];
            return Locked(() =>
            {
                if (state.Shops.All(s => s.AuthToken.Length == 0 || s.AuthToken != form["auth_token"])) return Errno(10003, "invalid auth_token");
                var ext = Path.GetExtension(file?.FileName ?? "").ToLowerInvariant();
                if (file is null || file.Length == 0 || ext is not (".jpg" or ".jpeg" or ".png")) return Errno(10006, "image must be jpg or png");
                var name = Guid.NewGuid().ToString("N") + ext;
                Directory.CreateDirectory(imageFolder);
                using (var stream = File.Create(Path.Combine(imageFolder, name))) file.CopyTo(stream);
                return Errno(0, "ok", new JsonObject { ["giftUrl"] = $"{r.Scheme}://{r.Host}/delivery-images/{name}" });
            });
        });

        // The customer's app: an order for a shop, with items of its menu (app_item_id) or named with their price.
        g.MapPost("/customer/orders", (JsonObject body) => Locked(() =>
        {
            var shop = state.Shops.FirstOrDefault(s => s.ShopId == Str(body, "shopId"));
            if (shop is null) return Results.NotFound(new { message = "Loja não encontrada." });
            var menuItems = (shop.Menu?["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            var (items, error) = CustomerItems(body, code => menuItems.FirstOrDefault(i => Str(i, "app_item_id") == code && (long)Num(i, "status") == 1)
                is { } i ? (Str(i, "app_item_id"), Str(i, "item_name"), Num(i, "price") / 100) : null);
            if (error.Length > 0) return Results.BadRequest(new { message = error });
            var now = DateTimeOffset.UtcNow;
            var takeout = body["address"] is not JsonObject;
            var address = body["address"] as JsonObject ?? [];
            var customer = body["customer"] as JsonObject ?? [];
            var (subtotal, fee, online, method, changeFor) = Totals(body, items);
            static JsonObject Money(decimal v) => new() { ["value"] = v, ["currency"] = "BRL" };
            var order = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["status"] = "CREATED", ["platform"] = "99food", ["shop"] = shop.ShopId,
                ["displayId"] = (state.Orders.Count(o => Str(o, "platform") == "99food") % 9000 + 1000).ToString(),
                ["deliveryCode"] = Code(4, "0123456789"), ["requireCode"] = Str(body, "requireCode") == "true",
                ["type"] = takeout ? "TAKEOUT" : "DELIVERY", ["createdAt"] = Stamp(now), ["extraInfo"] = Str(body, "notes"),
                ["customer"] = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["name"] = Str(customer, "name"), ["documentNumber"] = Str(customer, "document"),
                    ["phone"] = new JsonObject { ["number"] = Str(customer, "phone"), ["extension"] = "" }
                },
                ["items"] = new JsonArray(items.Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["externalCode"] = x.Code, ["name"] = x.Name, ["quantity"] = x.Quantity,
                    ["unitPrice"] = Money(x.UnitPrice), ["totalPrice"] = Money(x.Total), ["specialInstructions"] = x.Notes,
                    ["options"] = new JsonArray(x.Options.Select(op => (JsonNode)new JsonObject { ["externalCode"] = op.Code, ["name"] = op.Name, ["quantity"] = op.Quantity, ["unitPrice"] = Money(op.UnitPrice) }).ToArray())
                }).ToArray()),
                ["otherFees"] = new JsonArray(new JsonObject { ["type"] = "DELIVERY_FEE", ["receivedBy"] = "MERCHANT", ["price"] = Money(fee) }),
                ["discounts"] = new JsonArray(),
                ["total"] = new JsonObject { ["itemsPrice"] = Money(subtotal), ["otherFees"] = Money(fee), ["discount"] = Money(0), ["orderAmount"] = Money(subtotal + fee) },
                ["payments"] = new JsonObject
                {
                    ["prepaid"] = online ? subtotal + fee : 0, ["pending"] = online ? 0 : subtotal + fee,
                    ["methods"] = new JsonArray(new JsonObject { ["value"] = subtotal + fee, ["currency"] = "BRL", ["type"] = online ? "PREPAID" : "PENDING", ["method"] = method, ["changeFor"] = changeFor })
                }
            };
            if (takeout) order["takeout"] = new JsonObject { ["mode"] = "DEFAULT", ["takeoutDateTime"] = Stamp(now.AddMinutes(30)) };
            else order["delivery"] = new JsonObject
            {
                ["deliveredBy"] = Str(body, "deliveredBy") is { Length: > 0 } by ? by.ToUpperInvariant() : "MERCHANT", ["pickupCode"] = Code(4, "0123456789"),
                ["estimatedDeliveryDateTime"] = Stamp(now.AddMinutes(45)),
                ["deliveryAddress"] = new JsonObject
                {
                    ["street"] = Str(address, "street"), ["number"] = Str(address, "number"), ["complement"] = Str(address, "complement"),
                    ["district"] = Str(address, "neighborhood"), ["city"] = Str(address, "city"), ["state"] = Str(address, "state"),
                    ["postalCode"] = Str(address, "postalCode"), ["reference"] = Str(address, "reference"), ["country"] = "BR",
                    ["formattedAddress"] = string.Join(", ", new[] { Str(address, "street"), Str(address, "number") }.Where(x => x.Length > 0))
                }
            };
            state.Orders.Add(order);
            Raise("99food", order, "CREATED");
            return Results.Json(new { id = Str(order, "id"), displayId = Str(order, "displayId"), deliveryCode = Str(order, "deliveryCode"), total = subtotal + fee }, statusCode: 201);
        }));

        // The customer asks to cancel in the 99Food app: the shop accepts or denies it.
        g.MapPost("/customer/orders/{id}/cancel", (string id, JsonObject? body) => Locked(() =>
        {
            var o = state.Orders.FirstOrDefault(x => Str(x, "id") == id && Str(x, "platform") == "99food");
            if (o is null) return Results.NotFound(new { message = "Pedido não encontrado." });
            if (Str(o, "status") is "CONCLUDED" or "DELIVERED" or "CANCELLED" or "DISPATCHED") return Results.Conflict(new { message = "O pedido não pode mais ser cancelado." });
            o["customerCancellation"] = body is null ? "" : Str(body, "reason");
            Raise("99food", o, "ORDER_CANCELLATION_REQUEST");
            return Results.Accepted();
        }));
    }

    private static IResult NinetyNine(HttpRequest r, Func<NinetyNineShop, IResult> handle) => Locked(() =>
    {
        var token = r.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase).Trim();
        var shop = state.Shops.FirstOrDefault(s => s.AccessToken.Length > 0 && s.AccessToken == token && s.TokenExpiresAt > DateTimeOffset.Now);
        return shop is null ? Results.Json(new { title = "Unauthorized", status = 401 }, statusCode: 401) : handle(shop);
    });

    private static IResult NinetyNineOrder(HttpRequest r, string id, Func<JsonObject, IResult> handle) => NinetyNine(r, shop =>
        state.Orders.FirstOrDefault(o => Str(o, "id") == id && Str(o, "platform") == "99food" && Str(o, "shop") == shop.ShopId) is { } o
            ? handle(o) : Results.Json(new { title = "Not Found", status = 404 }, statusCode: 404));

    private static IResult MenuShop(HttpRequest r, Func<NinetyNineShop, IResult> handle) => Locked(() =>
    {
        var shop = state.Shops.FirstOrDefault(s => s.AppId == r.Query["app_id"] && s.ShopId == r.Query["app_shop_id"]);
        return shop is null || shop.Secret != r.Query["app_secret"] ? Errno(10001, "invalid app_id, app_secret or app_shop_id") : handle(shop);
    });

    /// <summary>The order as the API shows it, without the stand-in's own bookkeeping.</summary>
    private static JsonObject Public(JsonObject o)
    {
        var copy = (JsonObject)o.DeepClone();
        foreach (var key in new[] { "platform", "shop", "deliveryCode", "requireCode", "codeValidated", "customerCancellation" }) copy.Remove(key);
        return copy;
    }

    private static IResult Errno(int errno, string errmsg, JsonObject? data = null) =>
        Results.Json(new JsonObject { ["errno"] = errno, ["errmsg"] = errmsg, ["data"] = data ?? [] });

    private sealed record CustomerOption(string Code, string Name, decimal Quantity, decimal UnitPrice);

    private sealed record CustomerItem(string Code, string Name, decimal Quantity, decimal UnitPrice, decimal OptionsPrice, string Notes, List<CustomerOption> Options)
    {
        public decimal Total => Math.Round((UnitPrice + OptionsPrice) * Quantity, 2);
    }

    /// <summary>Items the customer chose: a catalog item by its code, or a named item with its price.</summary>
    private static (List<CustomerItem> Items, string Error) CustomerItems(JsonObject body, Func<string, (string Code, string Name, decimal Price)?> catalog)
    {
        var items = new List<CustomerItem>();
        foreach (var i in (body["items"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var code = Str(i, "code");
            var known = code.Length > 0 ? catalog(code) : null;
            var name = known?.Name ?? Str(i, "name").Trim();
            var price = known?.Price ?? Num(i, "unitPrice");
            if (name.Length == 0 || price <= 0) return ([], $"Item \"{(code.Length > 0 ? code : name)}\" não está disponível no cardápio.");
            var quantity = Num(i, "quantity") > 0 ? Num(i, "quantity") : 1;
            var options = ((i["options"] as JsonArray)?.OfType<JsonObject>() ?? []).Select(op =>
                new CustomerOption(Str(op, "code"), Str(op, "name"), Num(op, "quantity") > 0 ? Num(op, "quantity") : 1, Num(op, "unitPrice"))).ToList();
            items.Add(new CustomerItem(known?.Code ?? code, name, quantity, price, options.Sum(op => op.Quantity * op.UnitPrice), Str(i, "notes"), options));
        }
        return items.Count == 0 ? ([], "O pedido não tem itens.") : (items, "");
    }

    private static (decimal Subtotal, decimal Fee, bool Online, string Method, decimal ChangeFor) Totals(JsonObject body, List<CustomerItem> items)
    {
        var payment = body["payment"] as JsonObject ?? [];
        var method = Str(payment, "method").ToUpperInvariant() is { Length: > 0 } m ? m : "CREDIT";
        return (items.Sum(i => i.Total), body["address"] is JsonObject ? Num(body, "deliveryFee") : 0,
            Str(payment, "online") != "false" && method != "CASH", method, method == "CASH" ? Num(payment, "changeFor") : 0);
    }

    private static void Move(JsonObject order, string platform, string status)
    {
        order["status"] = status;
        Raise(platform, order, status);
    }

    private static void Raise(string platform, JsonObject order, string code) => state.Events.Add(new DeliveryEvent
    {
        Platform = platform, Code = code, Id = Guid.NewGuid().ToString(), OrderId = Str(order, "id"), CreatedAt = DateTimeOffset.UtcNow,
        Store = platform == "ifood" ? Str(order["merchant"] as JsonObject ?? [], "id") : Str(order, "shop")
    });

    private static IResult Done(Action action)
    {
        action();
        return Results.Accepted();
    }

    private static IResult Locked(Func<IResult> handle)
    {
        lock (Gate)
        {
            var result = handle();
            File.WriteAllText(file, JsonSerializer.Serialize(state));
            return result;
        }
    }

    private static string Str(JsonObject o, string name) => o[name] is JsonValue v ? v.ToString() : "";

    private static decimal Num(JsonObject o, string name) =>
        o[name] is JsonValue v && decimal.TryParse(v.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static string Stamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string Code(int length, string alphabet) => RandomNumberGenerator.GetString(alphabet, length);
}
