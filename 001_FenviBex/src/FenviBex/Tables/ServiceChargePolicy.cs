/*
 * Computes a table's service charge from the item total, discounts and a percentage; when removed,
 * the charge is zero but the basis and percentage are still reported.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

public static class ServiceChargePolicy
{
    public static TableServiceCharge Calculate(
        decimal activeItemsTotal,
        decimal discounts,
        decimal percentage,
        bool removed)
    {
        // Example: 100.00 − 20.00 at 10% gives basis 80.00 and charge 8.00; discounts above the
        // total floor the basis at 0.
        var basis = Math.Max(0, Math.Round(activeItemsTotal - discounts, 2, MidpointRounding.AwayFromZero));
        var value = removed
            ? 0
            : Math.Round(basis * percentage / 100, 2, MidpointRounding.AwayFromZero);
        return new TableServiceCharge(percentage, basis, value, removed);
    }
}
