using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

/// <summary>
/// Converte o JSON do iFood (GET /order/v1.0/orders/{id}) no pedido de entrega do
/// PDV. Cada pedido do iFood vira um DeliveryOrder com Source=ifood e ExternalId do iFood.
/// </summary>
public static class IfoodOrderMapper
{
    /// <summary>Chave pública do pedido (a UI do PDV usa o mesmo esquema de prefixos).</summary>
    public static string OrderId(string ifoodOrderId) => "ifood-" + ifoodOrderId;

    /// <summary>Chave do item: o externalCode do iFood, igual ao productId do catálogo
    /// (TCC-input-catalog.md). Cai no id do item quando o lojista não preencheu o código.</summary>
    public static string ItemKey(JsonElement item)
    {
        var code = IfoodApiClient.Str(item, "externalCode").Trim();
        return code.Length > 0 ? code : "id:" + IfoodApiClient.Str(item, "id");
    }

    /// <summary>Mapeia o fullCode da timeline (ou null).</summary>
    public static string? StatusFor(string fullCode) => fullCode switch
    {
        "PLACED" => "new",                       // PLACED — recebido, precisa confirmar
        "CONFIRMED" or "PREPARATION_STARTED"
            or "SEPARATION_STARTED" => "preparing",
        "READY_TO_PICKUP" or "SEPARATION_ENDED" => "ready",
        "DISPATCHED" => "out",
        "CONCLUDED" => "delivered",
        "CANCELLED" => "cancelled",
        _ => null,
    };

    /// <summary>Ordem de progressão dos status.
    /// Status que andam para trás (eventos repetidos/fora de ordem do polling) viram ruído.</summary>
    public static int Rank(string status) => status switch
    {
        "new" => 0,
        "preparing" => 1,
        "ready" => 2,
        "out" => 3,
        "delivered" => 4,
        "paid" => 5,
        _ => -1,
    };

    /// <summary>Aplica um status recebido sem andar para trás nem mexer em pedido encerrado.
    /// Retorna true quando houve mudança (quem chama decide o que notificar).</summary>
    public static bool ApplyStatus(DeliveryOrder order, string status)
    {
        if (order.Status == "paid" || order.Status == "cancelled") return false;
        if (status == "cancelled") { order.Status = status; return true; }
        if (Rank(status) <= Rank(order.Status)) return false;

        order.Status = status;
        if (status == "delivered") order.DeliveredAt ??= DateTimeOffset.Now;
        return true;
    }

