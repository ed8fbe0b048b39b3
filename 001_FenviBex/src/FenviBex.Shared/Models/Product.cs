/*
 * Holds a catalog product whose properties are init-only, except IsFavorite and ImagePath.
 * EffectiveFiscal picks the typed Fiscal data when any of InternalCode, Ncm or Cfop is non-blank.
 * Otherwise it parses the legacy FiscalJson. DeliveryPrice resolves a price for a delivery range
 * and falls back to the base Price. ProductBarcodeMatch pairs a found product with a multiplier.
 */
using System.Text.Json;

namespace FenviBex.Models;

/// <summary>Produto e extensões de domínio.</summary>
public sealed class Product {
    /// <summary>
    /// This is recomputed on every read. A typed Fiscal with only other fields filled is treated as
    /// absent, and the legacy JSON is used instead.
    /// </summary>
    public ProductFiscalData EffectiveFiscal => HasStructuredFiscal(Fiscal) ? Fiscal : ProductFiscalData.FromLegacyJson(FiscalJson);

    public int Id { get; init; }
    public bool RequiresCheckoutWeight { get; init; }
    public bool RequestsSaleValue { get; init; }
    public bool ChecksCheckoutWeight { get; init; }
    public bool UsesScaleLabel { get; init; }
    public bool RequiresQuantityPassword { get; init; }
    public bool HasComplement { get; init; }
    public List<ProductComplementLink> Complements { get; init; } = [];
    public List<ProductComplementGroup> ComplementGroups { get; init; } = [];
    public List<ProductPriceOption> PriceTable { get; init; } = [];
    public List<ProductInputLink> Inputs { get; init; } = [];
    public List<ProductComboGroup> ComboGroups { get; init; } = [];
    public List<ProductAlternativeBarcode> AlternativeBarcodes { get; init; } = [];
    public bool ShowShortcut { get; init; }
    /// <summary>Estado local do botão de favoritos.</summary>
    public bool IsFavorite { get; set; }
    public bool IsInput { get; init; }
    public bool IsComplement { get; init; }
    public bool IsCombo { get; init; }

    public string Unit { get; init; } = "UN";
    public decimal Price { get; init; }
    public decimal Price2 { get; init; }
    public decimal Cost { get; init; }
    public decimal Stock { get; init; }
    public bool DeliveryEnabled { get; init; }
    /// <summary>Fiscal tipado; sem ele, vale o JSON legado.</summary>
    public ProductFiscalData Fiscal { get; init; } = new();
    public string FiscalJson { get; init; } = "{}";
    public string ImageVersion { get; init; } = "";
    public string Name { get; init; } = "";
    public string Department { get; init; } = "";
    public string Ean { get; init; } = "";
    public string Icon { get; init; } = "📦";
    public string ImagePath { get; set; } = "";
    public string ProductionPrinter1 { get; init; } = "";
    public string ProductionPrinter2 { get; init; } = "";
    public string ProductionPrinter3 { get; init; } = "";
    public string ProductionPrinter4 { get; init; } = "";
    public List<ProductDeliveryPrice> DeliveryPrices { get; init; } = [];

    /// <summary>
    /// The first entry with a matching RangeId wins. For example, with entries for ranges 1 and 2,
    /// range 3 returns Price.
    /// </summary>
    public decimal DeliveryPrice(int rangeId)
        => DeliveryPrices.FirstOrDefault(p => p.RangeId == rangeId)?.Price ?? Price;

    /// <summary>
    /// Blank or whitespace-only values do not count. One non-blank value among the three is enough.
    /// </summary>
    private static bool HasStructuredFiscal(ProductFiscalData fiscal)
        => !string.IsNullOrWhiteSpace(fiscal.InternalCode) || !string.IsNullOrWhiteSpace(fiscal.Ncm) || !string.IsNullOrWhiteSpace(fiscal.Cfop);
}

/// <summary>
/// An extra barcode for a product, carrying its own quantity and unit.
/// </summary>
public sealed class ProductAlternativeBarcode {
    public string Code { get; init; } = "";
    public decimal Quantity { get; init; }
    public string Unit { get; init; } = "";
}

/// <summary>
/// Pairs a matched product with the multiplier for the scanned code.
/// </summary>
public readonly record struct ProductBarcodeMatch(Product Product, decimal Multiplier);
