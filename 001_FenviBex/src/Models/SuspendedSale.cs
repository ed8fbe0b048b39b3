/*
 * Holds a sale set aside to resume later: its number, when it was suspended, items, optional
 * customer, discount settings and total. Each item keeps its product and quantity, combo grouping
 * fields and an optional AutoFoodTicket, all set only at initialization.
 */
namespace FenviBex.Models;

public sealed class SuspendedSale
{
    public int SaleNumber { get; init; }
    public DateTime SuspendedAt { get; init; }
    public List<SuspendedSaleItem> Items { get; init; } = new();
    public CustomerData? Customer { get; init; }
    public string DiscountMode { get; init; }
    public decimal DiscountValue { get; init; }
    public decimal Total { get; init; }
}

public sealed class SuspendedSaleItem
{
    public required Product Product { get; init; }
    public decimal Quantity { get; init; }
    public string ComboInstanceId { get; init; } = "";
    public int ComboProductId { get; init; }
    public string ComboName { get; init; } = "";
    public decimal ComboDiscount { get; init; }
    public AutoFoodTicket? AutoFoodTicket { get; init; }
}
