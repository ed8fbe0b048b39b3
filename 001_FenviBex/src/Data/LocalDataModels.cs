/*
 * Declares plain data shapes with no behavior: details of pending events, queued fiscal uploads
 * that pair an XML path and hash with a payload, a pending-count summary with its oldest
 * timestamp, a mutable catalog snapshot and per-document credit balances. Records give value
 * equality, while the snapshot is a settable class whose collections start empty.
 */
using FenviBex.Models;

namespace FenviBex.Data;

public sealed record PendingEventDetail(
    long Sequence,
    string Kind,
    string KindLabel,
    DateTimeOffset? CreatedAt,
    string Summary,
    string Error);

public sealed record PendingFiscalUpload(
    long Sequence,
    string Id,
    string Kind,
    string XmlPath,
    string XmlHash,
    string Payload);

public sealed record FiscalContingencySummary(int Pending, DateTimeOffset? OldestAt);

public sealed class CatalogSnapshot
{
    public bool UsersAuthoritative { get; set; }
    public List<Product> Products { get; set; } = [];
    public List<LocalDepartment> Departments { get; set; } = [];
    public List<LocalPaymentMethod> Payments { get; set; } = [];
    public LocalPaymentMethod? ExchangeCreditPayment { get; set; }
    public LocalPaymentMethod? CreditSalePayment { get; set; }
    public List<CustomerData> Customers { get; set; } = [];
    public List<PdvUser> Users { get; set; } = [];
    public CashOperationSettings CashOperations { get; set; } = new();
    public List<DeliveryPriceRange> DeliveryPriceRanges { get; set; } = [];
    /// <summary>
    /// Both cursors start as empty strings rather than null, so a fresh snapshot needs no null
    /// check before reading them.
    /// </summary>
    public string ProductCursor { get; set; } = "";
    public string CustomerCursor { get; set; } = "";
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? FullSyncAt { get; set; }
    /// <summary>
    /// Unlike the lists, this set defaults to null, so a set that was never supplied stays
    /// distinguishable from an empty one.
    /// </summary>
    public HashSet<int>? ChangedProductIds { get; set; }
}

public sealed record CustomerCreditBalance(string Document, decimal Balance);
