/*
 * Applies the embedded quotation schema script to the connected database while holding a named
 * MySQL/MariaDB lock, so callers on the same database run it one at a time. The script is read
 * whole, split on semicolons, and each statement runs in order on the connection that holds the
 * lock.
 */
using MySqlConnector;
using System.Security.Cryptography;
using FenviBex.Tables;
namespace FenviBex.Quotations;

public sealed class QuotationSchemaMigrator(ITableDatabaseConnectionFactory connectionFactory)
{
    private const string Manifest = "FenviBex.Quotations.Migrations.001_initial_quotations.sql";
    public async Task ApplyAsync(CancellationToken token = default)
    {
        await using MySqlConnection connection = await connectionFactory.OpenAsync(token);
        // The first 12 bytes of the SHA-256 of the database name become 24 hex characters, giving
        // a short lock name that differs per database.
        string lockName = "pdv_quotes_" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(connection.Database))[..12]);
        await using MySqlCommand acquire = new("SELECT GET_LOCK(@name,30)", connection);
        acquire.Parameters.AddWithValue("@name", lockName);
        // GET_LOCK waits up to 30 seconds; a timeout or null result is not 1, so it aborts before
        // any statement runs.
        if (Convert.ToInt32(await acquire.ExecuteScalarAsync(token)) != 1) throw new TimeoutException("Não foi possível obter o bloqueio da migração de orçamentos.");
        try
        {
            await using Stream stream = typeof(QuotationSchemaMigrator).Assembly.GetManifestResourceStream(Manifest) ?? throw new InvalidOperationException("Migration de orçamentos ausente.");
            using StreamReader reader = new(stream, System.Text.Encoding.UTF8);
            // Splitting on every ';' requires that the script use semicolons only as statement
            // terminators.
            foreach (var sql in (await reader.ReadToEndAsync(token)).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) { await using MySqlCommand command = new(sql, connection); await command.ExecuteNonQueryAsync(token); }
        }
        finally { await using MySqlCommand release = new("SELECT RELEASE_LOCK(@name)", connection); release.Parameters.AddWithValue("@name", lockName); await release.ExecuteScalarAsync(CancellationToken.None); }
    }
}
