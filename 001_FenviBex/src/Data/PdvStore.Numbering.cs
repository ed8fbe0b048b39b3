/*
 * Persists and reads the point-of-sale SQLite data: per-document number sequences, the license
 * record, the catalog snapshot, product favorites and customers. Most small values sit in a shared
 * key/value `state` table, with document sequences stored under keys built by DocumentKey. Each
 * method opens its own connection through OpenAsync and disposes it before returning. The
 * multi-step writes run inside a transaction, so an exception before the commit leaves no partial
 * change. ReadCatalogAsync loads products first and then attaches barcodes, complements and inputs
 * to them by id, before reading the other catalog tables and sync settings.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using FenviBex.Fiscal;
using System.Security.Cryptography;
using System.Linq;
using FenviBex.Models;
using FenviBex.Licensing;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Returns the number to use for a document sequence. When the sequence key already has a row,
    /// the stored value and the document's NextNumber both go to
    /// DocumentSequencePolicy.EffectiveNext, and nothing is written. When it has no row, the method
    /// seeds one and returns the seed. A stored value that is not an integer makes int.Parse throw.
    /// </summary>
    public async Task<int> NextDocumentNumberAsync(DocumentSequence document)
    {
        using var c = await OpenAsync();
        var key = DocumentKey(document.Key, document.Series);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM state WHERE key=$key"; cmd.Parameters.AddWithValue("$key", key);
        var configured = await cmd.ExecuteScalarAsync() as string;
        if (configured is not null) return DocumentSequencePolicy.EffectiveNext(document.NextNumber, int.Parse(configured));
        // Preserva o sequencial local antigo de vendas comuns na migração desta versão.
        // Nota fiscal e cupom usam sequência própria; assim emissão comum não consome o outro número.
        var initial = document.NextNumber;
        // Only the non-fiscal sequence inherits the legacy counter. Example: NextNumber 1 with a
        // legacy 'next-sale' of 57 seeds and returns 57. NextNumber 80 with the same legacy value
        // keeps 80.
        if (document.Key == "nao_fiscal")
        {
            // The command is reused, so the $key parameter from the first query is cleared before
            // running this literal-key query.
            cmd.Parameters.Clear(); cmd.CommandText = "SELECT value FROM state WHERE key='next-sale'";
            if (await cmd.ExecuteScalarAsync() is string legacy) initial = Math.Max(initial, int.Parse(legacy));
        }
        // This is a plain INSERT with no conflict clause, because it only runs after the SELECT
        // found no row for this key.
        cmd.Parameters.Clear(); cmd.CommandText = "INSERT INTO state(key,value) VALUES($key,$value)"; cmd.Parameters.AddWithValue("$key", key); cmd.Parameters.AddWithValue("$value", initial.ToString()); await cmd.ExecuteNonQueryAsync();
        return initial;
    }
    /// <summary>
    /// Returns null when the row is missing or empty, or when its JSON is malformed. Other
    /// exceptions still propagate to the caller.
    /// </summary>
    public async Task<PdvLicenseState?> ReadLicenseStateAsync()
    {
        using var c = await OpenAsync(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM state WHERE key='pdvplus-license'";
        var raw = await cmd.ExecuteScalarAsync() as string;
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonSerializer.Deserialize<PdvLicenseState>(raw, SettingsStore.Json); } catch (JsonException) { return null; }
    }
    public async Task SaveLicenseStateAsync(PdvLicenseState license)
    {
        using var c = await OpenAsync(); using var cmd = c.CreateCommand();
        // Upserts the single license row, so repeated saves overwrite it rather than failing on
        // the key.
        cmd.CommandText = "INSERT INTO state(key,value) VALUES('pdvplus-license',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("$value", JsonSerializer.Serialize(license, SettingsStore.Json)); await cmd.ExecuteNonQueryAsync();
    }
    // Salva todos os números da seção; se uma seção já divergiu, aborta antes de
    // alterar qualquer outra e evita numeração fiscal duplicada/saltada.
    public async Task SetNextDocumentNumbersAsync(IEnumerable<DocumentSequence> documents)
    {
        // The input is materialized once because it is walked twice, first to validate and then to
        // write.
        var requested = documents.ToList();
        using var c = await OpenAsync();
        // The serializable transaction covers both loops, so the values read during validation are
        // the ones the writes replace.
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Every sequence is checked before any write. If a check or an int.Parse throws, the
        // transaction is disposed without a commit and rolls back.
        foreach (var document in requested)
        {
            var key = DocumentKey(document.Key, document.Series);
            cmd.Parameters.Clear(); cmd.CommandText = "SELECT value FROM state WHERE key=$key";
            cmd.Parameters.AddWithValue("$key", key);
            var configured = await cmd.ExecuteScalarAsync() as string;
            // A key with no stored row is passed as null, so the policy can tell "never set" apart
            // from a stored number.
            DocumentSequencePolicy.ValidateRequested(document.NextNumber, configured is null ? null : int.Parse(configured));
        }
        // Writes are upserts, so a sequence that has never been seeded gets its row created here.
        foreach (var document in requested)
        {
            var key = DocumentKey(document.Key, document.Series);
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$value", document.NextNumber.ToString());
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }
    public async Task<CatalogSnapshot> ReadCatalogAsync()
    {
        using var c = await OpenAsync(); var s = new CatalogSnapshot();
        // The LEFT JOIN keeps products that have no fiscal row. For those, the f columns are NULL
        // and the produto_id check below picks an empty fiscal object.
        using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT p.*,f.* FROM catalogo_produtos p LEFT JOIN produto_fiscal f ON f.produto_id=p.id ORDER BY p.nome";
        // The operational fields are read from the same row by ProductOperationalStorage. A
        // product counts as a combo exactly when it has non-null combo groups.
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) { var op = ProductOperationalStorage.Read(r); s.Products.Add(new() {
            Id = r.GetInt32(r.GetOrdinal("id")), Ean = r.GetString(r.GetOrdinal("ean")), Name = r.GetString(r.GetOrdinal("nome")), Department = r.GetString(r.GetOrdinal("departamento")), Unit = r.GetString(r.GetOrdinal("unidade")), Price = r.GetDecimal(r.GetOrdinal("preco")), Stock = r.GetDecimal(r.GetOrdinal("estoque")), Cost = r.GetDecimal(r.GetOrdinal("custo")), ImagePath = r.GetString(r.GetOrdinal("imagem_path")), ImageVersion = r.GetString(r.GetOrdinal("imagem_versao")), ShowShortcut = r.GetInt32(r.GetOrdinal("exibir_atalho")) == 1, IsFavorite = r.GetInt32(r.GetOrdinal("favorito")) == 1, IsInput = r.GetInt32(r.GetOrdinal("eh_insumo")) == 1, IsComplement = r.GetInt32(r.GetOrdinal("eh_complemento")) == 1,
            RequiresCheckoutWeight = op.RequiresCheckoutWeight, RequestsSaleValue = op.RequestsSaleValue, ChecksCheckoutWeight = op.ChecksCheckoutWeight, UsesScaleLabel = op.UsesScaleLabel, RequiresQuantityPassword = op.RequiresQuantityPassword, HasComplement = op.HasComplement, ProductionPrinter1 = op.ProductionPrinter1, ProductionPrinter2 = op.ProductionPrinter2, ProductionPrinter3 = op.ProductionPrinter3, ProductionPrinter4 = op.ProductionPrinter4, Price2 = op.Price2, DeliveryEnabled = op.DeliveryEnabled, DeliveryPrices = op.DeliveryPrices, IsCombo = op.ComboGroups is not null, ComboGroups = op.ComboGroups ?? [], ComplementGroups = op.ComplementGroups, PriceTable = op.PriceTable,
            Fiscal = r.IsDBNull(r.GetOrdinal("produto_id")) ? new() : ReadFiscal(r) }); }
        // Related rows are attached only when at least one product was loaded.
        if (s.Products.Count > 0)
        {
            // Indexing products by id lets each related row find its product directly. Rows that
            // point to a product not in the result are skipped.
            var byId = s.Products.ToDictionary(product => product.Id);
            using var related = c.CreateCommand();
            // Ordering by rowid keeps alternative barcodes in insertion order.
            related.CommandText = "SELECT codigo_barras,produto_id,quantidade,unidade FROM produto_codigos_barras ORDER BY rowid";
            using (var r = await related.ExecuteReaderAsync()) while (await r.ReadAsync())
                if (byId.TryGetValue(r.GetInt32(1), out var product)) product.AlternativeBarcodes.Add(new() { Code = r.GetString(0), Quantity = r.GetDecimal(2), Unit = r.GetString(3) });
            // Lê os vínculos de complementos e insumos com a mesma conexão.
            related.CommandText = "SELECT produto_id,complemento_id,ordem FROM produto_complementos ORDER BY produto_id,ordem";
            // Each reader is closed by its using block before the shared command text changes and
            // the command runs again.
            using (var r = await related.ExecuteReaderAsync()) while (await r.ReadAsync())
                if (byId.TryGetValue(r.GetInt32(0), out var product)) product.Complements.Add(new(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2)));
            related.CommandText = "SELECT produto_id,insumo_id,quantidade FROM produto_insumos ORDER BY produto_id,rowid";
            using (var r = await related.ExecuteReaderAsync()) while (await r.ReadAsync())
                if (byId.TryGetValue(r.GetInt32(0), out var product)) product.Inputs.Add(new(r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        }
        // The first command is reused here, now that its product reader is closed.
        cmd.CommandText = "SELECT id,nome,imagem_path,imagem_versao FROM catalogo_departamentos ORDER BY nome";
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) s.Departments.Add(new() { Id = r.GetInt64(0), Name = r.GetString(1), ImagePath = r.GetString(2), ImageVersion = r.GetString(3) });
        cmd.CommandText = "SELECT id,nome,codigo_fiscal,tipo FROM forma_pagamento ORDER BY nome";
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) s.Payments.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        cmd.CommandText = "SELECT payload FROM customers";
        // A payload that deserializes to null is skipped. Malformed JSON throws and aborts the
        // whole read.
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) { var customer = JsonSerializer.Deserialize<CustomerData>(r.GetString(0), SettingsStore.Json); if (customer is not null) s.Customers.Add(customer); }
        // Only active users are loaded, so Active is always true in the snapshot.
        cmd.CommandText = "SELECT id,nome,usuario,pin_hash,ativo,perfis_json,permissoes_json FROM pdv_users WHERE ativo=1 ORDER BY nome";
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) s.Users.Add(new() { Id = r.GetInt64(0), Name = r.GetString(1), Username = r.GetString(2), PinHash = r.GetString(3), Active = r.GetInt32(4) == 1, Profiles = JsonSerializer.Deserialize<List<string>>(r.GetString(5), SettingsStore.Json) ?? [], Permissions = JsonSerializer.Deserialize<List<string>>(r.GetString(6), SettingsStore.Json) ?? [] });
        cmd.CommandText = "SELECT value FROM state WHERE key='catalog-updated-at'";
        // A missing or unparsable timestamp leaves UpdatedAt at its default.
        if (await cmd.ExecuteScalarAsync() is string t && DateTimeOffset.TryParse(t, out var updatedAt)) s.UpdatedAt = updatedAt;
        cmd.CommandText = "SELECT value FROM state WHERE key='cash-operation-settings'";
        if (await cmd.ExecuteScalarAsync() is string operationsJson) if (JsonSerializer.Deserialize<CashOperationSettings>(operationsJson, SettingsStore.Json) is { } operations) s.CashOperations = operations;
        cmd.CommandText = "SELECT value FROM state WHERE key='exchange-credit-payment'";
        // An empty stored string is treated the same as a missing row, and the property keeps its
        // default.
        if (await cmd.ExecuteScalarAsync() is string exchangeCreditJson && exchangeCreditJson.Length > 0) s.ExchangeCreditPayment = JsonSerializer.Deserialize<LocalPaymentMethod>(exchangeCreditJson, SettingsStore.Json);
        cmd.CommandText = "SELECT value FROM state WHERE key='credit-sale-payment'";
        if (await cmd.ExecuteScalarAsync() is string creditSaleJson && creditSaleJson.Length > 0) s.CreditSalePayment = JsonSerializer.Deserialize<LocalPaymentMethod>(creditSaleJson, SettingsStore.Json);
        cmd.CommandText = "SELECT value FROM state WHERE key='delivery-price-ranges'";
        if (await cmd.ExecuteScalarAsync() is string deliveryRangesJson && deliveryRangesJson.Length > 0) s.DeliveryPriceRanges = JsonSerializer.Deserialize<List<DeliveryPriceRange>>(deliveryRangesJson, SettingsStore.Json) ?? [];
        // The three sync keys come back in one query. Any key without a row leaves its property
        // unchanged, and a NULL value is read as an empty string.
        cmd.CommandText = "SELECT key,value FROM state WHERE key IN('catalog-products-cursor','catalog-customers-cursor','catalog-full-at')";
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) {
            var value = r.IsDBNull(1) ? "" : r.GetString(1);
            switch (r.GetString(0)) {
                case "catalog-products-cursor": s.ProductCursor = value; break;
                case "catalog-customers-cursor": s.CustomerCursor = value; break;
                // An unparsable full-sync time is ignored rather than thrown.
                case "catalog-full-at": if (DateTimeOffset.TryParse(value, out var at)) s.FullSyncAt = at; break;
            }
        }
        return s;
    }
    public async Task SetProductFavoriteAsync(int productId, bool favorite)
    {
        using var c = await OpenAsync(); using var cmd = c.CreateCommand();
        // Favorito é uma preferência local do caixa: não depende de suporte do backend.
        cmd.CommandText = "UPDATE catalogo_produtos SET favorito=$favorite WHERE id=$id";
        // An id that matches no product updates zero rows and raises no error.
        cmd.Parameters.AddWithValue("$id", productId); cmd.Parameters.AddWithValue("$favorite", favorite ? 1 : 0); await cmd.ExecuteNonQueryAsync();
    }
    public async Task SaveCustomerAsync(CustomerData customer)
    {
        // The upsert, the removal of stale copies and the event row share one transaction, so
        // either all of them are committed or none.
        using var c = await OpenAsync(); using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        var payload = JsonSerializer.Serialize(customer, SettingsStore.Json);
        // Identificadores da API impedem duplicar o mesmo cliente sob outro CPF/CNPJ.
        cmd.CommandText = "INSERT INTO customers(document,payload) VALUES($document,$payload) ON CONFLICT(document) DO UPDATE SET payload=excluded.payload";
        var key = CustomerData.KeyOf(customer);
        // This throws before any statement runs, so the uncommitted transaction is rolled back on
        // disposal.
        if (key.Length == 0) throw new InvalidOperationException("Cliente sem identificação para salvar.");
        cmd.Parameters.AddWithValue("$document", key);
        cmd.Parameters.AddWithValue("$payload", payload);
        await cmd.ExecuteNonQueryAsync();
        // When the customer's key changes, the upsert creates a new row. Here, other rows carrying
        // the same localId or positive remoteId under a different key are deleted. Example: a
        // customer saved under key A and then under key B with the same localId keeps only the B
        // row.
        if (!string.IsNullOrWhiteSpace(customer.LocalId) || customer.RemoteId > 0)
        {
            using var old = c.CreateCommand(); old.Transaction = tx;
            old.CommandText = "DELETE FROM customers WHERE document<>$key AND (($local<>'' AND json_extract(payload,'$.localId')=$local) OR ($remote>0 AND json_extract(payload,'$.remoteId')=$remote))";
            old.Parameters.AddWithValue("$key", key); old.Parameters.AddWithValue("$local", customer.LocalId ?? ""); old.Parameters.AddWithValue("$remote", customer.RemoteId);
            await old.ExecuteNonQueryAsync();
        }
        // The event carries the same serialized payload that was stored, and it is committed
        // together with the customer row.
        await InsertEventAsync(c, tx, Guid.NewGuid().ToString("N"), "customer", payload);
        await tx.CommitAsync();
    }
}
