/*
 * Converts order JSON from the delivery app into local `DeliveryOrder` objects, and translates
 * local order statuses into the server's status words. `ToOrder` reads required fields directly
 * and optional ones through `Str`, `Date` and `TryGetProperty`, so a missing optional field
 * becomes an empty string, zero, null or an empty list. `DeliveryAppService` uses `OrderId` to
 * spot orders it already stored and `ServerStatus` to find local status changes it still has to
 * send.
 */
using System.Globalization;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

public static class DeliveryAppMapper
{
    /// <summary>
    /// The uuid gets an "app-" prefix, so a uuid "abc" is stored as "app-abc", and the service
    /// looks orders up by this id.
    /// </summary>
    public static string OrderId(string uuid) => "app-" + uuid;

    /// <summary>
    /// Several local statuses share one server status, and any unknown status falls back to
    /// "recebido". For example "ready" becomes "preparo" and "paid" becomes "entregue".
    /// </summary>
    public static string ServerStatus(string status) => status switch
    {
        "new" => "recebido",
        "preparing" or "ready" => "preparo",
        "out" => "saiu",
        "delivered" or "paid" => "entregue",
        "cancelled" => "cancelado",
        _ => "recebido"
    };

    /// <summary>
    /// "endereco", "numero", "taxa", "desconto", "itens" and each item's "id", "qtd" and "preco"
    /// are read with GetProperty, so a missing one throws and the order is not mapped; the other
    /// fields are optional.
    /// </summary>
    public static DeliveryOrder ToOrder(JsonElement e)
    {
        var uuid = Str(e, "uuid");
        var address = e.GetProperty("endereco");
        var reference = Str(address, "referencia");
        var notes = Str(e, "observacao");
        // The reference goes in front of the notes, and Trim removes the trailing space when there
        // are no notes. For example "portão azul" plus empty notes gives "Referência: portão
        // azul".
        if (reference.Length > 0) notes = ("Referência: " + reference + " " + notes).Trim();
        // Status "new" with ExternalStatus "recebido" matches ServerStatus("new"), so a newly
        // received order is not sent back as a change. CreatedAt falls back to the current time
        // when "criado" is missing or can't be parsed. Complement entries that aren't numbers are
        // skipped.
        var order = new DeliveryOrder
        {
            Id = OrderId(uuid),
            Status = "new",
            Source = "app",
            ExternalId = uuid,
            ExternalNumber = e.GetProperty("numero").GetInt32().ToString(CultureInfo.InvariantCulture),
            ExternalStatus = "recebido",
            CustomerName = Str(e, "cliente"),
            Phone = Str(e, "celular"),
            Address = Str(address, "rua") + ", " + Str(address, "numero") + " - " + Str(address, "bairro")
                      + " - CEP " + Str(address, "cep"),
            Fee = e.GetProperty("taxa").GetDecimal(),
            Discount = e.GetProperty("desconto").GetDecimal(),
            PaymentMethod = Str(e, "pagamento"),
            ChangeFor = e.TryGetProperty("troco", out var change) && change.ValueKind == JsonValueKind.Number
                ? change.GetDecimal() : 0,
            Notes = notes,
            CreatedBy = "App Delivery Próprio",
            CreatedAt = Date(Str(e, "criado")) ?? DateTimeOffset.Now,
            ScheduledFor = Date(Str(e, "agendado")),
            Items = e.GetProperty("itens").EnumerateArray().Select(i => new DeliveryOrderItem
            {
                ProductId = i.GetProperty("id").GetInt32().ToString(CultureInfo.InvariantCulture),
                Name = Str(i, "nome"),
                Quantity = i.GetProperty("qtd").GetDecimal(),
                UnitPrice = i.GetProperty("preco").GetDecimal(),
                Details = Str(i, "obs"),
                ComboDiscount = i.TryGetProperty("desconto", out var d) ? d.GetDecimal() : 0,
                ComboProductId = i.TryGetProperty("comboId", out var cid) ? cid.GetInt32() : 0,
                ComboName = Str(i, "comboNome"),
                ComboInstanceId = Str(i, "comboInstancia"),
                Options = i.TryGetProperty("complementos", out var opts) && opts.ValueKind == JsonValueKind.Array
                    ? opts.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Number)
                        .Select(c => new DeliveryOrderOption(c.GetInt32().ToString(CultureInfo.InvariantCulture), "", 1)).ToList()
                    : [],
            }).ToList()
        };
        // Vínculo de cadastro, como acontece quando o próprio caixa escolhe o cliente:
        // pedidos de app antigos (sem o campo) continuam como avulsos, sem inventar cliente.
        var remoteId = e.TryGetProperty("clienteId", out var cidCliente) && cidCliente.ValueKind == JsonValueKind.Number
            ? cidCliente.GetInt64() : 0;
        // The customer record is linked only when the id is positive and the trimmed name has at
        // least two characters; otherwise Customer is left unset.
        if (remoteId > 0 && order.CustomerName.Trim().Length >= 2)
        {
            order.Customer = new CustomerData
            {
                RemoteId = remoteId,
                Type = "cpf",
                IndIEDest = "9",
                Name = order.CustomerName.Trim(),
                Phone = order.Phone,
                Cep = Str(address, "cep"),
                Street = Str(address, "rua"),
                Number = Str(address, "numero"),
                District = Str(address, "bairro"),
            };
        }
        return order;
    }

    /// <summary>
    /// Returns "" when the property is missing, null or not a string, so a numeric field read this
    /// way also yields "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Returns null for empty or unparseable text; a time without an offset is taken as local time.
    /// </summary>
    private static DateTimeOffset? Date(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var result)
            ? result : null;
}
