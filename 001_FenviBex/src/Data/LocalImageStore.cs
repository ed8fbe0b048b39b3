/*
 * Copies a product image from a legacy folder tree into the local images folder, naming the copy
 * after the product id.
 */
namespace FenviBex.Data;

public sealed class LocalImageStore
{
    private readonly string _folder;

    public LocalImageStore()
    {
        _folder = LocalPaths.Images;
        Directory.CreateDirectory(_folder);
    }

    public string CopyFromLegacy(string legacyRoot, string relativePath, long productId)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return "";
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var source = Path.GetFullPath(Path.Combine(legacyRoot, normalized));
        // The trailing separator stops a sibling such as "fotos2" from matching the root "fotos".
        // A source that resolves outside the root (for example through "..") or does not exist
        // yields an empty string.
        var legacyFull = Path.GetFullPath(legacyRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!source.StartsWith(legacyFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) return "";
        var extension = Path.GetExtension(source).ToLowerInvariant();
        // For example, "img/A.PNG" for product 7 becomes produto-7.png, replacing any earlier
        // copy.
        var destination = Path.Combine(_folder, $"produto-{productId}{extension}");
        File.Copy(source, destination, true);
        return destination;
    }
}
