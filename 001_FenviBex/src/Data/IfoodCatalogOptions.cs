/*
 * Records for a catalog sync: a product's stored state, priced options grouped with Min and Max
 * bounds, and a change bundling new price, availability, groups, hash and change flags with that
 * state.
 */
using FenviBex.Models;

namespace FenviBex.Data;

public sealed record IfoodCatalogState(
    int ProductId,
    string ItemId,
    bool Owned,
    string? ContentHash,
    decimal? Price,
    bool? Available,
    string? ImageVersion,
    string? ImagePath,
    string? Error);

public sealed record IfoodCatalogOption(Product Product, decimal Price, bool Available);

public sealed record IfoodCatalogGroup(
    string Key,
    string Name,
    int Min,
    int Max,
    IReadOnlyList<IfoodCatalogOption> Options);

public sealed record IfoodCatalogChange(
    Product Product,
    decimal Price,
    bool Available,
    IReadOnlyList<IfoodCatalogGroup> Groups,
    string ContentHash,
    bool Full,
    bool PriceChanged,
    bool StatusChanged,
    IfoodCatalogState State)
{
    /// <summary>
    /// Builds a new list on each read, with groups in order and each group's options in order; an
    /// option in two groups appears twice.
    /// </summary>
    public IReadOnlyList<IfoodCatalogOption> Options => Groups.SelectMany(group => group.Options).ToList();
}
