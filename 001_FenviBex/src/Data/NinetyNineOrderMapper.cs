/*
 * Fills an existing DeliveryOrder in place from one 99Food order JSON element, reading fields
 * through the iFood client's Str and Num readers and reusing the iFood mapper's date, option and
 * customer helpers. Apply sets identity, timing, customer, address and notes first, then the
 * items, with product IDs resolved through the caller's links map keyed by ItemKey. After that it
 * derives fee, discount and platform subsidy, and last the payment summary. StatusFor and AlertFor
 * turn event type strings into an internal status or a Portuguese alert text, and return null for
 * any other event. Obj and Price let nested reads go on when a section is missing or is not an
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data
{
    /// <summary>
    /// Converte o pedido do 99Food no DeliveryOrder do delivery.
    /// Reaproveita os leitores do iFood, pois o contrato tem o mesmo formato.
    /// </summary>
    public static class NinetyNineOrderMapper
    {
        /// <summary>ID do pedido com prefixo próprio, sem colidir com o iFood.</summary>
        public static string OrderId(string externalOrderId) => $"99food-{externalOrderId}";

        /// <summary>externalCode do item; sem ele, identifica por ID.</summary>
        public static string ItemKey(JsonElement item)
        {
            // A blank externalCode falls back to "id:" plus the item id. That prefix is not a
            // digit, so a fallback key never passes the all-digit ProductId test in Apply, and the
            // key is never empty.
            var code = IfoodApiClient.Str(item, "externalCode").Trim();
            return string.IsNullOrEmpty(code) ? $"id:{IfoodApiClient.Str(item, "id")}" : code;
        }

        /// <summary>
        /// Both DELIVERED and CONCLUDED map to "delivered". Events that are not listed, such as
        /// cancellation requests, return null.
        /// </summary>
        public static string? StatusFor(string eventType) => eventType switch
        {
            "CREATED" => "new",
            "CONFIRMED" => "preparing",
            "READY_FOR_PICKUP" => "ready",
            "DISPATCHED" => "out",
            "DELIVERED" or "CONCLUDED" => "delivered",
            "CANCELLED" => "cancelled",
            _ => null
        };

        /// <summary>
        /// Pedido do 99Food com cancelamento solicitado pelo cliente e ainda sem resposta.
        /// </summary>
        public static bool AwaitingCancellationAnswer(DeliveryOrder order)
            => order.IsNinetyNine
               && order.ExternalStatus == "ORDER_CANCELLATION_REQUEST"
               && order.Status is not ("cancelled" or "paid");

        /// <summary>
        /// Only cancellation-negotiation events produce text. The customer's request asks the store
        /// to act, while the other two only report progress.
        /// </summary>
        public static string? AlertFor(string eventType) => eventType switch
        {
            "ORDER_CANCELLATION_REQUEST" =>
                "O cliente pediu o cancelamento no 99Food. Aceite ou recuse no cartão do pedido.",
            "CANCELLATION_REQUESTED" => "Cancelamento solicitado no 99Food. Aguardando confirmação.",
            "CANCELLATION_REQUEST_DENIED" or "CANCELLED_DENIED" =>
                "O cancelamento foi recusado. O pedido continua ativo.",
            _ => null
        };

        /// <summary>
        /// Overwrites the fields of an order it is given rather than building a new one. Values not
        /// present in the payload can therefore survive a second Apply, as CreatedAt and ExpectedAt
        /// do, while ScheduledFor is always cleared.
        /// </summary>
        public static void Apply(DeliveryOrder order, JsonElement o,
                                 IReadOnlyDictionary<string, string> links)
        {
            order.Source = "99food";
            order.ExternalId = IfoodApiClient.Str(o, "id");
            order.ExternalNumber = IfoodApiClient.Str(o, "displayId");
            order.OrderType = IfoodApiClient.Str(o, "type").ToUpperInvariant();

            // CreatedAt changes only when createdAt parses to a date.
            if (IfoodOrderMapper.Date(IfoodApiClient.Str(o, "createdAt")) is { } created)
                order.CreatedAt = created;

            // Obj yields a default element when a section is missing, so a takeout payload with no
            // delivery block still runs through the same reads.
            var delivery = Obj(o, "delivery");
            var takeout = Obj(o, "takeout");
            order.DeliveredBy = IfoodApiClient.Str(delivery, "deliveredBy").ToUpperInvariant();
            order.PickupCode = IfoodApiClient.Str(delivery, "pickupCode");
            // The delivery estimate wins over the takeout time. If neither parses, the ExpectedAt
            // the order already had is kept.
            order.ExpectedAt = IfoodOrderMapper.Date(IfoodApiClient.Str(delivery, "estimatedDeliveryDateTime"))
                               ?? IfoodOrderMapper.Date(IfoodApiClient.Str(takeout, "takeoutDateTime"))
                               ?? order.ExpectedAt;
            order.ScheduledFor = null;

            var customer = Obj(o, "customer");
            order.CustomerName = IfoodApiClient.Str(customer, "name").Trim();
            var phone = Obj(customer, "phone");
            // A non-empty extension is appended, so "11999990000" with extension "123" becomes
            // "11999990000 (ramal 123)". The extension also sets phoneIsCustomer to false further
            // down.
            var extension = IfoodApiClient.Str(phone, "extension").Trim();
            order.Phone = (IfoodApiClient.Str(phone, "number")
                + (extension.Length > 0 ? $" (ramal {extension})" : "")).Trim();
            // Only digits are kept, so "123.456.789-09" becomes "12345678909".
            order.CustomerDocument = new string(IfoodApiClient.Str(customer, "documentNumber")
                .Where(char.IsDigit).ToArray());

            var addr = Obj(delivery, "deliveryAddress");
            // Joins street and number with ", " and skips blanks. When both are blank,
            // formattedAddress is used instead.
            var street = string.Join(", ", new[]
                {
                    IfoodApiClient.Str(addr, "street"), IfoodApiClient.Str(addr, "number")
                }.Select(x => x.Trim()).Where(x => x.Length > 0));
            if (street.Length == 0)
                street = IfoodApiClient.Str(addr, "formattedAddress").Trim();
            // Complement, district and city are appended with " - ". Any part already contained in
            // the street text is skipped, ignoring case. Example: street "Rua A, 10", district
            // "Centro" and city "Campinas" give "Rua A, 10 - Centro - Campinas". The final Where
            // drops an empty street.
            order.Address = order.IsTakeout
                ? "Retirada na loja"
                : string.Join(" - ", new[] { street }.Concat(new[]
                    {
                        IfoodApiClient.Str(addr, "complement"),
                        IfoodApiClient.Str(addr, "district"),
                        IfoodApiClient.Str(addr, "city")
                    }.Select(x => x.Trim()).Where(x => x.Length > 0 && !street.Contains(x, StringComparison.OrdinalIgnoreCase)))
                    .Where(x => x.Length > 0));

            // The reference gets the "Ref.: " prefix and is joined to extraInfo with " | ". An
            // empty part is left out, so with neither present Notes is empty.
            var reference = IfoodApiClient.Str(addr, "reference").Trim();
            order.Notes = string.Join(" | ", new[]
                {
                    reference.Length > 0 ? $"Ref.: {reference}" : "",
                    IfoodApiClient.Str(o, "extraInfo").Trim()
                }.Where(x => x.Length > 0));

            // Uses the raw phone number without the extension. The state is upper-cased and the
            // postal code is reduced to digits.
            order.Customer = IfoodOrderMapper.MarketplaceCustomer("99food", IfoodApiClient.Str(customer, "id"),
                order.CustomerDocument, new CustomerData
                {
                    Name = order.CustomerName,
                    Phone = IfoodApiClient.Str(phone, "number"),
                    IndIEDest = "9",
                    Street = IfoodApiClient.Str(addr, "street"),
                    Number = IfoodApiClient.Str(addr, "number"),
                    Complement = IfoodApiClient.Str(addr, "complement"),
                    District = IfoodApiClient.Str(addr, "district"),
                    City = IfoodApiClient.Str(addr, "city"),
                    Uf = IfoodApiClient.Str(addr, "state").ToUpperInvariant(),
                    Cep = new string(IfoodApiClient.Str(addr, "postalCode").Where(char.IsDigit).ToArray())
                }, phoneIsCustomer: extension.Length == 0);

            if (o.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                order.Items = items.EnumerateArray().Select(i =>
                {
                    var key = ItemKey(i);
                    // A missing, zero or negative quantity becomes 1, which also keeps the
                    // division below away from zero.
                    var qty = IfoodApiClient.Num(i, "quantity") is > 0 and var q ? q : 1;
                    var total = Price(i, "totalPrice") ?? 0;
                    // When totalPrice is positive, the unit price is derived from it: 25.00 for a
                    // quantity of 3 gives 8.33. Otherwise unitPrice is used, or 0. Because of the
                    // rounding, unit times quantity can differ from the total by a cent.
                    var unit = total > 0 ? Math.Round(total / qty, 2) : (Price(i, "unitPrice") ?? 0);
                    return new DeliveryOrderItem
                    {
                        ExternalCode = key,
                        Name = IfoodApiClient.Str(i, "name").Trim() is { Length: > 0 } name
                            ? name : "Produto do 99Food",
                        Quantity = qty,
                        UnitPrice = unit,
                        Details = ItemDetails(i),
                        Options = IfoodOrderMapper.ItemOptions(i),
                        ProductId = links.TryGetValue(key, out var pid) ? pid
                            : key.All(char.IsDigit) ? key : ""
                    };
                }).ToList();

            // A taxa de entrega vem como DELIVERY_FEE dentro de "otherFees".
            decimal externalFee = 0;
            // Adds up every DELIVERY_FEE entry, ignoring case. Other fee types do not count toward
            // ExternalFee.
            if (o.TryGetProperty("otherFees", out var fees) && fees.ValueKind == JsonValueKind.Array)
                foreach (var f in fees.EnumerateArray())
                    if (IfoodApiClient.Str(f, "type").Equals("DELIVERY_FEE", StringComparison.OrdinalIgnoreCase))
                        externalFee += Price(f, "price") ?? 0;
            var totals = Obj(o, "total");
            order.ExternalFee = externalFee;
            // A missing discount or orderAmount counts as 0.
            order.ExternalDiscount = Price(totals, "discount") ?? 0;
            order.ExternalTotal = Price(totals, "orderAmount") ?? 0;

            // Patrocínio dos descontos: a parte da loja abate o frete ou os itens; o resto
            // é subsídio da plataforma. A taxa só fica com a loja quando a entrega é própria.
            decimal merchantFeeShare = 0, merchantItemShare = 0, platformShare = 0;
            // Amounts of zero or less are skipped. Any sponsor not named MERCHANT counts as
            // platform share, whatever the target. MERCHANT amounts go to the fee share when the
            // target is DELIVERY_FEE and to the item share otherwise. Example: a fee discount
            // split into MERCHANT 2 and another sponsor 3 adds 2 to merchantFeeShare and 3 to
            // platformShare.
            if (o.TryGetProperty("discounts", out var discounts) && discounts.ValueKind == JsonValueKind.Array)
                foreach (var d in discounts.EnumerateArray())
                {
                    var onFee = IfoodApiClient.Str(d, "target").Equals("DELIVERY_FEE", StringComparison.OrdinalIgnoreCase);
                    if (d.TryGetProperty("sponsorshipValues", out var sponsors)
                        && sponsors.ValueKind == JsonValueKind.Array)
                        foreach (var s in sponsors.EnumerateArray())
                        {
                            var value = Price(s, "amount") ?? 0;
                            if (value <= 0) continue;
                            if (!IfoodApiClient.Str(s, "name").Equals("MERCHANT", StringComparison.OrdinalIgnoreCase))
                                platformShare += value;
                            else if (onFee) merchantFeeShare += value;
                            else merchantItemShare += value;
                        }
                }
            // The store's fee is the external fee minus its own fee sponsorship, floored at 0: a
            // fee of 8 with 10 sponsored gives 0. Without OwnCourier the fee is 0.
            order.Fee = order.OwnCourier
                ? Math.Max(0, order.ExternalFee - merchantFeeShare)
                : 0m;
            // Capped at the items total, so 30 of merchant item discount on 20 of items gives 20.
            // This reads Items, which is set above.
            order.Discount = Math.Min(merchantItemShare, order.ItemsTotal);
            order.ExternalSubsidy = platformShare;

            var payments = Obj(o, "payments");
            // A negative pending amount is clamped to 0, and an order with nothing pending counts
            // as paid online.
            order.ExternalPending = Math.Max(0, IfoodApiClient.Num(payments, "pending") ?? 0);
            order.PaidOnline = order.ExternalPending <= 0;
            var methods = new List<string>();
            // Reset before the loop so that a previous change value does not survive. When several
            // methods carry one, the last positive value wins.
            order.ChangeFor = 0m;
            if (payments.ValueKind == JsonValueKind.Object
                && payments.TryGetProperty("methods", out var ms)
                && ms.ValueKind == JsonValueKind.Array)
                foreach (var p in ms.EnumerateArray())
                {
                    var prepaid = IfoodApiClient.Str(p, "type").Equals("PREPAID", StringComparison.OrdinalIgnoreCase);
                    var brand = IfoodApiClient.Str(p, "brand").Trim();
                    var method = MethodName(IfoodApiClient.Str(p, "method").Trim().ToUpperInvariant());
                    // The brand is appended unless it equals the label. CREDIT with brand VISA
                    // gives "Crédito VISA", while PIX with brand "PIX" stays "PIX".
                    if (brand.Length > 0 && !brand.Equals(method, StringComparison.OrdinalIgnoreCase))
                        method += " " + brand;
                    methods.Add((prepaid ? "Online " : "Na entrega ") + method);
                    if (IfoodApiClient.Num(p, "changeFor") is { } change && change > 0)
                        order.ChangeFor = change;
                }
            // Distinct merges repeated labels, for example "99Food · Online Crédito VISA + Na
            // entrega Dinheiro". With no methods, the label falls back on PaidOnline.
            order.PaymentMethod = "99Food · " + (methods.Count > 0
                ? string.Join(" + ", methods.Distinct())
                : order.PaidOnline ? "Online" : "Na entrega");
        }

        /// <summary>
        /// Expects the code already trimmed and upper-cased by Apply. An empty code gives
        /// "Pagamento" and an unlisted code gives "Outros".
        /// </summary>
        private static string MethodName(string method) => method switch
        {
            "CASH" => "Dinheiro",
            "CREDIT" => "Crédito",
            "DEBIT" => "Débito",
            "MEAL_VOUCHER" => "Vale-refeição",
            "FOOD_VOUCHER" => "Vale-alimentação",
            "DIGITAL_WALLET" => "Carteira digital",
            "PIX" => "PIX",
            "" => "Pagamento",
            _ => "Outros"
        };

        /// <summary>
        /// Builds a "; "-separated summary of the item's options and its note.
        /// </summary>
        private static string ItemDetails(JsonElement item)
        {
            var parts = new List<string>();
            if (item.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                foreach (var op in options.EnumerateArray())
                {
                    var name = IfoodApiClient.Str(op, "name").Trim();
                    if (name.Length == 0) continue;
                    var qty = IfoodApiClient.Num(op, "quantity") ?? 1;
                    // A quantity other than 1 is prefixed using invariant formatting with up to
                    // three decimals: 2 gives "2x Bacon" and 1.5 gives "1.5x Bacon". Options with
                    // blank names are skipped.
                    parts.Add((qty != 1 ? qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "x " : "") + name);
                }
            // Non-empty specialInstructions wins over observations, and the result is trimmed
            // before the "Obs: " check.
            var note = (IfoodApiClient.Str(item, "specialInstructions") is { Length: > 0 } si
                        ? si : IfoodApiClient.Str(item, "observations")).Trim();
            if (note.Length > 0) parts.Add("Obs: " + note);
            return string.Join("; ", parts);
        }

        /// <summary>Valores vêm como { "value": n } ou diretamente como número.</summary>
        private static decimal? Price(JsonElement e, string name)
        {
            // Handles both shapes, {"price":{"value":7.5}} and {"price":7.5}. If the field is an
            // object, its "value" is read; otherwise the field itself is read with Num.
            var p = Obj(e, name);
            return p.ValueKind == JsonValueKind.Object ? IfoodApiClient.Num(p, "value") : IfoodApiClient.Num(e, name);
        }

        /// <summary>
        /// Returns default(JsonElement), whose ValueKind is Undefined, when the parent is not an
        /// object, the property is missing, or its value is not an object.
        /// </summary>
        private static JsonElement Obj(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var x)
               && x.ValueKind == JsonValueKind.Object ? x : default;
    }
}
