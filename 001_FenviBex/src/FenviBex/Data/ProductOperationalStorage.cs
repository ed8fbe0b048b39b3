/*
 * Keeps the operational product settings in catalogo_produtos in step with Product objects.
 * EnsureSchemaAsync adds any listed column the table lacks, and must run before the other methods
 * touch an older database. AddParameters flattens a product into named parameters, with flags as
 * 0/1 and lists as JSON. Read rebuilds ProductOperationalValues from a row, and its JSON readers
 * fall back to empty lists when the stored text is invalid.
 */
using Microsoft.Data.Sqlite;
using FenviBex.Models;
using System.Text.Json;

namespace FenviBex.Data;

public static class ProductOperationalStorage
{
    /// <summary>
    /// Column names and SQL definitions added on upgrade. Each carries a NOT NULL default so SQLite
    /// can add it to a table that already has rows, and those rows receive that default.
    /// </summary>
    private static readonly (string Name, string Definition)[] Columns =
    [
        ("pesagem_checkout", "INTEGER NOT NULL DEFAULT 0"),
        ("pede_valor_venda", "INTEGER NOT NULL DEFAULT 0"),
        ("confere_peso_checkout", "INTEGER NOT NULL DEFAULT 0"),
        ("balanca_etiqueta", "INTEGER NOT NULL DEFAULT 0"),
        ("senha_qtd", "INTEGER NOT NULL DEFAULT 0"),
        ("tem_complemento", "INTEGER NOT NULL DEFAULT 0"),
        ("impressora_producao_1", "TEXT NOT NULL DEFAULT ''"),
        ("impressora_producao_2", "TEXT NOT NULL DEFAULT ''"),
        ("impressora_producao_3", "TEXT NOT NULL DEFAULT ''"),
        ("impressora_producao_4", "TEXT NOT NULL DEFAULT ''"),
        ("preco_2", "NUMERIC NOT NULL DEFAULT 0"),
        ("enviar_delivery", "INTEGER NOT NULL DEFAULT 0"),
        ("precos_delivery", "TEXT NOT NULL DEFAULT '[]'"),
        ("combo_json", "TEXT NOT NULL DEFAULT ''"),
        ("complemento_grupos_json", "TEXT NOT NULL DEFAULT '[]'"),
        ("tabela_precos_json", "TEXT NOT NULL DEFAULT '[]'")
    ];

