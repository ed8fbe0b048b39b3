/*
 * Replaces the department catalogue in the local pdv-local.db3 SQLite file with a cleaned list of
 * names. The constructor only creates the data folder and builds the connection string. Each
 * ReplaceAsync call opens its own connection, creates the table if it is missing, deletes every
 * row and then inserts one row per remaining name.
 */
using Microsoft.Data.Sqlite;

namespace FenviBex.Data;

public sealed class LocalDepartmentStore
{
    private readonly string _connectionString;

    public LocalDepartmentStore()
    {
        var folder = LocalPaths.Data;
        Directory.CreateDirectory(folder);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "pdv-local.db3"), Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
    }

    public async Task ReplaceAsync(IEnumerable<string> names, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS catalogo_departamentos (id INTEGER PRIMARY KEY AUTOINCREMENT, nome TEXT NOT NULL UNIQUE, atualizado_em TEXT NOT NULL); DELETE FROM catalogo_departamentos;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Blank names are dropped and case-insensitive duplicates removed before trimming, so "
        // Bebidas" and "Bebidas" both pass. After trimming they collide on the UNIQUE column, and
        // OR IGNORE keeps only the first.
        foreach (var name in names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT OR IGNORE INTO catalogo_departamentos(nome, atualizado_em) VALUES ($nome, $now);";
            insert.Parameters.AddWithValue("$nome", name.Trim());
            insert.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