    /// <summary>Preenche o pedido local com o detalhe do iFood. <paramref name="links"/> mapeia
    /// o código do iFood (externalCode) para o id do produto no PDV.</summary>
    public static void Apply(DeliveryOrder order, JsonElement o, IReadOnlyDictionary<string, string> links)
    {
        order.Source = "ifood";
        order.ExternalId = IfoodApiClient.Str(o, "id");
        order.ExternalNumber = IfoodApiClient.Str(o, "displayId");
        order.OrderType = IfoodApiClient.Str(o, "orderType").ToUpperInvariant();
        if (Date(IfoodApiClient.Str(o, "createdAt")) is { } created) order.CreatedAt = created;

        var delivery = Obj(o, "delivery");
        var takeout = Obj(o, "takeout");

        // deliveredBy diz se o motoboy é do próprio restaurante ou do iFood.
        order.DeliveredBy = IfoodApiClient.Str(delivery, "deliveredBy").ToUpperInvariant();

        // Código de retirada para conferir na entrega.
        order.PickupCode = IfoodApiClient.Str(delivery, "pickupCode");

        order.ExpectedAt = Date(IfoodApiClient.Str(delivery, "deliveryDateTime"))
            ?? Date(IfoodApiClient.Str(takeout, "takeoutDateTime"))
            ?? Date(IfoodApiClient.Str(Obj(o, "dineIn"), "deliveryDateTime"))
            ?? order.ExpectedAt;
        order.ScheduledFor = IfoodApiClient.Str(o, "orderTiming").Equals("SCHEDULED", StringComparison.OrdinalIgnoreCase)
            ? Date(IfoodApiClient.Str(Obj(o, "schedule"), "deliveryDateTimeStart"))
            : null;

        var customer = Obj(o, "customer");
        order.CustomerName = IfoodApiClient.Str(customer, "name").Trim();
        var phone = Obj(customer, "phone");
        var localizer = IfoodApiClient.Str(phone, "localizer");
        order.Phone = (IfoodApiClient.Str(phone, "number")
            + (localizer.Length > 0 ? $" (localizador {localizer})" : "")).Trim();
        // Apenas dígitos: alguns clientes mandam o CPF com pontuação.
        order.CustomerDocument = new string(IfoodApiClient.Str(customer, "documentNumber")
            .Where(char.IsDigit).ToArray());

        var address = Obj(delivery, "deliveryAddress");
        var formatted = IfoodApiClient.Str(address, "formattedAddress");
        var street = formatted.Length > 0 ? formatted
            : string.Join(", ", new[] { IfoodApiClient.Str(address, "streetName"), IfoodApiClient.Str(address, "streetNumber") }
                .Where(x => x.Length > 0));
        order.Address = order.IsTakeout ? "Retirada na loja" : string.Join(" - ",
            new[] { street.Trim(), IfoodApiClient.Str(address, "complement").Trim(),
                IfoodApiClient.Str(address, "neighborhood").Trim(), IfoodApiClient.Str(address, "city").Trim() }
            .Where(x => x.Length > 0));
        var reference = IfoodApiClient.Str(address, "reference").Trim();
        order.Notes = string.Join(" | ", new[]
        {
            reference.Length > 0 ? "Ref.: " + reference : "",
            IfoodApiClient.Str(delivery, "observations").Trim(),
            IfoodApiClient.Str(takeout, "observations").Trim(),
            IfoodApiClient.Str(o, "extraInfo").Trim(),
        }.Where(x => x.Length > 0));

        // Cliente identificado para a nota fiscal (TCC-output-customer.md).
        order.Customer = MarketplaceCustomer("ifood", IfoodApiClient.Str(customer, "id"), order.CustomerDocument, new CustomerData
        {
            Name = order.CustomerName,
            Phone = IfoodApiClient.Str(phone, "number"),
            IndIEDest = "9",
            Street = IfoodApiClient.Str(address, "streetName"),
            Number = IfoodApiClient.Str(address, "streetNumber"),
            Complement = IfoodApiClient.Str(address, "complement"),
            District = IfoodApiClient.Str(address, "neighborhood"),
            City = IfoodApiClient.Str(address, "city"),
            Uf = IfoodApiClient.Str(address, "state").ToUpperInvariant(),
            Cep = new string(IfoodApiClient.Str(address, "postalCode").Where(char.IsDigit).ToArray()),
        }, localizer.Length == 0);

        // Itens: o externalCode do iFood é o productId vinculado no catálogo.
        if (o.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            order.Items = items.EnumerateArray().Select(i =>
            {
                var key = ItemKey(i);
                var quantity = IfoodApiClient.Num(i, "quantity") is > 0 ? IfoodApiClient.Num(i, "quantity")!.Value : 1m;
                var total = IfoodApiClient.Num(i, "totalPrice") ?? IfoodApiClient.Num(i, "price") ?? 0;
                var unit = quantity > 0 && total > 0
                    ? Math.Round(total / quantity, 2)
                    : IfoodApiClient.Num(i, "unitPrice") ?? 0;
                return new DeliveryOrderItem
                {
                    ExternalCode = key,
                    Name = IfoodApiClient.Str(i, "name").Trim() is { Length: > 0 } nm ? nm : "Produto do iFood",
                    Quantity = quantity,
                    UnitPrice = unit,
                    Details = ItemDetails(i),
                    Options = ItemOptions(i),
                    ProductId = links.TryGetValue(key, out var pid) ? pid
                        : (key.All(char.IsDigit) ? key : ""),
                };
            }).ToList();
        }

        var totals = Obj(o, "total");
        order.ExternalFee = IfoodApiClient.Num(totals, "deliveryFee") ?? 0;
        order.ExternalDiscount = IfoodApiClient.Num(totals, "benefits") ?? 0;
        order.ExternalTotal = IfoodApiClient.Num(totals, "orderAmount") ?? 0;

        // Benefícios custeados pelo restaurante (MERCHANT) viram o Desconto do PDV; os da
        // taxa de entrega abatem a taxa. O que os demais patrocinadores custearam fica como
        // subsídio externo.
        decimal ownDiscount = 0;
        decimal ownFeeBenefit = 0;
        decimal platformSubsidy = 0;
        if (o.TryGetProperty("benefits", out var benefits) && benefits.ValueKind == JsonValueKind.Array)
        {
            foreach (var benefit in benefits.EnumerateArray())
            {
                var isFeeBenefit = IfoodApiClient.Str(benefit, "target")
                    .Equals("DELIVERY_FEE", StringComparison.OrdinalIgnoreCase);
                if (benefit.TryGetProperty("sponsorshipValues", out var sponsors)
                    && sponsors.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in sponsors.EnumerateArray())
                    {
                        var value = IfoodApiClient.Num(s, "value") ?? 0;
                        if (value <= 0) continue;
                        if (!IfoodApiClient.Str(s, "name").Equals("MERCHANT", StringComparison.OrdinalIgnoreCase))
                            platformSubsidy += value;              // PLATFORM e INDIVIDUAL
                        else if (isFeeBenefit) ownFeeBenefit += value;
                        else ownDiscount += value;
                    }
                }
            }
        }
        // Taxa de entrega fica com o restaurante somente quando ele tem o próprio motoboy.
        order.Fee = order.OwnCourier ? Math.Max(0, order.ExternalFee - ownFeeBenefit) : 0;
        order.Discount = Math.Min(ownDiscount, order.ItemsTotal);
        order.ExternalSubsidy = platformSubsidy;
        var payments = Obj(o, "payments");
        order.ExternalPending = Math.Max(0m, IfoodApiClient.Num(payments, "pending") ?? 0);
        order.PaidOnline = order.ExternalPending <= 0;

