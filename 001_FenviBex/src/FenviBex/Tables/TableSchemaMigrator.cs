/*
 * Brings the MySQL table schema up to LatestVersion by running SQL scripts embedded in the
 * assembly. ApplyAsync takes a named advisory lock derived from the database name and reads the
 * current version. It then runs each missing script in version order on that same connection and
 * releases the lock in finally. The version is the highest row in table_schema_versions, or 0 when
 * that table does not exist.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace FenviBex.Tables;

/// <summary>
/// Tabela de versões, lock curto e scripts incrementais sob prefixo exclusivo.
/// </summary>
public sealed record TableSchemaStatus(int CurrentVersion, int LatestVersion)
{
    /// <summary>
    /// Only equality counts as up to date. A database newer than this code does not count, and
    /// ApplyAsync rejects it.
    /// </summary>
    public bool IsUpToDate => CurrentVersion == LatestVersion;
}

public sealed class TableSchemaMigrator(ITableDatabaseConnectionFactory connectionFactory)
{
    /// <summary>
    /// Must match the highest case in LoadMigration, or ApplyAsync throws for the unknown version.
    /// </summary>
    private const int LatestVersion = 3;
    private readonly ITableDatabaseConnectionFactory connectionFactory =
        connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));

    public async Task<TableSchemaStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        await using MySqlConnection connection = await connectionFactory.OpenAsync(cancellationToken);
        return await GetStatusAsync(connection, cancellationToken);
    }

    public async Task<TableSchemaStatus> ApplyAsync(CancellationToken cancellationToken = default)
    {
        await using MySqlConnection connection = await connectionFactory.OpenAsync(cancellationToken);
        string lockName = MigrationLockName(connection.Database);
        // GET_LOCK waits up to 30 seconds. A result of 0 means another session held the lock for
        // that long, and the call ends in TimeoutException.
        await using var acquire = new MySqlCommand("SELECT GET_LOCK(@name, 30)", connection);
        acquire.Parameters.AddWithValue("@name", lockName);
        if (Convert.ToInt32(await acquire.ExecuteScalarAsync(cancellationToken)) != 1)
        {
            throw new TimeoutException("Não foi possível obter o bloqueio da migração de mesas.");
        }
        try
        {
            TableSchemaStatus status = await GetStatusAsync(connection, cancellationToken);
            if (status.CurrentVersion > LatestVersion)
            {
                throw new InvalidOperationException("O schema de mesas é mais novo que esta versão do PDV.");
            }
            if (status.IsUpToDate)
            {
                return status;
            }
            // Example: at version 1, scripts 2 and 3 run. Nothing here writes
            // table_schema_versions, so the returned status advances only through rows that the
            // scripts insert.
            for (int version = status.CurrentVersion + 1; version <= LatestVersion; version++)
            {
                // Splitting on ';' requires ';' to appear only as a statement terminator. No
                // transaction wraps the statements, so a failing one leaves the earlier ones
                // applied.
                string script = LoadMigration(version);
                // Cada instrução do script é executada individualmente, na ordem das versões.
                foreach (string statement in script.Split(';',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    await using var command = new MySqlCommand(statement, connection);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
            return await GetStatusAsync(connection, cancellationToken);
        }
        finally
        {
            await using var release = new MySqlCommand("SELECT RELEASE_LOCK(@name)", connection);
            release.Parameters.AddWithValue("@name", lockName);
            // CancellationToken.None releases the lock even after the migration was cancelled.
            await release.ExecuteScalarAsync(CancellationToken.None);
        }
    }

    private static async Task<TableSchemaStatus> GetStatusAsync(MySqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var exists = new MySqlCommand(
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @name", connection);
        exists.Parameters.AddWithValue("@name", "table_schema_versions");
        if (Convert.ToInt32(await exists.ExecuteScalarAsync(cancellationToken)) == 0)
        {
            return new TableSchemaStatus(0, LatestVersion);
        }
        await using var version = new MySqlCommand("SELECT COALESCE(MAX(version), 0) FROM table_schema_versions", connection);
        object? result = await version.ExecuteScalarAsync(cancellationToken);
        return new TableSchemaStatus(Convert.ToInt32(result), LatestVersion);
    }

    private static string LoadMigration(int version)
    {
        // Version 2 gives FenviBex.Tables.Migrations.002_table_map_management.sql, and the
        // resource must be embedded under exactly that name.
        string resource = $"FenviBex.Tables.Migrations.{version:000}_" +
            version switch
            {
                1 => "initial_tables",
                2 => "table_map_management",
                3 => "item_composition",
                _ => throw new InvalidOperationException("Versão de migração desconhecida.")
            } + ".sql";
        using Stream stream = typeof(TableSchemaMigrator).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Recurso de migração ausente: " + resource);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>O nome do bloqueio deriva do banco conectado, para que migrações de bancos
    /// diferentes no mesmo servidor não se bloqueiem entre si.</summary>
    private static string MigrationLockName(string database)
    {
        // 16 bytes become 32 hex characters, so the lock name has 43 characters, within MySQL's
        // 64-character limit.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(database));
        return "pdv_tables_" + Convert.ToHexString(digest.AsSpan(0, 16));
    }
}
