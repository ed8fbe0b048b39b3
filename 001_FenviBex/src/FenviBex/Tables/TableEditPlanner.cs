/*
 * Turns the difference between a loaded table attendance and the lines now on screen into the
 * additions and cancellations needed to match them. Lines without a table item id are added whole.
 * A raised quantity adds only the extra units. A lowered quantity cancels the original and re-adds
 * the remaining units. Any uncancelled original missing from the screen is cancelled. Production
 * destinations come from the product's printers, with the optional catalog consulted only when the
 * product has none.
 */
using FenviBex.Models;
using System.Text.Json;

namespace FenviBex.Tables;

public sealed record TableItemCancellation(string ItemId, string Reason);

public sealed record TableItemEdit(
    IReadOnlyList<NewTableItem> AddedItems,
    IReadOnlyList<TableItemCancellation> RemovedItems);

public static class TableEditPlanner
{
    private const string RemovalReason = "Removido pelo operador no espelho da mesa";

    public static TableItemEdit Plan(
        IReadOnlyList<TableAttendanceItem> loaded,
        IReadOnlyList<CartItem> current,
        Func<int, Product>? catalog = null)
    {
        // Cancelled items are left out, so a screen line pointing at one fails the lookup below;
        // ToDictionary throws if two uncancelled items share an id, ignoring case.
        var originals = loaded.Where(item => !item.Cancelled)
            .ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var added = new List<NewTableItem>();
        var removed = new List<TableItemCancellation>();

        foreach (var line in current)
        {
            if (string.IsNullOrWhiteSpace(line.TableItemId))
            {
                added.Add(CreateItem(line, line.Quantity, catalog));
                continue;
            }

            // A line may only refer to an uncancelled item of this attendance, and each such item
            // may appear on screen once.
            if (!originals.TryGetValue(line.TableItemId, out var original))
            {
                throw new InvalidOperationException(
                    "O item da mesa não pertence mais ao atendimento carregado.");
            }

            if (!retained.Add(original.Id))
            {
                throw new InvalidOperationException(
                    "O mesmo item da mesa apareceu mais de uma vez na tela.");
            }

            // For example, original 2 and screen 5 give delta 3, so one new item of 3 units is
            // added and the original stays untouched; equal quantities produce nothing.
            var delta = line.Quantity - original.Quantity;
            if (delta > 0)
            {
                added.Add(CreateItem(line, delta, catalog));
            }
            else if (delta < 0)
            {
                // A reduction cancels the entire original; a screen quantity of 0 just leaves it
                // cancelled.
                removed.Add(new TableItemCancellation(original.Id, RemovalReason));
                if (line.Quantity > 0)
                {
                    // Reaching here means original quantity > screen quantity > 0, so the division
                    // cannot be by zero. Name, unit and price come from the original rather than
                    // the current product, and the discount is scaled: discount 2.00 on 4 units
                    // reduced to 3 gives 2.00 × 3 / 4 = 1.50.
                    added.Add(new NewTableItem(
                        line.Product.Id.ToString(),
                        line.Product.Id,
                        line.Product.Ean,
                        original.Name,
                        original.Unit,
                        line.Quantity,
                        original.UnitPrice,
                        Math.Round(original.Discount * line.Quantity / original.Quantity,
                            2, MidpointRounding.AwayFromZero),
                        string.IsNullOrWhiteSpace(line.Notes) ? null : line.Notes.Trim(),
                        null,
                        null,
                        ResolveDestinations(line.Product, catalog),
                        Composition(line)));
                }
            }
        }

        // Runs after the loop so that only originals never matched by a screen line are cancelled
        // here.
        removed.AddRange(originals.Values.Where(item => !retained.Contains(item.Id))
            .Select(item => new TableItemCancellation(item.Id, RemovalReason)));
        return new TableItemEdit(added, removed);
    }

    private static string Composition(CartItem item)
    {
        var snapshot = new TableItemCompositionSnapshot(
            item.CompositionIdentity,
            item.Complements,
            item.Inputs,
            item.ComboInstanceId,
            item.ComboProductId,
            item.ComboName,
            item.ComboDiscount);
        // Stores the line's composition and combo fields as a JSON string on the item.
        return JsonSerializer.Serialize(snapshot);
    }

    public static IReadOnlyList<string> DestinationsOf(Product product)
    {
        // Blank printer names are dropped and the others are trimmed, then deduplicated ignoring
        // case, keeping first-seen order.
        return new[]
            {
                product.ProductionPrinter1,
                product.ProductionPrinter2,
                product.ProductionPrinter3,
                product.ProductionPrinter4
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IReadOnlyList<string> ResolveDestinations(
        Product product,
        Func<int, Product>? catalog)
    {
        var destinations = DestinationsOf(product);
        // The product's own printers win; the catalog is asked only when there are none, and a
        // null result keeps the empty list.
        if (destinations.Count > 0 || catalog is null)
        {
            return destinations;
        }

        var catalogProduct = catalog(product.Id);
        return catalogProduct is null ? destinations : DestinationsOf(catalogProduct);
    }

    /// <summary>
    /// Builds a new item from the current product's name, unit and price, using the line's combo
    /// discount as its discount.
    /// </summary>
    private static NewTableItem CreateItem(
        CartItem line,
        decimal quantity,
        Func<int, Product>? catalog) =>
        new(
            line.Product.Id.ToString(),
            line.Product.Id,
            line.Product.Ean,
            line.Product.Name,
            line.Product.Unit,
            quantity,
            line.Product.Price,
            line.ComboDiscount,
            string.IsNullOrWhiteSpace(line.Notes) ? null : line.Notes.Trim(),
            null,
            null,
            ResolveDestinations(line.Product, catalog),
            Composition(line));
}
