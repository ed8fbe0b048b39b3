/*
 * Merges order data from the Zé JSON feed into DeliveryStore records whose ids are "ze-" plus the
 * digits of the order number. ImportAsync filters each list entry and copies fields through Apply.
 * It then moves the local status only forward along Rank, except that a cancellation always
 * applies, and it saves only new or changed orders. ApplyDetailAsync reuses Apply on an order that
 * already exists. Both paths load the product links map from the store first. Str, Money and Date
 * read loosely typed JSON and return empty or null instead of throwing.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenviBex.Models;

namespace FenviBex.Data;

// Importa/atualiza pedidos do Zé (lista de /orders) dentro da store
// única de delivery. Do Zé nós só LEMOS o status.
public sealed class ZeOrderImporter
{
    private readonly DeliveryStore store;

    public ZeOrderImporter(DeliveryStore store) => this.store = store;

    // Id estável derivado do número do pedido: só dígitos e prefixo "ze-".
    public static string OrderId(string number) => "ze-" + Digits(number);

    // Status do Zé → status próprio. null = vazio (mantém o atual).
    // Cancelamento/recusa/devolução/estorno/expiração viram "cancelled";
    // entregue/concluído vira "delivered"; em rota vira "out"; o resto
    // fica como "preparing".
    private static readonly Regex CancelledStatus = new(
        @"cancel|reject|recus|devol|refund|estorn|expir|abandon|suspect",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OnRouteStatus = new(
        @"PICKED|ROUTE|ARRIV|ON_THE_WAY|DISPATCH",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The cancellation check runs first, so a status such as "DELIVERED_CANCELLED" maps to
    /// "cancelled". Any non-blank text that matches no pattern, such as "NEW", falls through to
    /// "preparing".
    /// </summary>
    public static string? MapStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return null;
        if (CancelledStatus.IsMatch(status)) return "cancelled";
        var upper = status.ToUpperInvariant();
        // "DELIVERED" is a substring test, while the other three must match exactly. So
        // "COMPLETED_PARTIAL" is not delivered and ends up as "preparing".
        if (upper.Contains("DELIVERED") || upper is "FINISHED" or "COMPLETED" or "CONCLUDED")
            return "delivered";
        if (OnRouteStatus.IsMatch(upper)) return "out";
        return "preparing";
    }

    /// <summary>
    /// Gives the forward order used by ImportAsync. Any other status, "cancelled" included, ranks
    /// -1. MapStatus never yields "paid", so a mapped value can never outrank it.
    /// </summary>
    private static int Rank(string status) => status switch
    {
        "preparing" => 0,
        "out" => 1,
        "delivered" => 2,
        "paid" => 3,
        _ => -1
    };

    // Aplica a lista de pedidos: importa pedido novo, atualiza os já
    // conhecidos. fromHistory = lista vinda do histórico.
    public async Task<int> ImportAsync(JsonElement orders, bool fromHistory)
    {
        // Anything other than an array counts as zero changes.
        if (orders.ValueKind != JsonValueKind.Array) return 0;
        // Loaded once per call and shared by every Apply in the loop.
        var links = await store.GetZeLinksAsync();
        var changed = 0;
        foreach (var o in orders.EnumerateArray())
        {
            if (o.ValueKind != JsonValueKind.Object) continue;
            // "#1234" and "1234" reduce to the same number and therefore to the same order id.
            var number = Digits(Str(o, "number"));
            if (number.Length == 0) continue;
            var zeStatus = Str(o, "status");
            var mapped = MapStatus(zeStatus);
            var existing = await store.GetAsync(OrderId(number));
            // A blank Zé status cannot create an order, because there is nothing to base its first
            // status on.
            if (existing == null && mapped == null) continue;
            // Pedido que nasceu cancelado do Zé nunca entra no dashboard.
            if (existing == null && mapped == "cancelled") continue;
            // Histórico só cria pedido NOVO quando ele já está entregue.
            if (existing == null && fromHistory && mapped != "delivered") continue;
            // Pedido já pago localmente não é mais alterado pelo Zé.
            if (existing?.Status == "paid") continue;
            // New orders start at "preparing" so that the Rank comparison below has a base.
            var order = existing ?? new DeliveryOrder {
                Id = OrderId(number), Source = "ze",
                ExternalNumber = number, Status = "preparing",
            };
            // The serialized snapshot is compared after the changes, so a change to any field
            // counts, not just the status.
            var before = JsonSerializer.Serialize(order);
            Apply(order, o, links);
            // Str returns "" for a missing status, so the stored ExternalStatus keeps its old
            // value.
            if (zeStatus.Length > 0) order.ExternalStatus = zeStatus;
            // Cancellation overrides even "delivered". Only "paid" is protected, and it was
            // skipped above.
            if (mapped == "cancelled")
            {
                order.Status = "cancelled";
            }
            else if (mapped != null && order.Status != "cancelled"
                     && Rank(mapped) > Rank(order.Status))
            {
                order.Status = mapped;
            }
            // The delivery time is set once. It uses completedAt if that parses, else the current
            // time.
            if (order.Status == "delivered")
                order.DeliveredAt ??= Date(Str(o, "completedAt")) ?? DateTimeOffset.Now;
            // New orders are always saved and counted, even if Apply found nothing to copy.
            if (existing == null || JsonSerializer.Serialize(order) != before)
            {
                await store.SaveAsync(order);
                changed++;
            }
        }
        return changed;
    }

    // Completa um pedido com o detalhe do Zé: itens com preço e o
    // objeto payment. Só grava se algo mudou.
    public async Task<bool> ApplyDetailAsync(JsonElement detail)
    {
        if (detail.ValueKind != JsonValueKind.Object) return false;
        var number = Digits(Str(detail, "number"));
        if (number.Length == 0) return false;
        var order = await store.GetAsync(OrderId(number));
        // Details never create orders, and paid or cancelled orders stay frozen.
        if (order == null || order.Status is "paid" or "cancelled") return false;
        var before = JsonSerializer.Serialize(order);
        Apply(order, detail, await store.GetZeLinksAsync());
        if (JsonSerializer.Serialize(order) == before) return false;
        await store.SaveAsync(order);
        return true;
    }

    // Pedido do Zé ainda aberto localmente cujo status no Zé não é terminal.
    public static bool AwaitingZeFinish(DeliveryOrder order) =>
        order.IsZe && order.Status is not "paid" and not "cancelled"
        && MapStatus(order.ExternalStatus) is null or "preparing" or "out";

    // Itens sem preço pedem o detalhe.
    public static bool NeedsDetail(DeliveryOrder order) =>
        order.IsZe && order.Status is not "paid" and not "cancelled"
        && order.Items.Any(i => i.UnitPrice <= 0);

    /// <summary>
    /// Each field is overwritten only when the payload carries a usable value. A sparse list entry
    /// therefore keeps data that an earlier detail call filled in.
    /// </summary>
    private static void Apply(DeliveryOrder order, JsonElement o, Dictionary<string, string> links)
    {
        if (Date(Str(o, "date")) is { } created) order.CreatedAt = created;
        var name = Str(o, "customer", "name").Trim();
        if (name.Length > 0) order.CustomerName = name;
        var street = Str(o, "delivery", "address", "street").Trim();
        var number = Str(o, "delivery", "address", "number").Trim();
        // For example, street "Rua A" with number "10" gives "Rua A, 10". An empty street with
        // number "10" trims ", 10" down to "10". The Contains test avoids adding the number twice.
        if (number.Length > 0 && !street.Contains(number)) street = (street + ", " + number).Trim(' ', ',');
        var parts = new[] {
            street,
            Str(o, "delivery", "address", "complement").Trim(),
            Str(o, "delivery", "address", "neighborhood").Trim(),
            Str(o, "delivery", "address", "city").Trim(),
        }.Where(x => x.Length > 0);
        // Blank parts are dropped before joining, so no doubled " - " separators appear.
        var address = string.Join(" - ", parts);
        if (address.Length > 0) order.Address = address;
        // Keeps only the text before "@", so "abc@host" becomes "abc".
        var courier = Str(o, "delivery", "courier", "email").Split('@')[0].Trim();
        if (courier.Length > 0) order.CourierName = courier;
        var payments = new List<JsonElement>();
        // "payment" may be a single object or an array, and both are collected into one list.
        if (o.TryGetProperty("payment", out var paymentsEl))
        {
            if (paymentsEl.ValueKind == JsonValueKind.Array)
                payments.AddRange(paymentsEl.EnumerateArray());
            else if (paymentsEl.ValueKind == JsonValueKind.Object)
                payments.Add(paymentsEl);
        }
        // Repeated types collapse, so two "PIX" entries and one "CASH" give "Zé · PIX+CASH".
        var methods = payments.Select(p => Str(p, "type").Trim()).Where(t => t.Length > 0).Distinct().ToList();
        if (methods.Count > 0) order.PaymentMethod = "Zé · " + string.Join("+", methods);
        if (o.TryGetProperty("charging", out var charging) && charging.ValueKind == JsonValueKind.Object)
        {
            if (Money(charging, "total") is { } total) order.ExternalTotal = total;
            if (Money(charging, "shippingFee") is { } shippingFee) order.ExternalFee = shippingFee;
            if (Money(charging, "discount") is { } discount) order.ExternalDiscount = discount;
        }
        // A missing or empty items array keeps the current items, so a list entry cannot wipe
        // priced detail items.
        if (o.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
            && items.GetArrayLength() > 0)
        {
            // A copy is taken before order.Items is replaced, so the lookup below still sees the
            // old items.
            var previous = order.Items.ToList();
            order.Items = items.EnumerateArray().Select(i =>
            {
                var code = Str(i, "variantId").Trim();
                // A missing amount counts as 1.
                var amount = Money(i, "amount") ?? 1m;
                // Without unitPrice, the price is derived from the total. For example, totalPrice
                // 10.00 with amount 2 gives 5.00. A zero amount gives 0, which then falls back to
                // the old price.
                var unit = Money(i, "unitPrice")
                    ?? (Money(i, "totalPrice") is { } total && amount > 0
                        ? Math.Round(total / amount, 2) : 0m);
                // Old items are matched by variantId, so their name, price and product link
                // survive. With duplicate codes, the first old match wins.
                var old = previous.FirstOrDefault(p => p.ExternalCode == code);
                return new DeliveryOrderItem {
                    ExternalCode = code,
                    Name = Str(i, "name").Trim() is { Length: > 0 } n ? n : old?.Name ?? "Produto do Zé",
                    Quantity = amount,
                    UnitPrice = unit > 0 ? unit : old?.UnitPrice ?? 0m,
                    ProductId = links.TryGetValue(code, out var pid) ? pid : old?.ProductId ?? "",
                };
            }).ToList();
        }
    }

    // Helpers JSON tolerantes: valores numéricos às vezes vêm como string ou
    // aninhados em objeto. Campo ausente lê como vazio.
    private static string Str(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var key in path)
        {
            // A non-object or a missing key anywhere along the path yields "".
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out var next)) return "";
            current = next;
        }
        // Numbers come back as their raw JSON text, for example 1234 becomes "1234". Booleans,
        // nulls, objects and arrays yield "".
        return current.ValueKind switch
        {
            JsonValueKind.String => current.GetString() ?? "",
            JsonValueKind.Number => current.GetRawText(),
            _ => "",
        };
    }

    private static decimal? Money(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var raw)) return null;
        // A wrapped amount is unwrapped through the first key present, checked in the order
        // "value", "amount", "total".
        if (raw.ValueKind == JsonValueKind.Object)
            foreach (var key in new[] { "value", "amount", "total" })
                if (raw.TryGetProperty(key, out var inner)) { raw = inner; break; }
        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetDecimal(out var d)) return d;
        // The comma becomes a dot before an invariant parse, so "12,50" reads as 12.50.
        if (raw.ValueKind == JsonValueKind.String
            && decimal.TryParse((raw.GetString() ?? "").Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var s)) return s;
        return null;
    }

    // "2026-07-15 15:11:14" (sem fuso, lido como UTC) → DateTimeOffset local.
    private static DateTimeOffset? Date(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The space between date and time becomes "T". "Z" is appended only when no "Z" or numeric
        // offset already ends the text, so an explicit offset such as "-03:00" is kept.
        var text = value.Trim().Replace(' ', 'T');
        if (!Regex.IsMatch(text, @"(Z|[+-]\d{2}:?\d{2})$")) text += "Z";
        // Unparseable text gives null, so callers keep the value they already had.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d.ToLocalTime() : null;
    }

    /// <summary>
    /// Null becomes "", which callers treat as "no number".
    /// </summary>
    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
}
