/*
 * Immutable records describe product complement groups, price options, product-to-input quantity
 * links, and a table item's composition snapshot with its selected complements and inputs.
 */
using System.Collections.Generic;

namespace FenviBex.Models;

public sealed record ProductComplementGroup(
    long Id,
    string Name,
    int Min,
    int Max,
    int Order,
    List<int> ComplementIds);

public sealed record ProductPriceOption(
    long Id,
    string Name,
    decimal Price);

public sealed record ProductInputLink(
    int ProductId,
    int InputId,
    decimal Quantity);

/// <summary>
/// The combo fields are optional parameters, so a snapshot can be built from the identity,
/// complements and inputs alone.
/// </summary>
public sealed record TableItemCompositionSnapshot(
    string Identity,
    IReadOnlyList<SelectedComplementSnapshot> Complements,
    IReadOnlyList<SelectedInputSnapshot> Inputs,
    string ComboInstanceId = "",
    int ComboProductId = 0,
    string ComboName = "",
    decimal ComboDiscount = 0m);

public sealed record SelectedComplementSnapshot(
    int ProductId,
    string Name,
    decimal Price,
    decimal Cost);

public sealed record SelectedInputSnapshot(
    int ProductId,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Cost);
