using System.Buffers;

namespace FenviBex.Quotations;

/// <summary>Dados da loja usados em qualquer impressão/PDF.</summary>
public sealed record QuotationPrintHeader(
    string? Name,
    string? Document,
    string? Address,
    string? Contact,
    string? Footer);
