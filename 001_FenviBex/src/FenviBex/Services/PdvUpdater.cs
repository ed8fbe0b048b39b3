/*
 * Checks the back office for a newer published version and installs it over the running program's
 * directory. RunAsync reads the assembly version and fetches update.php relative to the base URI.
 * It then downloads the package under the data folder, checks its SHA-256, extracts it under root,
 * and moves each file into AppContext.BaseDirectory. Progress text goes to the caller. A hash
 * mismatch throws InvalidDataException; network and disk errors are not caught.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using FenviBex.Data;

namespace FenviBex.Services;

public sealed record PdvUpdateResult(bool Applied, string Message);

/// <summary>
/// Atualização automática na abertura: pergunta à retaguarda (update.php) a versão publicada e, se for
/// mais nova que a deste PDV, baixa o pacote, confere o SHA-256 e instala os arquivos.
/// </summary>
public sealed class PdvUpdater(string root, string data, HttpClient http)
{
    public static Uri? ResolveBaseUri(string apiUrl) =>
        Uri.TryCreate(apiUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null;

    public async Task<PdvUpdateResult> RunAsync(Uri? baseUri, IProgress<string> progress, CancellationToken token)
    {
        // A missing assembly version counts as 0.0, so any valid published version is newer.
        var current = typeof(PdvUpdater).Assembly.GetName().Version ?? new Version(0, 0);
        if (baseUri is null) return new(false, "Sem endereço da retaguarda para verificar atualizações.");
        progress.Report("Verificando atualização do sistema…");
        var published = await http.GetFromJsonAsync<PublishedVersion>(new Uri(baseUri, "update.php"), SettingsStore.Json, token);
        // Ok false, an unparsable version, and a version that is not newer all return the same "up
        // to date" result.
        if (published is not { Ok: true } || !Version.TryParse(published.Version, out var latest) || latest <= current)
            return new(false, $"O PDV já está na versão mais recente ({current}).");

        progress.Report($"Atualização encontrada: versão {latest}.");
        var package = Path.Combine(data, "atualizacao", $"FenviBex-{latest}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        progress.Report($"Baixando a versão {latest}…");
        await using (var download = await http.GetStreamAsync(new Uri(baseUri, published.Url), token))
        await using (var file = File.Create(package))
            await download.CopyToAsync(file, token);
        // The hash is read after the download stream is closed and compared as hex, ignoring case.
        await using (var file = File.OpenRead(package))
            if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file, token)), published.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O pacote de atualização baixado não confere com o publicado na retaguarda.");

        progress.Report($"Instalando a versão {latest}…");
        var staging = Path.Combine(root, "atualizacao", latest.ToString());
        // An earlier staging folder for the same version is removed first, because
        // ExtractToDirectory fails on files that already exist.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(package, staging);
        foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(AppContext.BaseDirectory, Path.GetRelativePath(staging, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An existing file is first moved to .old, replacing any earlier .old, and the new
            // file then takes its name.
            if (File.Exists(target)) File.Move(target, target + ".old", true);
            File.Move(file, target, true);
        }
        return new(true, $"Atualização para a versão {latest} instalada.");
    }

    private sealed record PublishedVersion(bool Ok, string Version, string Url, string Sha256);
}
