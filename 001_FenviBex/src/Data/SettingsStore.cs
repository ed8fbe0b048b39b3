/*
 * Persists terminal settings as JSON while keeping their secret fields in a vault, as one JSON
 * string array under a key built from the terminal id and the hashed scope. SaveAsync validates,
 * writes the vault and then the file. LoadAsync reads the file and copies the array back into the
 * fields by position.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed class SettingsStore(string root, ISecretVault vault)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string PathName => Path.Combine(root, "terminal-settings.json");

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 scope, always 64 characters, so any scope text can serve
    /// as a folder name.
    /// </summary>
    public static string ScopeKey(string scope) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))).ToLowerInvariant();

    public string ProfilePath(TerminalSettings settings) =>
        Path.Combine(root, "filiais", ScopeKey(settings.Scope));

    /// <summary>
    /// Changing TerminalId or Scope changes this key, and secrets saved under the old key are no
    /// longer found.
    /// </summary>
    private static string SecretKey(TerminalSettings s) => $"pdvnovo-{s.TerminalId}-{ScopeKey(s.Scope)}";

    public async Task<TerminalSettings> LoadAsync()
    {
        if (!File.Exists(PathName)) return new TerminalSettings();
        var settings = JsonSerializer.Deserialize<TerminalSettings>(await File.ReadAllTextAsync(PathName), Json)
            ?? throw new InvalidDataException("Configuração local inválida.");
        // This must run before the secrets are applied, because index 4 writes into Tables.
        settings.Tables ??= new TableControlSettings();
        var secret = await vault.GetAsync(SecretKey(settings));
        if (secret is not null)
        {
            // A missing entry or a null array yields empty strings. When there is no vault entry
            // at all, the fields keep what the file held.
            var values = JsonSerializer.Deserialize<string[]>(secret);
            settings.Token = values?.ElementAtOrDefault(0) ?? "";
            settings.CertificatePassword = values?.ElementAtOrDefault(1) ?? "";
            settings.Csc = values?.ElementAtOrDefault(2) ?? "";
            settings.Email.Password = values?.ElementAtOrDefault(3) ?? "";
            settings.Tables.Password = values?.ElementAtOrDefault(4) ?? "";
            settings.IfoodClientSecret = values?.ElementAtOrDefault(5) ?? "";
            settings.NinetyNineSecret = values?.ElementAtOrDefault(6) ?? "";
            // Senhas dos bancos de imagens do AutoFood, na ordem dos bancos, depois das demais.
            for (var i = 0; i < settings.AutoFood.ImageDatabases.Count; i++)
                settings.AutoFood.ImageDatabases[i].Password = values?.ElementAtOrDefault(7 + i) ?? "";
        }
        settings.Fiscal.EnsureDocumentSequences();
        return settings;
    }

    public async Task SaveAsync(TerminalSettings settings)
    {
        settings.Validate();
        Directory.CreateDirectory(root);
        // This order fixes the indexes LoadAsync reads: seven fixed secrets at 0–6, then one
        // password per image database from 7 on. Inserting a new fixed secret would shift those.
        await vault.SetAsync(SecretKey(settings), JsonSerializer.Serialize(new[] {
            settings.Token, settings.CertificatePassword, settings.Csc, settings.Email.Password, settings.Tables.Password,
            settings.IfoodClientSecret, settings.NinetyNineSecret
        }.Concat(settings.AutoFood.ImageDatabases.Select(database => database.Password))));
        var temporary = PathName + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(settings, Json));
        File.Move(temporary, PathName, overwrite: true);
    }

    public static TerminalSettings Clone(TerminalSettings settings)
    {
        // The secret fields are reassigned after the round trip, so they carry over whether or not
        // serialization includes them.
        var copy = JsonSerializer.Deserialize<TerminalSettings>(JsonSerializer.Serialize(settings, Json), Json)!;
        copy.Token = settings.Token;
        copy.CertificatePassword = settings.CertificatePassword;
        copy.Csc = settings.Csc;
        copy.Email.Password = settings.Email.Password;
        copy.Tables.Password = settings.Tables.Password;
        copy.IfoodClientSecret = settings.IfoodClientSecret;
        copy.NinetyNineSecret = settings.NinetyNineSecret;
        for (var i = 0; i < copy.AutoFood.ImageDatabases.Count; i++)
            copy.AutoFood.ImageDatabases[i].Password = settings.AutoFood.ImageDatabases[i].Password;
        return copy;
    }
}
