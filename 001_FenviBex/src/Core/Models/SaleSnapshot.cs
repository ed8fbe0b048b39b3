/*
 * Describes a sale as a snapshot of its header, customer, payments and items, plus the money
 * helpers used for rounding and discounts. Items prefer their structured Fiscal data. When that
 * data looks empty, they fall back to parsing the stored FiscalJson through
 * ProductFiscalData.FromLegacyJson. SaleMoney keeps amounts at two decimal places, with midpoint
 * values rounded away from zero.
 */
using System.Text.Json.Serialization;

namespace FenviBex.Models;

public sealed class SaleSnapshot
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Origin { get; init; } = "counter";
    public string DeliveryChannel { get; init; } = "";
    public string DeliveryOrderNumber { get; init; } = "";
    public string TableAttendanceId { get; init; } = "";
    public string TableClosingId { get; init; } = "";
    public string QuotationId { get; init; } = "";
    public string TerminalNumber { get; init; } = "";
    public string CashSessionId { get; init; } = "";
    public long? SellerId { get; init; }
    public string SellerName { get; init; } = "";
    public decimal ServiceChargePercentage { get; init; } = 0;
    public decimal ServiceChargeBase { get; init; } = 0;
    public decimal ServiceChargeAmount { get; init; } = 0;
    public decimal SurchargeAmount { get; init; } = 0;
    public long OperatorId { get; init; }
    public string Operator { get; init; } = "";
    public bool RequestNfe { get; init; }
    public string FiscalStatus { get; init; } = "nao_fiscal";
    public string NatureOperation { get; init; } = "VENDA";
    public string Note { get; init; } = "";
    public string DocumentType { get; init; } = "nao_fiscal";
    public string DocumentName { get; init; } = "Documento não fiscal";
    public string DocumentModel { get; init; } = "Não fiscal";
    public int Series { get; init; } = 1;
    public int SaleNumber { get; init; }
    public DateTime Date { get; init; }
    public CustomerData Customer { get; init; }
    public List<SalePayment> Payments { get; init; } = new();
    public string CreditDueDate { get; init; } = "";
    public string PaymentMethod { get; init; } = "";
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }
    public decimal CashReceived { get; init; }
    public decimal Change { get; init; }
    public List<SaleSnapshotItem> Items { get; init; } = new();
    public string Status { get; init; } = "concluida";
    public DateTimeOffset? CancelledAt { get; init; }
    public string CancellationReason { get; init; } = "";
}

public sealed class SaleSnapshotItem
{
    public int ProductId { get; init; }
    public string Name { get; init; } = "";
    public string Ean { get; init; } = "";
    public List<string> ExchangeCodes { get; init; } = new();
    public string ComboInstanceId { get; init; } = "";
    public string ComboName { get; init; } = "";
    public int ComboProductId { get; init; }
    public List<SaleItemComplementSnapshot> Complements { get; init; } = new();
    public List<SaleItemInputConsumption> Inputs { get; init; } = new();
    public ProductFiscalData Fiscal { get; init; } = new();
    public string FiscalJson { get; init; } = "{}";
    /// <summary>
    /// Structured data counts as empty only when InternalCode, Ncm and Cfop are all blank. In that
    /// case FiscalJson is parsed again on every read, and its default "{}" yields an all-default
    /// instance.
    /// </summary>
    public ProductFiscalData EffectiveFiscal => string.IsNullOrWhiteSpace(Fiscal.InternalCode) &&
        string.IsNullOrWhiteSpace(Fiscal.Ncm) && string.IsNullOrWhiteSpace(Fiscal.Cfop)
        ? ProductFiscalData.FromLegacyJson(FiscalJson)
        : Fiscal;
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Total { get; init; }
    public bool Cancelled { get; init; }
    public decimal ItemDiscount { get; init; }
    public string FiscalName
    {
        get
        {
            // Items outside a combo keep their own name.
            if (string.IsNullOrWhiteSpace(ComboName)) { return Name; }
            // Combo items join combo and item names, e.g. "Lunch" and "Soda" give "Lunch - Soda";
            // anything longer than 120 characters is cut to its first 120.
            string fiscalName = $"{ComboName} - {Name}";
            return fiscalName.Length <= 120 ? fiscalName : fiscalName[..120];
        }
    }
}

public static class SaleMoney
{
    /// <summary>
    /// Rounds to cents with halves going away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    public static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static decimal Discount(decimal gross, string mode, decimal value)
    {
        // No discount applies to a non-positive gross, a blank mode or a non-positive value.
        if (gross <= 0 || string.IsNullOrWhiteSpace(mode) || value <= 0) { return 0; }
        // Only "percent" is treated as a percentage, capped at 100; any other non-blank mode takes
        // value as a fixed amount. Example: gross 19.99 at 12.5 percent gives 2.49875, which
        // rounds to 2.50.
        decimal amount = mode == "percent"
            ? gross * Math.Min(100, value) / 100
            : value;
        // The discount never exceeds gross, so a fixed 80 on a gross of 50 returns 50.
        return Round(Math.Min(gross, amount));
    }

    /// <summary>
    /// Clamps at zero before rounding, so a discount larger than gross yields a total of 0 rather
    /// than a negative one.
    /// </summary>
    public static decimal Total(decimal gross, decimal discount) =>
        Round(Math.Max(0, gross - discount));
}
