/*
 * Maps a scanned code to a product and a quantity multiplier. It tries an exact EAN match first,
 * then the trimmed fiscal internal code, then any alternative barcode with a positive quantity.
 * EffectiveQuantity scales a requested quantity by that multiplier.
 */
namespace FenviBex.Models;

public static class ProductBarcodeResolver
{
    public static ProductBarcodeMatch? Resolve(IEnumerable<Product> products, string code)
    {
        var cleaned = code?.Trim();
        if (string.IsNullOrEmpty(cleaned)) return null;
        // Materialized once because the candidates may be scanned three times; an existing
        // read-only collection is reused.
        var candidates = products as IReadOnlyCollection<Product> ?? products.ToList();

        var baseProduct = candidates.FirstOrDefault(product => string.Equals(product.Ean, cleaned, StringComparison.Ordinal));
        if (baseProduct != null) return new ProductBarcodeMatch(baseProduct, 1m);

        var sku = candidates.FirstOrDefault(product =>
            string.Equals(product.EffectiveFiscal.InternalCode?.Trim(), cleaned, StringComparison.Ordinal));
        if (sku != null) return new ProductBarcodeMatch(sku, 1m);

        foreach (var product in candidates)
        {
            var alternative = product.AlternativeBarcodes.FirstOrDefault(item =>
                string.Equals(item.Code, cleaned, StringComparison.Ordinal) && item.Quantity > 0);
            // A pack barcode with Quantity 6 yields multiplier 6, so EffectiveQuantity(2, match)
            // returns 12.
            if (alternative != null) return new ProductBarcodeMatch(product, alternative.Quantity);
        }

        return null;
    }

    public static decimal EffectiveQuantity(decimal requestedQuantity, ProductBarcodeMatch match)
        => requestedQuantity * match.Multiplier;
}
