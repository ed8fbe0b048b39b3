/*
 * Groups a product's operational settings into one value: checkout and weighing flags, four
 * production printer names, a second price, a delivery switch, and lists of delivery prices, combo
 * groups, complement groups and price options.
 */
namespace FenviBex.Data;

/// <summary>
/// Record equality compares the four lists by reference, so it needs the same list instances;
/// readonly stops the fields being reassigned but not the lists' contents from changing.
/// </summary>
public readonly record struct ProductOperationalValues(
    bool RequiresCheckoutWeight,
    bool RequestsSaleValue,
    bool ChecksCheckoutWeight,
    bool UsesScaleLabel,
    bool RequiresQuantityPassword,
    bool HasComplement,
    string ProductionPrinter1,
    string ProductionPrinter2,
    string ProductionPrinter3,
    string ProductionPrinter4,
    decimal Price2,
    bool DeliveryEnabled,
    List<Models.ProductDeliveryPrice> DeliveryPrices,
    List<Models.ProductComboGroup> ComboGroups,
    List<Models.ProductComplementGroup> ComplementGroups,
    List<Models.ProductPriceOption> PriceTable);
