/*
 * Keeps a local SQLite copy of the product catalog in pdv-local.db3 under LocalPaths.Data.
 * ReplaceProductsAsync wipes the catalogo_produtos table and rewrites it from a given product
 * list, and ReadProductsAsync loads it back sorted by name. Each call opens its own connection
 * from the stored connection string, so calls share no connection state.
 */
using Microsoft.Data.Sqlite;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed class LocalCatalogStore
{
    /// <summary>
    /// Built once in the constructor. Shared cache mode lets connections in this process share one
    /// SQLite cache for the file.
    /// </summary>
    private readonly string _connectionString;

    public LocalCatalogStore()
    {
        var folder = LocalPaths.Data;
        // SQLite can create the database file but not its parent folder. CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, "pdv-local.db3"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
    }

    public async Task ReplaceProductsAsync(IEnumerable<Product> products, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        await using (var pragma = connection.CreateCommand())
        {
            // WAL mode is stored in the database file, so it stays set for later connections too.
            pragma.CommandText = "PRAGMA journal_mode=WAL;";
            await pragma.ExecuteNonQueryAsync(cancellationToken);
        }

        // The create, clear and insert steps share one transaction, so other connections never see
        // a half-filled table. If any step throws before CommitAsync, disposing the transaction
        // rolls it back and the old rows remain.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using (var create = connection.CreateCommand())
        {
            create.Transaction = (SqliteTransaction)transaction;
            create.CommandText =
                "CREATE TABLE IF NOT EXISTS catalogo_produtos (" +
                "id INTEGER PRIMARY KEY, ean TEXT NOT NULL, nome TEXT NOT NULL, departamento TEXT NOT NULL, preco REAL NOT NULL, estoque REAL NOT NULL, imagem_path TEXT NOT NULL DEFAULT '', atualizado_em TEXT NOT NULL);";
            await create.ExecuteNonQueryAsync(cancellationToken);
        }
        // Adds imagem_path to tables created without that column. When the column already exists,
        // SQLite reports a duplicate column with error code 1, and that error is swallowed. Other
        // error codes still propagate.
        try
        {
            await using var alter = connection.CreateCommand();
            alter.Transaction = (SqliteTransaction)transaction;
            alter.CommandText = "ALTER TABLE catalogo_produtos ADD COLUMN imagem_path TEXT NOT NULL DEFAULT '';";
            await alter.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
        {
        }
        await using (var clear = connection.CreateCommand())
        {
            clear.Transaction = (SqliteTransaction)transaction;
            // This is a full replace: products missing from the input disappear, and an empty
            // input leaves an empty table.
            clear.CommandText = "DELETE FROM catalogo_produtos;";
            await clear.ExecuteNonQueryAsync(cancellationToken);
        }

        // Ids are taken from the products as given. Two products with the same Id violate the
        // primary key and abort the whole replace.
        foreach (var product in products)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText =
                "INSERT INTO catalogo_produtos(id, ean, nome, departamento, preco, estoque, imagem_path, atualizado_em) " +
                "VALUES ($id,$ean,$nome,$departamento,$preco,$estoque,$imagem,$now);";
            command.Parameters.AddWithValue("$id", product.Id);
            command.Parameters.AddWithValue("$ean", product.Ean);
            command.Parameters.AddWithValue("$nome", product.Name);
            command.Parameters.AddWithValue("$departamento", product.Department);
            command.Parameters.AddWithValue("$preco", product.Price);
            command.Parameters.AddWithValue("$estoque", product.Stock);
            // A null ImagePath is stored as an empty string to satisfy the NOT NULL column.
            command.Parameters.AddWithValue("$imagem", product.ImagePath ?? "");
            // The timestamp is taken per row in round-trip ISO 8601 UTC, so rows written in one
            // replace can differ slightly.
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<List<Product>> ReadProductsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, ean, nome, departamento, preco, estoque, imagem_path FROM catalogo_produtos ORDER BY nome;";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<Product>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Price and stock are stored as REAL and converted back to decimal, so they pass
            // through binary floating point. Icon is always set to the same fixed value because it
            // is not stored.
            result.Add(new Product
            {
                Id = reader.GetInt32(0),
                Ean = reader.GetString(1),
                Name = reader.GetString(2),
                Department = reader.GetString(3),
                Price = reader.GetDecimal(4),
                Stock = reader.GetDecimal(5),
                ImagePath = reader.GetString(6),
                Icon = "📦"
            });
        }
        return result;
    }
}
