/*
 * Turns a product list into the menu snapshot for the waiter's order screen. Build drops duplicate
 * ids, keeps only products that IsEligible accepts, and groups them into categories taken from
 * their departments. Each product gets its complement groups from ComplementGroupPolicy. The
 * snapshot's Version is a short hash of its content, so it changes whenever any listed value
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using FenviBex.Models;
using Microsoft.Data.Sqlite;

namespace FenviBex.Tables;

public sealed record WaiterProduct(
    int Id,
    string Code,
    string CategoryId,
    string Name,
    decimal Price,
    bool Featured,
    IReadOnlyList<WaiterGroup> Groups);

public sealed record WaiterCategory(string Id, string Name);

public sealed record WaiterCatalogSnapshot(
    string Version,
    IReadOnlyList<WaiterCategory> Categories,
    IReadOnlyList<WaiterProduct> Products)
{
    public static readonly WaiterCatalogSnapshot Empty = new("", Array.Empty<WaiterCategory>(), Array.Empty<WaiterProduct>());
}

/// <summary>Cardápio da comanda do garçom: como o do tablet, mas com os grupos de complementos.</summary>
public static class WaiterCatalog
{
    /// <summary>
    /// Accepts only plain fixed-price items: no price table, a positive Price, a non-blank name,
    /// and a Price2 that is zero or equal to Price.
    /// </summary>
    public static bool IsEligible(Product product)
        => !product.IsInput
            && !product.IsComplement
            && !product.IsCombo
            && !product.RequiresCheckoutWeight
            && !product.RequestsSaleValue
            && !product.UsesScaleLabel
            && !product.ChecksCheckoutWeight
            && !product.RequiresQuantityPassword
            && product.PriceTable.Count == 0
            && !(product.Price2 > 0 && product.Price2 != product.Price)
            && product.Price > 0
            && !string.IsNullOrWhiteSpace(product.Name);

    public static WaiterCatalogSnapshot Build(Product[] products)
    {
        // When several products share an Id, the first one in the input wins. The complement
        // lookup later uses this same map.
        var byId = products.GroupBy(product => product.Id).ToDictionary(group => group.Key, group => group.First());
        var eligible = byId.Values.Where(IsEligible)
            .OrderBy(product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Department names are matched without regard to case, and the first spelling seen is
        // kept. A category's Id is the hash of its name, so the Id stays the same between builds.
        var categories = eligible.Select(Department)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .Select(name => new WaiterCategory(Hash(name), name))
            .ToList();
        var items = eligible.Select(product => new WaiterProduct(
                product.Id,
                string.IsNullOrWhiteSpace(product.EffectiveFiscal.InternalCode)
                    ? product.Id.ToString(CultureInfo.InvariantCulture)
                    : product.EffectiveFiscal.InternalCode,
                categories.First(category => string.Equals(category.Name, Department(product), StringComparison.OrdinalIgnoreCase)).Id,
                product.Name.Trim(),
                product.Price,
                product.IsFavorite || product.ShowShortcut,
                ComplementGroupPolicy.Resolve(product, byId)
                    .Select(group => new WaiterGroup(group.Key, group.Name, group.Min, group.Max, group.Options
                        .Select(option => new WaiterOption(option.Id.ToString(CultureInfo.InvariantCulture), option.Name.Trim(), option.Price))
                        .ToList()))
                    .ToList()))
            .ToList();
        return new WaiterCatalogSnapshot(Hash(JsonSerializer.Serialize(new { categories, items })), categories, items);
    }

    private static string Department(Product product)
        => string.IsNullOrWhiteSpace(product.Department) ? "Outros" : product.Department.Trim();

    /// <summary>
    /// Keeps the first 8 bytes of the SHA-256 digest, which gives 16 lowercase hex characters.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))[..8]).ToLowerInvariant();
}
