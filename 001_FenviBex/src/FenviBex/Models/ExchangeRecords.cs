/*
 * Carries data for returning items from past sales. A search request (mode plus term) yields a
 * lookup result with a customer, credit balance, an optional coupon match and sales with their
 * items. Return lines are built against those items, and a confirmation gathers the sale, lines,
 * cash refund and optional credit document.
 */
using System.Collections.Generic;

namespace FenviBex.Models;

public sealed class ExchangeSale
{
    public string SaleId { get; set; } = "";
    public int SaleNumber { get; set; }
    public string Coo { get; set; } = "";
    public string DocumentType { get; set; } = "nao_fiscal";
    public string DocumentName { get; set; } = "";
    public string Date { get; set; } = "";
    public decimal Total { get; set; }
    public string BranchDocument { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string TerminalNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public List<ExchangeSaleItem> Items { get; set; } = [];
}

public sealed class ExchangeCouponMatch
{
    public string Code { get; set; } = "";
    public string SaleId { get; set; } = "";
    public int ItemNumber { get; set; }
}

public sealed class ExchangeSaleItem
{
    public int ItemNumber { get; set; }
    public int ProductId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    /// <summary>
    /// ReturnedQuantity and AvailableQuantity are plain stored values; nothing in this class
    /// derives one from the other or from Quantity.
    /// </summary>
    public decimal ReturnedQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal UnitPaid { get; set; }
    public decimal Total { get; set; }
}

public sealed class ExchangeLookupResult
{
    public string Document { get; set; } = "";
    public CustomerData? Customer { get; set; }
    public decimal CreditBalance { get; set; }
    public ExchangeCouponMatch? Coupon { get; set; }
    public List<ExchangeSale> Sales { get; set; } = [];
}

public sealed class ExchangeLine
{
    /// <summary>
    /// Required and init-only, so every line is created with its sale item and keeps it, and Total
    /// always prices against that same item.
    /// </summary>
    public required ExchangeSaleItem Item { get; init; }
    public decimal Quantity { get; set; }
    public string Reason { get; set; } = "desistencia";
    /// <summary>
    /// Recomputed on every read from the current Quantity and the item's UnitPaid, so changing
    /// Quantity updates it at once.
    /// </summary>
    public decimal Total => ExchangeMath.LineTotal(Quantity, Item.UnitPaid);
}

/// <summary>
/// CreditDocument defaults to "" when not given.
/// </summary>
public sealed record ExchangeConfirmation(
    ExchangeSale Sale,
    string Retained,
    string Note,
    List<ExchangeLine> Lines,
    decimal CashRefund,
    string CreditDocument = "");

public sealed record ExchangeSearchRequest(string Mode, string Term);
