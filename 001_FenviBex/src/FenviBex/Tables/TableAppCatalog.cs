/*
 * Builds a snapshot of the products that can be sold from the table app, grouped into categories.
 * Build filters products with IsEligible, derives one category per distinct trimmed department
 * name, and maps each product to its category id. It then hashes a fingerprint of both lists into
 * a short Version, so an unchanged catalog yields the same version across builds.
 */
using FenviBex.Data;
using FenviBex.Models;
using System.Security.Cryptography;
using System.Text;

namespace FenviBex.Tables;

public sealed record TableAppCategory(
    string Id,
    string Name,
    bool HasImage,
    string ImageVersion);

public sealed record TableAppProduct(
    int Id,
    string CategoryId,
    string Name,
    string Unit,
    decimal Price,
    bool HasImage,
    string ImageVersion,
    bool Featured);

public sealed record TableAppCatalogSnapshot(
    string Version,
    IReadOnlyList<TableAppCategory> Categories,
    IReadOnlyList<TableAppProduct> Products);

public static class TableAppCatalog
{
    /// <summary>
    /// Rejects products that need extra input or conditional pricing at sale time. A Price2 is
    /// tolerated only when it is zero or equals Price, and complement groups are allowed only if
    /// none has a positive minimum.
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
            // Atacado e faixas promocionais participam de calculo condicional da venda.
            && product.PriceTable.Count == 0
            && !(product.Price2 > 0 && product.Price2 != product.Price)
            && !product.ComplementGroups.Any(group => group.Min > 0)
            && product.Price > 0
            && !string.IsNullOrWhiteSpace(product.Name);

    public static TableAppCatalogSnapshot Build(
        IEnumerable<Product> products,
        IReadOnlyDictionary<string, LocalDepartment> departments)
    {
        // Sorting by name gives a stable product order, which the version hash depends on.
        var eligible = products.Where(IsEligible)
            .OrderBy(product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var categories = new List<TableAppCategory>();
        var categoryIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names differing only in case merge into one category, keeping the casing seen first,
        // e.g. "Bebidas" and "bebidas" become one.
        foreach (var name in eligible
            .Select(product => DepartmentName(product))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
        {
            departments.TryGetValue(name, out var department);
            // A department with a positive Id gives "d" plus that Id; otherwise "n" plus a hash of
            // the name, so the id stays the same for the same name.
            var id = department?.Id > 0 ? $"d{department.Id}" : $"n{ShortHash(name)}";
            categoryIds[name] = id;
            categories.Add(new TableAppCategory(
                id,
                name,
                department is not null && File.Exists(department.ImagePath),
                department?.ImageVersion ?? ""));
        }
        var catalog = eligible
            .Select(product => new TableAppProduct(
                product.Id,
                categoryIds[DepartmentName(product)],
                product.Name.Trim(),
                product.Unit,
                product.Price,
                File.Exists(product.ImagePath),
                product.ImageVersion,
                product.IsFavorite || product.ShowShortcut))
            .ToList();
        // Only the fields appended here affect the version; Unit and whether an image file exists
        // do not.
        var version = new StringBuilder();
        foreach (var category in categories)
            version.Append(category.Id).Append('|').Append(category.Name).Append('|')
                .Append(category.ImageVersion).Append(';');
        foreach (var item in catalog)
            version.Append(item.Id).Append('|').Append(item.CategoryId).Append('|')
                .Append(item.Name).Append('|').Append(item.Price).Append('|')
                .Append(item.ImageVersion).Append('|').Append(item.Featured).Append(';');
        return new TableAppCatalogSnapshot(ShortHash(version.ToString()), categories, catalog);
    }

    private static string DepartmentName(Product product)
        => string.IsNullOrWhiteSpace(product.Department) ? "Outros" : product.Department.Trim();

    /// <summary>
    /// Keeps the first 8 bytes of the SHA-256 digest, giving 16 lowercase hex characters.
    /// </summary>
    private static string ShortHash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))[..8]).ToLowerInvariant();
}
