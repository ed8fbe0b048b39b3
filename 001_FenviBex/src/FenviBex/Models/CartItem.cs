/*
 * Holds one cart line per product and composition, and adds scans to a list of such lines.
 * CartItemGroupingPolicy.Add either raises the Quantity of a matching line or appends a fresh
 * CartItem. Each line then prices itself from its product's price, its quantity and its combo
 * discount.
 */
namespace FenviBex.Models;

public sealed class CartItem
{
    public required Product Product { get; init; }
    public decimal Quantity { get; set; } = 1m;
    public string Notes { get; init; } = "";
    public string? TableItemId { get; init; }
    public string ComboInstanceId { get; init; } = "";
    public string ComboName { get; init; } = "";
    public int ComboProductId { get; init; }
    public decimal ComboDiscount { get; init; }
    public bool IsComboLine => !string.IsNullOrEmpty(ComboInstanceId);
    public string CompositionIdentity { get; init; } = "";
    public IReadOnlyList<SelectedComplementSnapshot> Complements { get; init; } = [];
    public IReadOnlyList<SelectedInputSnapshot> Inputs { get; init; } = [];
    public IReadOnlyList<SelectedComplementSnapshot> RawComplements { get; init; } = [];
    public IReadOnlyList<SelectedInputSnapshot> RawInputs { get; init; } = [];

    /// <summary>
    /// AutoFood ticket snapshot when this line comes from a weighing operation.
    /// </summary>
    public AutoFoodTicket? AutoFoodTicket { get; init; }

    /// <summary>
    /// Reads Price from the Product the line holds, so the value follows that object. For example,
    /// price 4.50 × quantity 2 = 9.00.
    /// </summary>
    public decimal GrossTotal => Product.Price * Quantity;
    /// <summary>
    /// ComboDiscount is subtracted once per line, not per unit. A gross of 9.00 with a discount of
    /// 1.50 gives 7.50.
    /// </summary>
    public decimal Total => GrossTotal - ComboDiscount;
}

public static class CartItemGroupingPolicy
{
    /// <summary>
    /// Groups repeated scans when the operator enabled it, only into a line with the
    /// same product, price and composition that has no note.
    /// </summary>
    public static void Add(List<CartItem> cart, Product product, decimal quantity, bool groupIdenticalItems,
        string compositionIdentity = "", IReadOnlyList<SelectedComplementSnapshot>? complements = null,
        IReadOnlyList<SelectedInputSnapshot>? inputs = null)
    {
        // A match needs the same product Id, the same Price and an identical CompositionIdentity.
        // Lines with any note are skipped, so a noted item keeps its own quantity. With grouping
        // off, every scan becomes a new line.
        var existing = groupIdenticalItems
            ? cart.FirstOrDefault(existing => existing.Product.Id == product.Id
                && existing.Product.Price == product.Price
                && existing.CompositionIdentity == compositionIdentity
                && existing.Notes.Length == 0)
            : null;

        if (existing is null)
        {
            cart.Add(new CartItem
            {
                Product = product,
                Quantity = quantity,
                CompositionIdentity = compositionIdentity,
                Complements = complements ?? [],
                Inputs = inputs ?? []
            });
            return;
        }

        // The complements and inputs passed to this call are not used when merging; only the
        // quantity is added.
        existing.Quantity += quantity;
    }
}
