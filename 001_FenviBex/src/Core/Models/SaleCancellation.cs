/*
 * Records who cancelled a sale, who authorized it, why and when, plus any fiscal identifiers; the
 * result record reports whether a cancellation happened and whether it was a duplicate.
 */
namespace FenviBex.Models;

public sealed record SaleCancellationResult(bool Cancelled, bool Duplicate);

public sealed class SaleCancellation
{
    /// <summary>
    /// Id and CancelledAt are filled at construction when not set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string SaleId { get; init; } = "";
    public long OperatorId { get; init; }
    public string OperatorName { get; init; } = "";
    public long AuthorizerId { get; init; }
    public string AuthorizerName { get; init; } = "";
    public string Reason { get; init; } = "";
    public DateTimeOffset CancelledAt { get; init; } = DateTimeOffset.Now;
    public string FiscalDocumentId { get; init; } = "";
    public string FiscalProtocol { get; init; } = "";
}
