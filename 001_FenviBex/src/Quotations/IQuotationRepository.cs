/*
 * Declares the storage contract for quotations: filtered listing, lookup by id that may return
 * null, saving, status changes and conversion. Saving and every status or conversion call take an
 * operation id, and each call accepts a cancellation token.
 */
namespace FenviBex.Quotations;

/// <summary>Orçamentos no banco compartilhado com as mesas.</summary>
public interface IQuotationRepository
{
    Task<IReadOnlyList<Quotation>> ListAsync(QuotationFilter filter, CancellationToken token = default);
    Task<Quotation?> GetAsync(string id, CancellationToken token = default);
    Task<QuotationSaveResult> SaveAsync(Quotation q, string operationId, CancellationToken token = default);
    Task<QuotationTransitionResult> TransitionAsync(string id, long expectedRevision, QuotationStatus status, string operationId,
        long operatorId, string operatorName, string terminalId, CancellationToken token = default);
    /// <summary>
    /// Unlike CompleteConversionAsync and ReleaseConversionAsync, which take the operation and
    /// terminal ids but no revision, this call takes an expected revision and a lease length.
    /// </summary>
    Task<QuotationTransitionResult> BeginConversionAsync(string id, long expectedRevision, string operationId, long operatorId,
        string operatorName, string terminalId, TimeSpan lease, CancellationToken token = default);
    Task<QuotationTransitionResult> CompleteConversionAsync(string id, string operationId, string terminalId, string saleId,
        long saleNumber, CancellationToken token = default);
    Task<QuotationTransitionResult> ReleaseConversionAsync(string id, string operationId, string terminalId,
        CancellationToken token = default);
}
