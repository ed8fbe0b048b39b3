/*
 * Builds a cart line from a main product and the complements a cashier picks, and checks those
 * picks against the product's complement groups. ComplementGroupPolicy.Resolve turns the product's
 * complement links and group settings into ordered choice groups. Validate then checks a set of
 * selected ids against those groups. ProductCompositionPolicy.Compose folds the chosen complements
 * into one priced product, with complement and input snapshots and an identity string.
 * ProductConsultation adds free-text search and arrow-key row movement, and no method keeps state
 * between calls.
 */
namespace FenviBex.Models;

/// <summary>
/// Identity is built in Compose as the main id, a bar, then the selected complement ids sorted
/// ascending, e.g. main 7 with complements 12 and 3 gives "7|3,12" whatever order they were picked
/// in.
/// </summary>
public sealed record ComposedCartProduct(
    Product Product,
    IReadOnlyList<SelectedComplementSnapshot> Complements,
    IReadOnlyList<SelectedInputSnapshot> Inputs,
    string Identity);

public sealed record ComplementChoiceGroup(
    string Key,
    string Name,
    int Min,
    int Max,
    IReadOnlyList<Product> Options)
{
    public bool IsDefault => Key == ComplementGroupPolicy.DefaultKey;

    public bool Required => Min > 0;

    /// <summary>
    /// Min 0 reads as optional (the default group omits its max), Min equal to Max as an exact
    /// count, otherwise a range, e.g. Min 1 and Max 3 give "Obrigatório · de 1 a 3".
    /// </summary>
    public string Rule =>
        Min <= 0
            ? IsDefault ? "Opcional" : $"Opcional · até {Max}"
            : Min == Max ? $"Obrigatório · escolha {Min}" : $"Obrigatório · de {Min} a {Max}";
}

public static class ComplementGroupPolicy
{
    public const string DefaultKey = "complements";
    public const string DefaultName = "Complementos";

    /// <summary>
    /// Resolve the groups a product offers from its links, keeping the
    /// insertion order: each configured group contributes the subset of its
    /// complements actually linked to the product (a group whose options were
    /// all unlinked disappears), and whatever is linked but left out of every
    /// group falls in the default, non-required one.
    /// </summary>
    public static List<ComplementChoiceGroup> Resolve(
        Product main, IReadOnlyDictionary<int, Product> byId)
    {
        // Distinct keeps the first occurrence in link order, so a complement linked twice is
        // offered once.
        var linked = main.Complements
            .OrderBy(link => link.Order)
            .Select(link => link.ComplementId)
            .Distinct()
            .ToList();
        var linkedIds = linked.ToHashSet();
        var grouped = new HashSet<int>();
        var groups = new List<ComplementChoiceGroup>();

        foreach (var group in main.ComplementGroups.OrderBy(group => group.Order))
        {
            // Because grouped.Add runs inside the filter, the first group by Order that lists an
            // id claims it and later groups skip that id; ids not linked to the product are
            // ignored.
            var ids = group.ComplementIds
                .Where(id => linkedIds.Contains(id) && grouped.Add(id))
                .ToHashSet();
            // Options follow the product's link order, not the order the group lists them, and ids
            // absent from byId are dropped.
            var options = linked.Where(ids.Contains)
                .Select(id => byId.GetValueOrDefault(id))
                .OfType<Product>()
                .ToList();
            if (options.Count == 0)
                continue;
            // Max is clamped to between 1 and the option count, then Min to between 0 and that
            // max, e.g. Min 4, Max 5 with 2 options gives Min 2, Max 2.
            var max = Math.Clamp(group.Max, 1, options.Count);
            groups.Add(new ComplementChoiceGroup(
                $"cg:{group.Order}", group.Name.Trim(),
                Math.Clamp(group.Min, 0, max), max, options));
        }

        // The default group allows choosing any number of its options, from none up to all of
        // them.
        var leftover = linked.Where(id => !grouped.Contains(id))
            .Select(id => byId.GetValueOrDefault(id))
            .OfType<Product>()
            .ToList();
        if (leftover.Count > 0)
            groups.Add(new ComplementChoiceGroup(
                DefaultKey, DefaultName, 0, leftover.Count, leftover));
        return groups;
    }

    public static List<ComplementChoiceGroup> Resolve(
        Product main, IEnumerable<Product> catalog)
    {
        // If the catalog repeats an id, the first product with it wins.
        var byId = catalog.GroupBy(product => product.Id)
            .ToDictionary(group => group.Key, group => group.First());
        return Resolve(main, byId);
    }

