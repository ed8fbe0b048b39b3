/*
 * Records one point-of-sale action with operator, authorizer, reason and total, plus a line for
 * each product involved.
 */
namespace FenviBex.Models;

/// <summary>Registro de uma ação do PDV e dos itens envolvidos.</summary>
public sealed class PdvActionLog {
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Type { get; init; } = "";
    /// <summary>
    /// Uses local time with its offset, unlike the UTC stamps on the fiscal records.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.Now;
    public string TerminalNumber { get; init; } = "";
    public string SaleId { get; init; } = "";
    public long SaleNumber { get; init; }
    public long OperatorId { get; init; }
    public string Origin { get; init; } = "";
    public string OperatorName { get; init; } = "";
    public long AuthorizerId { get; init; }
    public string AuthorizerName { get; init; } = "";
    public string Reason { get; init; } = "";
    public decimal Total { get; init; }
    /// <summary>
    /// Starts as an empty list, so lines can be added without a null check; the property is
    /// init-only but the list stays mutable.
    /// </summary>
    public List<PdvActionLogItem> Items { get; init; } = [];
}

public sealed class PdvActionLogItem {
    public int ProductId { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    /// <summary>
    /// Stored as given, not computed from Quantity and UnitPrice.
    /// </summary>
    public decimal Total { get; init; }
}
