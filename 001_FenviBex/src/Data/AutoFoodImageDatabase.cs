/*
 * Looks up the photo stored for a ticket code in one or more MySQL image databases and returns it
 * as a data URL. FindAsync normalises the code and runs Find on a worker thread. Find builds two
 * code variants with CodeVariants, tries each configured database in order, and returns the first
 * row whose self column converts through ToDataUrl. Errors are logged per database and raised only
 * when no database could be connected; otherwise a missing photo yields null.
 */
using MySqlConnector;
using FenviBex.Models;

namespace FenviBex.Data;

public static class AutoFoodImageDatabase
{
    /// <summary>
    /// Code holds the stored comanda value that matched, which may be the alternate variant rather
    /// than the requested code.
    /// </summary>
    public sealed record AutoFoodImage(string Code, string DataUrl);

    public static Task<AutoFoodImage?> FindAsync(
        AutoFoodSettings settings, string code, CancellationToken cancellationToken = default) =>
        Task.Run(() => Find(settings, AutoFoodTicketRules.NormalizeCode(code), cancellationToken), cancellationToken);

    /// <summary>
    /// Returns the code unchanged plus its counterpart with one leading K fewer or more: KK12 gives
    /// (KK12, K12), and K12 gives (K12, KK12).
    /// </summary>
    public static (string Exact, string ShortCompatible) CodeVariants(string code)
    {
        code = AutoFoodTicketRules.NormalizeCode(code);
        return code.StartsWith("KK", StringComparison.Ordinal)
            ? (code, code[1..])
            : (code, "K" + code);
    }

    public static string? ToDataUrl(string? base64)
    {
        var value = (base64 ?? "").Trim();
        if (value.Length == 0) return null;
        // Values already in data URL form pass through untouched.
        if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return value;

        // Whitespace such as line breaks is removed before decoding, and this cleaned text is what
        // goes into the URL.
        value = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        byte[] data;
        // Text that is not valid Base64 gives null instead of an exception.
        try { data = Convert.FromBase64String(value); }
        catch (FormatException) { return null; }
        if (data.Length == 0) return null;

        // The MIME type comes from the first bytes of the decoded data, checked against the PNG,
        // BMP and GIF signatures; anything else, including data too short to check, is labelled
        // JPEG.
        var mime = data.Length switch
        {
            >= 4 when data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 => "image/png",
            >= 2 when data[0] == 0x42 && data[1] == 0x4D => "image/bmp",
            >= 3 when data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 => "image/gif",
            _ => "image/jpeg"
        };
        return $"data:{mime};base64,{value}";
    }

    private static AutoFoodImage? Find(
        AutoFoodSettings settings, string code, CancellationToken cancellationToken)
    {
        // Databases not marked IsConfigured are skipped, and with none left the call fails with a
        // configuration message.
        var databases = settings.ImageDatabases.Where(database => database.IsConfigured).ToList();
        if (databases.Count == 0)
            throw new InvalidOperationException(
                "Banco de imagens do AutoFood não configurado (autoFood.imageDatabases no terminal-settings.json).");

        var (exact, shortCode) = CodeVariants(code);

        var failures = new List<string>();
        int connected = 0;
        foreach (var database in databases)
        {
            // Cancellation is observed only between databases, not during a connection or query.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A zero or negative port falls back to 3306, and the 3-second connect timeout
                // keeps an unreachable host from holding up the loop for long.
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = database.Host.Trim(),
                    Port = (uint)(database.Port > 0 ? database.Port : 3306),
                    Database = database.Database.Trim(),
                    UserID = database.User.Trim(),
                    Password = database.Password,
                    SslMode = MySqlSslMode.None,
                    ConnectionTimeout = 3,
                    DefaultCommandTimeout = 15
                };

                using var connection = new MySqlConnection(builder.ConnectionString);
                connection.Open();
                // Counted right after Open, so a database that connects but then fails the query
                // still counts as reached.
                connected++;
                using var command = connection.CreateCommand();
                // Sorting on the equality test puts an exact match ahead of the alternate variant,
                // and LIMIT 1 keeps only that row.
                command.CommandText = "SELECT comanda, self FROM comandas WHERE comanda = @comanda1 OR comanda = @comanda2 " +
                                      "ORDER BY (comanda = @comanda1) DESC LIMIT 1";
                command.Parameters.AddWithValue("@comanda1", exact);
                command.Parameters.AddWithValue("@comanda2", shortCode);

                using var reader = command.ExecuteReader();
                // No row, or a photo that does not convert, moves on to the next database.
                if (!reader.Read()) continue;
                var dataUrl = ToDataUrl(reader["self"] is DBNull ? null : Convert.ToString(reader["self"]));
                if (dataUrl is null) continue;

                return new AutoFoodImage(Convert.ToString(reader["comanda"]) ?? code, dataUrl);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppErrorLog.Write(ex, $"AutoFood: foto da comanda {code} em {database.Host}:{database.Port}/{database.Database}");
                failures.Add($"{database.Host}: {ex.Message}");
            }
        }

        // Throws only when no database could be opened; if at least one connected, query failures
        // and missing photos end in null.
        if (connected == 0)
            throw new InvalidOperationException("Não foi possível conectar ao banco de imagens do AutoFood. " +
                                                string.Join(" | ", failures));

        return null;
    }
}
