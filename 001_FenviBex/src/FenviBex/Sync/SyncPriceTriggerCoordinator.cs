/*
 * Declares one immutable record pairing a ProdutoId with a decimal Preco, compared by value.
 */
namespace FenviBex.Sync;

public sealed record SyncPrice(long ProdutoId, decimal Preco);
