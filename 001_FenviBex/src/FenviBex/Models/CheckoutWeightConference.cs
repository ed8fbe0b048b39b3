namespace FenviBex.Models;

public static class CheckoutWeightConference
{
    /// <summary>
    /// A difference of 100 g or more between the label and the scale requires authorization.
    /// </summary>
    public const decimal ToleranceKg = 0.100m;

    public const string Permission = "pdv.balanca.divergencia_peso";

    public static bool Applies(bool productChecksWeight, bool scaleEnabled, string? unit)
        => productChecksWeight && scaleEnabled
        && (string.IsNullOrWhiteSpace(unit)
            || unit.Trim().Equals("KG", StringComparison.OrdinalIgnoreCase));

    public static bool RequiresAuthorization(decimal labelKg, decimal scaleKg)
        => Math.Abs(labelKg - scaleKg) >= ToleranceKg;
}
