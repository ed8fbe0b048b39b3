/*
 * Splits an amount across sale items in proportion to each active item's total minus its discount,
 * with negative bases counted as zero. Each share is rounded to cents, and the last active item
 * takes the remainder, so the shares sum exactly to the amount whenever any item is active.
 */
using FenviBex.Models;

namespace FenviBex.Fiscal;

/// <summary>
/// Rateia um valor monetário entre itens ativos sem erro de arredondamento acumulado.
/// </summary>
public static class ServiceChargeAllocator
{
    public static IReadOnlyList<decimal> Allocate(
        decimal amount,
        IReadOnlyList<SaleSnapshotItem> items)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        // Indexed like items, so cancelled items keep a share of 0.
        var result = new decimal[items.Count];
        var active = items.Select((item, index) => (item, index)).Where(x => !x.item.Cancelled).ToList();
        if (amount == 0 || active.Count == 0) return result;

        var baseTotal = active.Sum(x => Math.Max(0m, x.item.Total - x.item.ItemDiscount));
        var running = 0m;
        for (var i = 0; i < active.Count; i++)
        {
            var entry = active[i];
            // For example, 10 over three bases of 1 gives 3.33 and 3.33, then 10 - 6.66 = 3.34.
            // When every base is 0, the amount is split equally.
            var share = i == active.Count - 1
                ? amount - running
                : decimal.Round(amount * (baseTotal == 0
                    ? 1m / active.Count
                    : Math.Max(0m, entry.item.Total - entry.item.ItemDiscount) / baseTotal), 2, MidpointRounding.AwayFromZero);
            result[entry.index] = share;
            running += share;
        }
        return result;
    }
}