    public static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        // Case-insensitive because SQLite column names are, so a column stored as PESAGEM_CHECKOUT
        // still counts as present.
        HashSet<string> existing = new(StringComparer.OrdinalIgnoreCase);
        await using (SqliteCommand command = connection.CreateCommand())
        {
            // Field 1 of each table_info row is the column name. The reader is closed before any
            // ALTER TABLE runs.
            command.CommandText = "PRAGMA table_info(catalogo_produtos)";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) existing.Add(reader.GetString(1));
        }

        // Only missing columns are added, so running this again changes nothing. Names and
        // definitions are spliced into the SQL because DDL takes no parameters.
        foreach ((string name, string definition) in Columns)
            if (!existing.Contains(name))
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText = $"ALTER TABLE catalogo_produtos ADD COLUMN {name} {definition}";
                await command.ExecuteNonQueryAsync();
            }
    }

    /// <summary>
    /// The caller's INSERT or UPDATE text must use these parameter names. Booleans become 1 or 0
    /// and null printer names become empty strings, matching the NOT NULL columns.
    /// </summary>
    public static void AddParameters(SqliteCommand command, Product product)
    {
        command.Parameters.AddWithValue("$checkout", product.RequiresCheckoutWeight ? 1 : 0);
        command.Parameters.AddWithValue("$value", product.RequestsSaleValue ? 1 : 0);
        command.Parameters.AddWithValue("$check", product.ChecksCheckoutWeight ? 1 : 0);
        command.Parameters.AddWithValue("$label", product.UsesScaleLabel ? 1 : 0);
        command.Parameters.AddWithValue("$password", product.RequiresQuantityPassword ? 1 : 0);
        command.Parameters.AddWithValue("$complement", product.HasComplement ? 1 : 0);
        command.Parameters.AddWithValue("$printer1", product.ProductionPrinter1 ?? "");
        command.Parameters.AddWithValue("$printer2", product.ProductionPrinter2 ?? "");
        command.Parameters.AddWithValue("$printer3", product.ProductionPrinter3 ?? "");
        command.Parameters.AddWithValue("$printer4", product.ProductionPrinter4 ?? "");
        command.Parameters.AddWithValue("$price2", product.Price2);
        command.Parameters.AddWithValue("$delivery", product.DeliveryEnabled ? 1 : 0);
        // Null lists are written as [] so the JSON columns always hold a parseable array.
        command.Parameters.AddWithValue("$deliveryPrices", JsonSerializer.Serialize(product.DeliveryPrices ?? [], SettingsStore.Json));
        // A non-combo product stores an empty string, which ReadComboGroups reads back as null
        // rather than as an empty list.
        command.Parameters.AddWithValue("$combo", product.IsCombo
            ? JsonSerializer.Serialize(product.ComboGroups ?? [], SettingsStore.Json) : "");
        command.Parameters.AddWithValue("$complementGroups", JsonSerializer.Serialize(product.ComplementGroups ?? [],
            SettingsStore.Json));
        command.Parameters.AddWithValue("$priceTable", JsonSerializer.Serialize(product.PriceTable ?? [],
            SettingsStore.Json));
    }

    /// <summary>
    /// Columns are found by name, so their order in the SELECT does not matter, but all sixteen
    /// must be present. A flag is true only when the stored value is exactly 1.
    /// </summary>
    public static ProductOperationalValues Read(SqliteDataReader reader) => new(
        reader.GetInt32(reader.GetOrdinal("pesagem_checkout")) == 1,
        reader.GetInt32(reader.GetOrdinal("pede_valor_venda")) == 1,
        reader.GetInt32(reader.GetOrdinal("confere_peso_checkout")) == 1,
        reader.GetInt32(reader.GetOrdinal("balanca_etiqueta")) == 1,
        reader.GetInt32(reader.GetOrdinal("senha_qtd")) == 1,
        reader.GetInt32(reader.GetOrdinal("tem_complemento")) == 1,
        reader.GetString(reader.GetOrdinal("impressora_producao_1")),
        reader.GetString(reader.GetOrdinal("impressora_producao_2")),
        reader.GetString(reader.GetOrdinal("impressora_producao_3")),
        reader.GetString(reader.GetOrdinal("impressora_producao_4")),
        reader.GetDecimal(reader.GetOrdinal("preco_2")),
        reader.GetInt32(reader.GetOrdinal("enviar_delivery")) == 1,
        ReadPrices(reader.GetString(reader.GetOrdinal("precos_delivery"))),
        ReadComboGroups(reader.GetString(reader.GetOrdinal("combo_json"))),
        ReadComplementGroups(reader.GetString(reader.GetOrdinal("complemento_grupos_json"))),
        ReadPriceTable(reader.GetString(reader.GetOrdinal("tabela_precos_json"))));

    /// <summary>
    /// Invalid JSON or a literal null yields an empty list, and options priced at zero or below are
    /// dropped, so a stored table with prices 5 and 0 reads back with only the 5 entry.
    /// </summary>
    private static List<ProductPriceOption> ReadPriceTable(string json)
    {
        try
        {
            return (JsonSerializer.Deserialize<List<ProductPriceOption>>(json, SettingsStore.Json) ?? [])
                .Where(p => p.Price > 0).ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static List<ProductComplementGroup> ReadComplementGroups(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<ProductComplementGroup>>(json, SettingsStore.Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Blank text means no combo and returns null, while malformed JSON returns an empty list, so
    /// callers can tell the two apart.
    /// </summary>
    private static List<ProductComboGroup>? ReadComboGroups(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<List<ProductComboGroup>>(json, SettingsStore.Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static List<ProductDeliveryPrice> ReadPrices(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<ProductDeliveryPrice>>(json, SettingsStore.Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
