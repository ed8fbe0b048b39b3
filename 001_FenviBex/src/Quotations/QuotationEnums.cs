/*
 * Record types carry quotation list filters and save or status-change outcomes, and the enum lists
 * quotation states; filters default to Offset 0 and Limit 50.
 */
namespace FenviBex.Quotations;

public sealed record QuotationFilter(
    long BranchId, DateOnly? From = null, DateOnly? To = null, string Search = "",
    long? SellerId = null, QuotationStatus? Status = null, int Offset = 0, int Limit = 50);

public sealed record QuotationSaveResult(bool Success, string Code, Quotation? Value = null);

public sealed record QuotationTransitionResult(bool Success, string Code, Quotation? Value = null);

public enum QuotationStatus
{
    Draft,
    Open,
    Sent,
    Approved,
    Converting,
    Converted,
    Cancelled,
    Rejected
}
