/*
 * Validates, prices and expands combo products into cart lines. Expand turns per-group choices
 * into merged product lines, and AllocateDiscounts splits the gap between their gross total and
 * the combo price across those lines. ExpandMarketplace converts a platform order's flat option
 * list for several combo units into per-group selections, then delegates to Expand. Unavailable
 * and MinimumTotal check the catalog before sale.
 */
using System.Linq;

namespace FenviBex.Models;

/// <summary>
/// A combo slot group: exactly Quantity items must be picked among the product ids in OptionIds.
/// </summary>
public sealed record ProductComboGroup(
    long Id,
    string Name,
    int Quantity,
    int Order,
    List<int> OptionIds);

public static class ComboPricing
{
    public static decimal MinimumTotal(Product combo, IReadOnlyDictionary<int, Product> products)
        => combo.ComboGroups.Sum(group =>
        {
            var minimum = group.OptionIds
                .Where(products.ContainsKey)
                .Select(id => products[id].Price)
                .ToList();
            // Ids missing from the products map are ignored, and a group with none adds zero. For
            // example, options priced 5 and 7 with Quantity 2 add 10.
            return minimum.Count == 0 ? 0m : minimum.Min() * group.Quantity;
        });

    public static string Unavailable(Product combo, IReadOnlyDictionary<int, Product> products)
    {
        if (combo.ComboGroups.Count == 0) return $"O combo {combo.Name} está sem grupos. Sincronize o catálogo.";
        var empty = combo.ComboGroups.FirstOrDefault(group => !group.OptionIds.Any(products.ContainsKey));
        if (empty != null) return $"O grupo {empty.Name} do combo não tem produto disponível.";
        // An empty string means the combo is sellable. A price above the cheapest fill would need
        // a negative discount.
        return combo.Price > MinimumTotal(combo, products)
            ? $"O preço do combo {combo.Name} é maior que a soma dos itens. Revise o cadastro."
            : "";
    }

    public static IReadOnlyList<decimal> AllocateDiscounts(decimal comboPrice, IReadOnlyList<decimal> grossLines)
    {
        var gross = Round(grossLines.Sum());
        var discount = Round(gross - comboPrice);
        if (gross <= 0 || discount < 0)
            throw new InvalidOperationException("O preço do combo é maior que a soma dos itens.");
        // Proportional split: lines of 6 and 4 with a combo price of 7 give a discount of 3, split
        // as 1.80 and 1.20.
        var parts = grossLines.Select(line => Round(discount * line / gross)).ToArray();
        var rest = Round(discount - parts.Sum());
        // The rounding leftover goes to the last line that stays between zero and its gross
        // amount. For example, three lines of 1.00 with a price of 2.00 give 0.33 each, and the
        // last line becomes 0.34.
        for (var index = parts.Length - 1; index >= 0 && rest != 0; index--)
        {
            if (parts[index] + rest < 0 || parts[index] + rest > grossLines[index]) continue;
            parts[index] = Round(parts[index] + rest);
            rest = 0m;
        }
        return parts;
    }

    public static List<CartItem> Expand(
        Product combo, decimal comboPrice,
        IReadOnlyDictionary<long, Dictionary<int, int>> selection,
        IReadOnlyDictionary<int, Product> products, string instanceId)
    {
        var lines = new Dictionary<int, int>();
        foreach (var group in combo.ComboGroups)
        {
            var options = group.OptionIds.Where(products.ContainsKey).ToList();
            // A group with one available option is filled automatically. Otherwise the selection
            // for the group id is used, and a missing one becomes empty and then fails the count
            // check.
            var quantities = options.Count == 1
                ? new Dictionary<int, int> { [options[0]] = group.Quantity }
                : selection.GetValueOrDefault(group.Id) ?? new Dictionary<int, int>();
            if (quantities.Any(pair => pair.Value > 0 && !options.Contains(pair.Key)))
                throw new InvalidOperationException($"Um item de {group.Name} não está mais disponível.");
            // Only positive quantities count, and they must total the group Quantity exactly.
            if (quantities.Values.Where(quantity => quantity > 0).Sum() != group.Quantity)
                throw new InvalidOperationException($"Escolha {group.Quantity} em {group.Name}.");
            foreach (var (id, quantity) in quantities.Where(pair => pair.Value > 0))
                lines[id] = lines.GetValueOrDefault(id) + quantity;
        }
        var productLines = lines.Select(pair => (product: products[pair.Key], quantity: pair.Value)).ToList();
        var discounts = AllocateDiscounts(comboPrice, productLines.Select(line => Round(line.product.Price * line.quantity)).ToList());
        return productLines.Select((line, index) => new CartItem
        {
            Product = line.product,
            Quantity = line.quantity,
            ComboInstanceId = instanceId,
            ComboProductId = combo.Id,
            ComboName = combo.Name,
            ComboDiscount = discounts[index],
        }).ToList();
    }

