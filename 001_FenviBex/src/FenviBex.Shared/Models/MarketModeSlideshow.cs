/*
 * Lists slideshow images in a folder and turns one into an inline data URL.
 */
using System.Text; namespace FenviBex.Models;
public static class MarketModeSlideshow{
 private static readonly HashSet<string> SupportedExtensions=new(StringComparer.OrdinalIgnoreCase){".png",".jpg",".jpeg",".webp"};
 /// <summary>
 /// Returns an empty list if the folder is missing; extensions match ignoring case, and files sort
 /// by name ignoring case.
 /// </summary>
 public static IReadOnlyList<string> ReadImageFiles(string directory)=>Directory.Exists(directory)?Directory.EnumerateFiles(directory).Where(path=>SupportedExtensions.Contains(Path.GetExtension(path))).OrderBy(path=>Path.GetFileName(path),StringComparer.OrdinalIgnoreCase).ToList():[];
 /// <summary>
 /// Any other extension is labeled image/png.
 /// </summary>
 public static string CreateDataUrl(string file){var mime=Path.GetExtension(file).ToLowerInvariant() switch{".jpg" or ".jpeg"=>"image/jpeg",".webp"=>"image/webp",_=>"image/png"};return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(file))}";}
}
