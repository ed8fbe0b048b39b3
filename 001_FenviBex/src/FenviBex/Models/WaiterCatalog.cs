using System;
using System.Collections.Generic;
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
