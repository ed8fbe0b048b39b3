/*
 * Immutable records carrying a sale to be issued, its line items, and the issuing outcome, with no
 * validation.
 */
namespace FenviBex.Fiscal;

public sealed record FiscalRequest(
    string VendaId,
    int Serie,
    IReadOnlyList<FiscalItem> Itens,
    decimal Total);

public sealed record FiscalItem(
    string Codigo,
    string Descricao,
    string Ncm,
    string Cfop,
    decimal Quantidade,
    decimal PrecoUnitario);

public sealed record FiscalResult(
    string Status,
    string Chave,
    int? Numero,
    int Serie,
    string Protocolo,
    string XmlPath,
    DateTimeOffset ProcessadoEm);
