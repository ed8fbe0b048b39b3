/*
 * Decides which quotation statuses allow editing and which status changes are allowed, and defines
 * an immutable quotation line item. The transition check matches the (from, to) pair against a
 * list of allowed pairs, and any pair not listed is refused, including a move to the same status.
 */
namespace FenviBex.Quotations;
public static class QuotationStatePolicy
{
    /// <summary>
    /// Every status other than Draft and Open, such as Sent or Approved, makes the quotation
    /// read-only.
    /// </summary>
    public static bool CanEdit(QuotationStatus status) => status is QuotationStatus.Draft or QuotationStatus.Open;
    /// <summary>
    /// Cancelled, Rejected and Converted have no allowed onward moves. Converting can go to
    /// Converted, or back to Open, Sent or Approved but not Draft. For example, Open to Converting
    /// returns true, while Rejected to Open returns false.
    /// </summary>
    public static bool CanTransition(QuotationStatus from, QuotationStatus to) => (from, to) switch
    {
        (QuotationStatus.Draft, QuotationStatus.Open) => true,
        (QuotationStatus.Draft or QuotationStatus.Open or QuotationStatus.Sent or QuotationStatus.Approved, QuotationStatus.Cancelled) => true,
        (QuotationStatus.Open, QuotationStatus.Sent or QuotationStatus.Approved or QuotationStatus.Rejected) => true,
        (QuotationStatus.Sent, QuotationStatus.Approved or QuotationStatus.Rejected) => true,
        (QuotationStatus.Draft or QuotationStatus.Open or QuotationStatus.Sent or QuotationStatus.Approved, QuotationStatus.Converting) => true,
        (QuotationStatus.Converting, QuotationStatus.Open or QuotationStatus.Sent or QuotationStatus.Approved or QuotationStatus.Converted) => true,
        _ => false
    };
}
/// <summary>
/// Total is stored as given and is not derived here from Quantity, UnitPrice and Discount.
/// </summary>
public sealed record QuotationItem(string Id, long? ProductId, string? ProductSyncUuid, string Code, string Barcode, string Name, string Unit, decimal Quantity, decimal UnitPrice, decimal Discount, decimal Total);
