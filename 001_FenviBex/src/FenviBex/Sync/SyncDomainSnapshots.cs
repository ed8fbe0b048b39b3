/*
 * Immutable positional records holding stock, department, payment-method, image and
 * fiscal-totalizer values; records compare by value, so equal fields mean equal instances.
 */
namespace FenviBex.Sync;

public sealed record SyncStock(long ProdutoId, decimal Quantidade);
public sealed record SyncDepartment(long Id, string? Nome);
public sealed record SyncPaymentMethod(long Id, string? Nome, string? Tipo);
public sealed record SyncImage(long ProdutoId, string? Caminho, string? Sha256);
public sealed record FiscalTotalizer(string Chave, int? Numero, int Serie, string? Protocolo, string? StatusFiscal, DateTimeOffset DataProcessamento);
