/*
 * Decides which delivery products need a catalog update and builds the JSON payload for each one.
 * Plan walks the sellable products and compares each product's current price, availability and
 * content hash with its stored state. It emits a change only when something differs, using Groups
 * to build the option groups from either combo groups or the complement policy. Validate checks a
 * change before it is sent, and BuildItemPayload serializes it. Every id in the payload comes from
 * Uuid, so the same seed yields the same id on every run.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

public static class IfoodCatalogPlanner
{
    public const int MaxNameLength = 100;

    public const string DefaultCategory = "Outros";

    public const string ComplementsKey = "complements";

    public static List<IfoodCatalogChange> Plan(
        IEnumerable<Product> products,
        int priceRangeId,
        IReadOnlySet<int> blocked,
        IReadOnlyDictionary<int, IfoodCatalogState> state)
    {
        var all = products.ToList();
        // Products that share an Id collapse to the first one, so ToDictionary cannot throw on
        // duplicate keys.
        var byId = all.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var changes = new List<IfoodCatalogChange>();
        foreach (var p in all.Where(p => !p.IsInput && !p.IsComplement))
        {
            state.TryGetValue(p.Id, out var st);
            // A product with delivery off and no stored state was never published, so there is
            // nothing to withdraw. With state present it continues, so its availability can flip
            // to false.
            if (!p.DeliveryEnabled && st is null) continue;
            var available = p.DeliveryEnabled && !blocked.Contains(p.Id);
            var price = p.DeliveryPrice(priceRangeId);
            var groups = Groups(p, byId, priceRangeId, blocked);
            var hash = ContentHash(p, groups);
            // A product with no stored state is only sent while available, marked as changed in
            // content, price and availability, with no previous state.
            if (st is null)
            {
                if (available)
                    changes.Add(new IfoodCatalogChange(p, price, available, groups, hash, true, true, true, null));
                continue;
            }
            // Content differences count only when the stored state is Owned. For an unowned item
            // whose price and availability match, a different hash yields no change.
            var contentChanged = st.Owned && st.ContentHash != hash;
            var priceChanged = st.Price != price;
            var availabilityChanged = st.Available != available;
            if (contentChanged || priceChanged || availabilityChanged)
                changes.Add(new IfoodCatalogChange(p, price, available, groups, hash, contentChanged, priceChanged, availabilityChanged, st));
        }
        return changes;
    }

    public static List<IfoodCatalogGroup> Groups(
        Product p,
        IReadOnlyDictionary<int, Product> byId,
        int priceRangeId,
        IReadOnlySet<int> blocked)
    {
        if (p.IsCombo)
        {
            // Groups are sorted by Order, option ids missing from byId are dropped, and only
            // groups with at least two resolvable options survive. Combo options carry price 0.
            return p.ComboGroups.OrderBy(g => g.Order)
                .Select(g => (g, (List<Product>)[..g.OptionIds.Select(id => byId.GetValueOrDefault(id)).OfType<Product>()]))
                .Where(x => x.Item2.Count > 1)
                .Select(x => new IfoodCatalogGroup(
                    "combo:" + x.g.Id,
                    x.g.Name.Trim(),
                    x.g.Quantity,
                    x.g.Quantity,
                    x.Item2.Select(o => new IfoodCatalogOption(o, 0m, !blocked.Contains(o.Id))).ToList()))
                .ToList();
        }
        // Non-combo products take their groups from the complement policy; its default group is
        // keyed ComplementsKey so later steps can treat it specially.
        var policy = ComplementGroupPolicy.Resolve(p, byId);
        return policy.Select(g => new IfoodCatalogGroup(
            g.IsDefault ? ComplementsKey : g.Key,
            g.Name,
            g.Min,
            g.Max,
            g.Options.Select(c => new IfoodCatalogOption(c, c.DeliveryPrice(priceRangeId), !blocked.Contains(c.Id))).ToList()))
            .ToList();
    }

    /// <summary>
    /// Relies on the "combo:" prefix that Groups puts on combo group keys.
    /// </summary>
    public static bool IsComboGroup(IfoodCatalogGroup g) => g.Key.StartsWith("combo:", StringComparison.Ordinal);

    /// <summary>
    /// Returns an empty string when valid, otherwise the first failing message. Name, price and
    /// combo structure are checked first, then groups, then options.
    /// </summary>
    public static string Validate(IfoodCatalogChange change)
    {
        var name = change.Product.Name.Trim();
        if (name.Length == 0) return "Produto sem nome.";
        if (name.Length > MaxNameLength) return $"Nome com mais de {MaxNameLength} caracteres.";
        if (change.Price <= 0m) return "Preço do delivery precisa ser maior que zero.";
        if (change.Product.IsCombo && change.Product.ComboGroups.Count == 0)
            return "Combo sem grupos. Sincronize o catálogo do PDV.";
        // The default complements group is exempt from group checks. A combo group needs one
        // available option; another group needs at least Min available, so Min 2 with one
        // available option fails.
        foreach (var g in change.Groups.Where(g => g.Key != ComplementsKey))
        {
            var isCombo = IsComboGroup(g);
            if (g.Name.Length > MaxNameLength || g.Name.Length == 0)
                return $"Grupo \"{g.Name}\"{(isCombo ? " do combo" : "")} com nome inválido.";
            if (isCombo)
            {
                if (!g.Options.Any(o => o.Available)) return $"O grupo \"{g.Name}\" do combo está sem produto disponível.";
            }
            else if (g.Options.Count(o => o.Available) < g.Min)
                return $"O grupo \"{g.Name}\" pede {g.Min} escolha(s) e não tem complementos disponíveis suficientes.";
        }
        // Each option name, once trimmed, must be 1 to MaxNameLength characters, and its price
        // must not be negative.
        foreach (var o in change.Options)
        {
            if (o.Product.Name.Trim().Length > MaxNameLength || o.Product.Name.Trim().Length == 0)
                return $"Complemento \"{o.Product.Name}\" com nome inválido.";
            if (o.Price < 0m) return $"Complemento \"{o.Product.Name}\" com preço negativo.";
        }
        return "";
    }

    public static string CategoryName(Product p)
        => string.IsNullOrWhiteSpace(p.Department) ? DefaultCategory : p.Department.Trim();

    public static string ItemId(int productId) => Uuid("item:" + productId);

    public static string BuildItemPayload(IfoodCatalogChange change, string itemId, string categoryId, string imagePath)
    {
        var p = change.Product;
        var productUuid = Uuid("product:" + p.Id);
        var catalogExternal = new Dictionary<string, object?>
        {
            ["id"] = productUuid,
            ["name"] = p.Name.Trim(),
            ["externalCode"] = p.Id.ToString(),
        };
        // imagePath is included only when non-empty.
        if (imagePath.Length > 0) catalogExternal["imagePath"] = imagePath;
        var products = new List<object?> { catalogExternal };
        var prices = new List<object?>();
        var groups = new List<object?>();
        var ranges = new List<object?>();
        // Tracks catalog ids already added to products, so a product used in several groups is
        // listed once.
        var declaredCatalog = new HashSet<string>();
        foreach (var g in change.Groups)
        {
            var isComplements = g.Key == ComplementsKey;
            var isCombo = IsComboGroup(g);
            // The default group's id depends only on the product; other groups also use their key,
            // so ids stay stable between runs.
            var groupId = isComplements ? Uuid("group:" + p.Id) : Uuid("group:" + p.Id + ":" + g.Key);
            var optionIds = new List<string>();
            foreach (var o in g.Options)
            {
                // Combo options get a separate "combo-product:" seed, so their catalog entry
                // differs from the same product used as a complement.
                var catalogId = isCombo ? Uuid("combo-product:" + o.Product.Id) : Uuid("product:" + o.Product.Id);
                if (declaredCatalog.Add(catalogId))
                    products.Add(new { id = catalogId, name = o.Product.Name.Trim(), externalCode = o.Product.Id.ToString() });
                // The option id combines the parent product, the group (except for the default
                // group) and the option product, so one complement under two products gives two
                // distinct options.
                var optionId = isComplements ? Uuid("option:" + p.Id + ":" + o.Product.Id) : Uuid("option:" + p.Id + ":" + g.Key + ":" + o.Product.Id);
                optionIds.Add(optionId);
                prices.Add(new
                {
                    id = optionId,
                    resourceId = catalogId,
                    status = o.Available ? "AVAILABLE" : "UNAVAILABLE",
                    value = new { originalValue = o.Price },
                    externalCode = o.Product.Id.ToString(),
                });
            }
            groups.Add(new
            {
                id = groupId,
                name = g.Name,
                status = "AVAILABLE",
                type = isComplements ? "INGREDIENTS" : "DEFAULT",
                optionIds = optionIds.ToArray(),
            });
            ranges.Add(new { optionGroupId = groupId, min = g.Min, max = g.Max });
        }
        // optionGroups is attached to the main product only when at least one group exists.
        if (ranges.Count > 0) catalogExternal["optionGroups"] = ranges;
        return JsonSerializer.Serialize(new
        {
            item = new
            {
                id = itemId,
                availability = "DEFAULT",
                categoryId = categoryId,
                externalCode = productUuid,
                status = change.Available ? "AVAILABLE" : "UNAVAILABLE",
                value = new { originalValue = change.Price },
                itemIdExternal = p.Id.ToString(),
            },
            products,
            optionGroups = groups,
            options = prices,
        });
    }

    /// <summary>
    /// Hashes name, category, image version, every group's key, name, min and max (skipping the
    /// default group's header), and every option's id, name, price and availability. The main price
    /// and availability are compared separately in Plan. Prices use the invariant culture so the
    /// decimal separator cannot change the hash. The result is the first 32 hex characters.
    /// </summary>
    private static string ContentHash(Product p, IReadOnlyList<IfoodCatalogGroup> groups)
    {
        var sb = new StringBuilder();
        sb.Append(p.Name.Trim()).Append('|').Append(CategoryName(p)).Append('|').Append(p.ImageVersion);
        foreach (var g in groups)
        {
            if (g.Key != ComplementsKey)
                sb.Append("|G:").Append(g.Key).Append(':').Append(g.Name).Append(':').Append(g.Min).Append(':').Append(g.Max);
            foreach (var o in g.Options)
                sb.Append('|').Append(o.Product.Id).Append(':').Append(o.Product.Name.Trim()).Append(':')
                    .Append(o.Price.ToString(CultureInfo.InvariantCulture)).Append(':').Append(o.Available ? 1 : 0);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 32);
    }

    /// <summary>
    /// Deterministic UUID: the SHA-256 of a fixed prefix plus seed is cut to 16 bytes. The version
    /// nibble is set to 4 and the variant bits to 10, and the result is formatted as 8-4-4-4-12
    /// lowercase hex.
    /// </summary>
    public static string Uuid(string seed)
    {
        var b = SHA256.HashData(Encoding.UTF8.GetBytes("pdvcontrol-ifood:" + seed))[..16];
        b[6] = (byte)((b[6] & 0x0F) | 0x40);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        var h = Convert.ToHexString(b).ToLowerInvariant();
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }
}