        // Forma: o que o cliente escolheu. "Troco para" só vem no pagamento em dinheiro.
        var methodParts = new List<string>();
        order.ChangeFor = 0;
        if (payments.ValueKind == JsonValueKind.Object
            && payments.TryGetProperty("methods", out var methods)
            && methods.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in methods.EnumerateArray())
            {
                var online = IfoodApiClient.Str(m, "type").Equals("ONLINE", StringComparison.OrdinalIgnoreCase);
                var brand = IfoodApiClient.Str(Obj(m, "card"), "brand").Trim();
                var name = MethodName(IfoodApiClient.Str(m, "method").Trim().ToUpperInvariant());
                if (brand.Length > 0 && !brand.Equals(name, StringComparison.OrdinalIgnoreCase))
                    name += " " + brand; // bandeira (VISA/MASTERCARD/OTHER...)
                methodParts.Add((online ? "Online " : "Na entrega ") + name);
                if (IfoodApiClient.Num(Obj(m, "cash"), "changeFor") is { } change && change > 0)
                    order.ChangeFor = change;
            }
        }
        order.PaymentMethod = "iFood · " + (methodParts.Count > 0
            ? string.Join(" + ", methodParts.Distinct())
            : order.PaidOnline ? "Online" : "Na entrega");
    }

    // Métodos de pagamento do iFood.
    private static string MethodName(string method) => method switch
    {
        "CASH" => "Dinheiro",
        "CREDIT" => "Crédito",
        "DEBIT" => "Débito",
        "MEAL_VOUCHER" => "Vale-refeição",
        "FOOD_VOUCHER" => "Vale-alimentação",
        "GIFT_CARD" => "Vale-presente",
        "DIGITAL_WALLET" => "Carteira digital",
        "PIX" => "PIX",
        "" => "Pagamento",
        _ => "Outros",
    };

    /// <summary>Cliente de delivery de um marketplace. Com documento (CPF/CNPJ) o cliente
    /// segue com ele. Sem documento, cai na identidade local: digest estável do telefone
    /// normalizado (quando <paramref name="phoneIsCustomer"/>) ou de origem:id-do-cliente.
    /// Sem nome, ou sem telefone válido e sem id do marketplace, retorna null.</summary>
    public static CustomerData? MarketplaceCustomer(
        string source, string platformCustomerId, string document, CustomerData data, bool phoneIsCustomer)
    {
        if (document.Length is 11 or 14)
        {
            data.Type = document.Length == 14 ? "cnpj" : "cpf";
            data.Document = document;
            return data;
        }
        var phone = phoneIsCustomer ? CustomerPhone(data.Phone) : "";
        if (data.Name.Trim().Length < 2 || (phone.Length == 0 && platformCustomerId.Trim().Length == 0))
            return null;
        data.Type = "cpf";
        data.Document = "";
        data.Phone = phone;
        var identity = phone.Length > 0 ? "tel:" + phone : source + ":" + platformCustomerId.Trim();
        data.LocalId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).Substring(0, 27).ToLowerInvariant();
        return data;
    }

    // Telefone normalizado: só dígitos, sem o prefixo 55 de país quando presente.
    // Vazio quando não encaixa no formato DDD + número.
    private static string CustomerPhone(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length is 12 or 13 && digits.StartsWith("55", StringComparison.Ordinal))
            digits = digits[2..];
        return Regex.IsMatch(digits, @"^[1-9][0-9](9[0-9]{8}|[0-9]{8})$") ? digits : "";
    }

    /// <summary>Options (modificadores) do item: cada opção do iFood com externalCode vira
    /// um DeliveryOrderOption com código, nome e quantidade (1 quando ausente).</summary>
    public static List<DeliveryOrderOption> ItemOptions(JsonElement item)
    {
        var options = new List<DeliveryOrderOption>();
        if (item.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
        {
            foreach (var o in opts.EnumerateArray())
            {
                var code = IfoodApiClient.Str(o, "externalCode").Trim();
                if (code.Length == 0) continue;
                options.Add(new DeliveryOrderOption(code, IfoodApiClient.Str(o, "name").Trim(),
                    IfoodApiClient.Num(o, "quantity") is > 0 ? IfoodApiClient.Num(o, "quantity")!.Value : 1m));
            }
        }

        return options;
    }

    private static string ItemDetails(JsonElement item)
    {
        var parts = new List<string>();
        if (item.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
        {
            foreach (var o in opts.EnumerateArray())
            {
                parts.Add(Part(o)); // sabor, tamanho, adicional, bebida...
                foreach (var key in new[] { "customizations", "customization" })
                    if (o.TryGetProperty(key, out var cust) && cust.ValueKind == JsonValueKind.Array)
                        foreach (var c in cust.EnumerateArray()) parts.Add(Part(c));
            }
        }

        var observations = IfoodApiClient.Str(item, "observations").Trim();
        if (observations.Length > 0) parts.Add("Obs: " + observations);
        return string.Join("; ", parts.Where(p => p.Length > 0));

        string Part(JsonElement p)
        {
            var name = IfoodApiClient.Str(p, "name").Trim();
            if (name.Length == 0) return "";
            var quantity = IfoodApiClient.Num(p, "quantity") ?? 1;
            return (quantity != 1 ? quantity.ToString("0.###", CultureInfo.InvariantCulture) + "x " : "") + name;
        }
    }

    private static JsonElement Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : default;

    /// <summary>Data/hora no formato da API ("2022-03-30T09:15:15.000Z") para o horário local.</summary>
    public static DateTimeOffset? Date(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)
            ? dt.ToLocalTime() : null;

}
