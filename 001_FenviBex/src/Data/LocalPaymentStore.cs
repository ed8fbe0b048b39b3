/*
 * Stores payment methods in the same pdv-local.db3 SQLite file that the department store uses, and
 * reads them back sorted by name. ReplaceAsync wipes and refills the forma_pagamento table inside
 * one transaction, after making sure the table and its codigo_fiscal column exist. ReadAsync
 * expects that table to exist, so on a fresh database ReplaceAsync must run first.
 */
using Microsoft.Data.Sqlite;

namespace FenviBex.Data;

public sealed record LocalPaymentMethod(long Id, string Name, string FiscalCode, string Type);

public sealed class LocalPaymentStore
{
    private readonly string _connectionString;

    public LocalPaymentStore()
    {
        var folder = LocalPaths.Data;
        Directory.CreateDirectory(folder);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "pdv-local.db3"), Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString();
    }

    public async Task ReplaceAsync(IEnumerable<LocalPaymentMethod> methods, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // The delete and the inserts share this transaction. If anything throws before the commit,
        // such as a repeated Id, the transaction is disposed uncommitted and the previous rows
        // remain.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "CREATE TABLE IF NOT EXISTS forma_pagamento (id INTEGER PRIMARY KEY, nome TEXT NOT NULL, tipo TEXT NOT NULL, codigo_fiscal TEXT NOT NULL DEFAULT '', atualizado_em TEXT NOT NULL); DELETE FROM forma_pagamento;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        try
        {
            await using var migrate = connection.CreateCommand();
            migrate.Transaction = transaction;
            // A table that exists without codigo_fiscal gets the column here. In every other case,
            // including a table just created above, this statement fails with SQLite's generic
            // error code 1.
            migrate.CommandText = "ALTER TABLE forma_pagamento ADD COLUMN codigo_fiscal TEXT NOT NULL DEFAULT '';";
            await migrate.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 1)
        {
            // A instalação atual já possui a coluna; qualquer outro erro deve ser reportado.
        }
        foreach (var method in methods)
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO forma_pagamento(id,nome,tipo,codigo_fiscal,atualizado_em) VALUES($id,$nome,$tipo,$codigo,$now);";
            // Ids are stored as given rather than generated, so they must be unique within
            // methods.
            insert.Parameters.AddWithValue("$id", method.Id);
            insert.Parameters.AddWithValue("$nome", method.Name);
            insert.Parameters.AddWithValue("$tipo", method.Type);
            insert.Parameters.AddWithValue("$codigo", method.FiscalCode);
            insert.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<List<LocalPaymentMethod>> ReadAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,nome,tipo,codigo_fiscal FROM forma_pagamento ORDER BY nome";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // The columns are selected as id, nome, tipo, codigo_fiscal, but the record takes Id,
        // Name, FiscalCode, Type, hence the read order 0, 1, 3, 2.
        var result = new List<LocalPaymentMethod>();
        while (await reader.ReadAsync(cancellationToken)) result.Add(new(reader.GetInt64(0), reader.GetString(1), reader.GetString(3), reader.GetString(2)));
        return result;
    }
}
