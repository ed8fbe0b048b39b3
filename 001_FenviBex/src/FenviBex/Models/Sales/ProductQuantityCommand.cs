/*
 * Parses quantity*barcode entries against registered barcodes and checks whether a quantity suits
 * a unit.
 */
using System.Globalization;

namespace FenviBex.Data;

public readonly record struct ProductQuantityCommand(decimal Quantity, string Barcode)
{
    /// <summary>
    /// Whole numbers suit any unit, while a quantity such as 1.5 passes only for a blank or KG
    /// unit.
    /// </summary>
    public static bool IsQuantityAllowed(string unit, decimal quantity) =>
        quantity == decimal.Truncate(quantity)
            ? true
            : string.IsNullOrWhiteSpace(unit) || unit.Trim().Equals("KG", StringComparison.OrdinalIgnoreCase);

    public static bool TryParse(
        string input,
        IEnumerable<string> registeredBarcodes,
        out ProductQuantityCommand command)
    {
        command = default;
        string? text = input?.Trim();
        if (string.IsNullOrWhiteSpace(text) || text.Length < 3)
        {
            return false;
        }

        int separator = text.IndexOf('*');
        // There must be exactly one star, with text on both sides of it.
        if (separator <= 0 || separator == text.Length - 1 || text.IndexOf('*', separator + 1) >= 0)
        {
            return false;
        }

        string barcode = text[(separator + 1)..];
        // This is an exact ordinal match against the trimmed registered codes.
        bool registered = registeredBarcodes.Any(value =>
            string.Equals(value?.Trim(), barcode, StringComparison.Ordinal));
        if (!registered) return false;

        // A comma becomes a dot, so 2,5*789 gives 2.5, while signs and spaces fail.
        bool valid = decimal.TryParse(
            text[..separator].Replace(',', '.'),
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out decimal quantity);
        if (!valid) return false;
        // Rounding comes first, so 0,0004 becomes 0 and is refused.
        quantity = decimal.Round(quantity, 3);
        if (quantity <= 0) return false;
        command = new ProductQuantityCommand(quantity, barcode);
        return true;
    }
}