    /// <summary>
    /// Why the selection does not comply, or "" when it does. The message
    /// names the offending group, so the cashier knows what to fix.
    /// </summary>
    public static string Validate(
        IReadOnlyList<ComplementChoiceGroup> groups, IReadOnlyCollection<int> selectedIds)
    {
        foreach (var group in groups)
        {
            // Only the group's own options are counted, so selected ids outside every group never
            // fail validation; the first failing group in list order gives the message.
            var count = group.Options.Count(option => selectedIds.Contains(option.Id));
            if (count >= group.Min && count <= group.Max)
                continue;
            return group.Min == group.Max
                ? $"Escolha {group.Min} em \"{group.Name}\"."
                : $"Escolha de {group.Min} a {group.Max} em \"{group.Name}\".";
        }
        return "";
    }
}

public static class ProductCompositionPolicy
{
    public static ComposedCartProduct Compose(
        Product main,
        IReadOnlyCollection<int> selectedIds,
        IReadOnlyCollection<Product> catalog)
    {
        // Only complements linked to the main product survive; group rules are not rechecked here,
        // that is Validate's job.
        var allowed = main.Complements
            .OrderBy(link => link.Order)
            .Select(link => link.ComplementId)
            .ToHashSet();

        // Sorting by id makes the composed name and identity independent of selection order.
        var selected = catalog
            .Where(product => allowed.Contains(product.Id) && selectedIds.Contains(product.Id))
            .OrderBy(product => product.Id)
            .ToList();

        var names = selected.Select(product => product.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        // Price adds complement prices to the main price, e.g. 20 + 3 + 2.5 = 25.5, while Cost
        // stays the main cost and complement costs live in the snapshots; the link lists are
        // emptied.
        var composed = new Product
        {
            Id = main.Id,
            Ean = main.Ean,
            Name = names.Count == 0 ? main.Name : $"{main.Name} + {string.Join(" + ", names)}",
            Department = main.Department,
            Unit = main.Unit,
            Price = main.Price + selected.Sum(item => item.Price),
            Cost = main.Cost,
            Stock = main.Stock,
            ImagePath = main.ImagePath,
            ImageVersion = main.ImageVersion,
            Fiscal = main.EffectiveFiscal,
            Complements = [],
            Inputs = [],
            IsInput = main.IsInput,
            IsComplement = main.IsComplement,
            ProductionPrinter1 = main.ProductionPrinter1,
            ProductionPrinter2 = main.ProductionPrinter2,
            ProductionPrinter3 = main.ProductionPrinter3,
            ProductionPrinter4 = main.ProductionPrinter4,
        };

        var complements = selected.Select(item => new SelectedComplementSnapshot(
            item.Id, item.Name, item.Price, item.Cost)).ToList();

        // Inputs missing from the catalog are skipped, and the quantity comes from the first link
        // with that input id.
        var inputs = main.Inputs
            .Select(link => catalog.FirstOrDefault(item => item.Id == link.InputId))
            .Where(item => item is not null)
            .Select(item => new SelectedInputSnapshot(
                item!.Id, item.Name, item.Unit,
                main.Inputs.First(link => link.InputId == item.Id).Quantity, item.Cost))
            .ToList();

        return new ComposedCartProduct(
            composed,
            complements,
            inputs,
            $"{main.Id}|{string.Join(',', selected.Select(item => item.Id))}");
    }
}

public static class ProductConsultation
{
    /// <summary>
    /// Goods matching a free-text query: a name, barcode, internal code or
    /// any alternative barcode that contains it.
    /// </summary>
    public static IReadOnlyList<Product> Search(IEnumerable<Product> products, string query, int limit)
    {
        // A null query trims to null and, like a blank one or a non-positive limit, yields an
        // empty list.
        var trimmed = query?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || limit <= 0)
            return [];
        // Name and internal code match case-insensitively, EAN and alternative barcodes exactly;
        // Take keeps the source order.
        return products
            .Where(product =>
                product.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ||
                product.Ean.Contains(trimmed, StringComparison.Ordinal) ||
                product.EffectiveFiscal.InternalCode.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ||
                product.AlternativeBarcodes.Any(barcode =>
                    barcode.Code.Contains(trimmed, StringComparison.Ordinal)))
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// The selection moved one row by an arrow key, clamped to the list.
    /// -1 when there is nothing to select.
    /// </summary>
    public static int MoveSelection(int current, int direction, int count) =>
        count <= 0 ? -1 : Math.Clamp(current + Math.Sign(direction), 0, count - 1);
}
