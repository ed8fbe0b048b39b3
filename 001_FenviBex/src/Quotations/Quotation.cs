using System;
using System.Collections.Generic;

namespace FenviBex.Quotations;

/// <summary>Cabeçalho de um orçamento. Imutável; mutações retornam uma nova instância.</summary>
public sealed record Quotation(
    string Id,
    long Number,
    long BranchId,
    QuotationStatus Status,
    long Revision,
    long? CustomerId,
    string? CustomerName,
    string? CustomerDocument,
    string? CustomerPhone,
    string? CustomerEmail,
    long? SellerId,
    string? SellerName,
    long OperatorId,
    string OperatorName,
    string TerminalId,
    DateOnly? ValidUntil,
    string? Notes,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    IReadOnlyList<QuotationItem> Items,
    string? ConvertedSaleId = null,
    long? ConvertedSaleNumber = null,
    DateTime? CreatedAt = null,
    DateTime? UpdatedAt = null,
    decimal Surcharge = 0m);
