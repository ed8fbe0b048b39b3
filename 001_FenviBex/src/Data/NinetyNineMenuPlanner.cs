using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

/// <summary>Resultado do envio do cardápio ao 99Food: itens enviados, erros locais, itens recusados pela 99,
/// se o processamento terminou e as fotos que não foram.</summary>
public sealed record NinetyNineMenuResult(int Items, List<string> Errors, List<string> Rejected, bool Finished, List<string> ImageErrors);

/// <summary>
/// Monta o menu.json do 99Food com os produtos de delivery do PDV: um menu, as categorias
/// (departamentos) e os itens com o preço da faixa de delivery, em centavos.
/// </summary>
public static class NinetyNineMenuPlanner
{
    public const int MaxNameLength = 100;

    public sealed record MenuPlan(int Items, List<string> Errors, string MenuJson);

    /// <summary>Produtos que vão para o 99Food: de delivery, vendidos sozinhos e não pausados.</summary>
    public static IEnumerable<Product> Eligible(IEnumerable<Product> products, IReadOnlySet<int> blocked)
        => products.Where(p => !p.IsInput && !p.IsComplement && p.DeliveryEnabled && !blocked.Contains(p.Id));

    public static MenuPlan Build(IReadOnlyCollection<Product> products, int priceRangeId, IReadOnlySet<int> blocked,
        Dictionary<int, string>? images)
    {
        var errors = new List<string>();
        var items = new List<(Product Product, decimal Price)>();
        foreach (var p in Eligible(products, blocked))
        {
            var name = p.Name.Trim();
            var price = p.DeliveryPrice(priceRangeId);
            if (name.Length == 0 || name.Length > MaxNameLength) errors.Add($"{p.Id}: nome inválido para o 99Food.");
            else if (price <= 0) errors.Add($"{name}: preço do delivery precisa ser maior que zero.");
            else items.Add((p, price));
        }
        var categories = items.GroupBy(i => IfoodCatalogPlanner.CategoryName(i.Product)).OrderBy(g => g.Key).ToList();
        var menu = new
        {
            menus = new[]
            {
                new { app_menu_id = "pdv", menu_name = "Delivery", app_category_ids = categories.Select((_, i) => (i + 1).ToString()).ToArray() }
            },
            categories = categories.Select((g, i) => new
            {
                app_category_id = (i + 1).ToString(),
                category_name = g.Key,
                app_item_ids = g.Select(x => x.Product.Id.ToString()).ToArray()
            }),
            items = items.Select(x => new
            {
                app_item_id = x.Product.Id.ToString(),
                item_name = x.Product.Name.Trim(),
                price = (long)Math.Round(x.Price * 100),
                status = 1,
                head_img = images?.GetValueOrDefault(x.Product.Id) ?? ""
            })
        };
        return new MenuPlan(items.Count, errors, JsonSerializer.Serialize(menu));
    }
}