    public static List<CartItem> ExpandMarketplace(
        Product combo, decimal unitPrice, decimal quantity,
        IReadOnlyList<(int Id, decimal Quantity)> options,
        IReadOnlyDictionary<int, Product> products, string instanceId)
    {
        if (quantity <= 0 || quantity != decimal.Truncate(quantity))
            throw new InvalidOperationException($"O combo {combo.Name} veio com quantidade inválida no pedido.");
        var count = (int)quantity;
        // Only groups with more than one available option need choices. The others are filled by
        // Expand.
        var choice = combo.ComboGroups
            .Where(group => group.OptionIds.Count(products.ContainsKey) > 1)
            .ToList();
        var slots = choice.Sum(group => group.Quantity);
        var choiceIds = choice.SelectMany(group => group.OptionIds).ToHashSet();
        var fixedIds = combo.ComboGroups.Except(choice).SelectMany(group => group.OptionIds).ToHashSet();
        // Escolha que nao pertence ao combo falha aqui: sem grupo de onde sair, o
        // item sumiria do componente em silencio e o caixa receberia um combo incompleto.
        if (options.Any(option => option.Quantity > 0 && !choiceIds.Contains(option.Id) && !fixedIds.Contains(option.Id)))
            throw new InvalidOperationException($"O pedido trouxe uma escolha que não pertence ao combo {combo.Name}.");
        var chosen = options
            .Where(option => option.Quantity > 0 && choiceIds.Contains(option.Id))
            .GroupBy(option => option.Id)
            .ToDictionary(group => group.Key, group => group.Sum(option => option.Quantity));
        var total = chosen.Values.Sum();
        // Option quantities may cover all units or just one. With 2 slots and a count of 3, a
        // total of 6 keeps factor 1, a total of 2 is multiplied by 3, and any other total is
        // rejected.
        var factor = total == slots * count ? 1 : total == slots ? count : 0;
        if (factor == 0 || chosen.Values.Any(value => value * factor != decimal.Truncate(value * factor)))
            throw new InvalidOperationException($"As escolhas do combo {combo.Name} não fecham com o cadastro. Confira o cardápio enviado à plataforma.");
        var bag = chosen.ToDictionary(pair => pair.Key, pair => (int)(pair.Value * factor));
        var selection = new Dictionary<long, Dictionary<int, int>>();
        // Items are handed out greedily in group order, so an id shared by several groups fills
        // earlier groups first. Any items left in bag are rejected afterwards.
        foreach (var group in choice)
        {
            var need = group.Quantity * count;
            var own = new Dictionary<int, int>();
            foreach (var id in group.OptionIds.Where(products.ContainsKey))
            {
                var take = Math.Min(need, bag.GetValueOrDefault(id));
                if (take <= 0) continue;
                own[id] = take;
                bag[id] -= take;
                need -= take;
            }
            selection[group.Id] = own;
        }
        if (bag.Any(pair => pair.Value > 0))
            throw new InvalidOperationException($"As escolhas do combo {combo.Name} não fecham com o cadastro. Confira o cardápio enviado à plataforma.");
        // Group quantities are scaled by count, so Expand checks every unit at once and prices
        // them at unitPrice times count.
        var expanded = new Product
        {
            Id = combo.Id,
            Name = combo.Name,
            IsCombo = true,
            ComboGroups = combo.ComboGroups.Select(group => group with { Quantity = group.Quantity * count }).ToList(),
        };
        return Expand(expanded, Round(unitPrice * count), selection, products, instanceId);
    }

    /// <summary>
    /// Rounds to two decimals, with the midpoint away from zero, so 0.125 becomes 0.13.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
