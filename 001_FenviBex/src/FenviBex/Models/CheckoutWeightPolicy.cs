namespace FenviBex.Models;

/// <summary>
/// Decides what an item checkout must do with its quantity: keep it, read the
/// scale, or ask for a manual weight.
/// </summary>
public static class CheckoutWeightPolicy
{
    /// <summary>
    /// Weight matters only for products that require it; the scale is read when enabled, otherwise
    /// the operator types the weight.
    /// </summary>
    public static CheckoutWeightDecision Decide(bool productRequiresWeight, bool scaleEnabled)
        => !productRequiresWeight
            ? CheckoutWeightDecision.UseExistingQuantity
            : scaleEnabled
                ? CheckoutWeightDecision.ReadScale
                : CheckoutWeightDecision.RequestManualWeight;
}

public enum CheckoutWeightDecision
{
    UseExistingQuantity,
    ReadScale,
    RequestManualWeight
}
