namespace Evvinor.Unidanfe.Utility;

/// <summary>
/// Pasta do console do UniDANFe (Evvinor.Unidanfe.Console.exe) e extração dos arquivos que a biblioteca
/// traz embutidos (.exe/.dll, com o nome do arquivo como nome do recurso) para essa pasta.
/// </summary>
public static class EmbeddedAssembly
{
    private static string currentDirectory;

    public static string CurrentDirectory
    {
        get => string.IsNullOrWhiteSpace(currentDirectory) ? AppContext.BaseDirectory : currentDirectory;
        set => currentDirectory = value;
    }

    /// <summary>Grava em CurrentDirectory os recursos embutidos que ainda não estão lá.</summary>
    public static void Load()
    {
        var assembly = typeof(EmbeddedAssembly).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames()
            .Where(name => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            var fileName = Path.Combine(CurrentDirectory, resource);
            if (File.Exists(fileName)) continue;
            Directory.CreateDirectory(CurrentDirectory);
            using var input = assembly.GetManifestResourceStream(resource)!;
            using var output = File.Create(fileName);
            input.CopyTo(output);
        }
    }
}
