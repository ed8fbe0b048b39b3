/*
 * Copies a catalog snapshot into the local SQLite database inside one transaction: products with
 * their fiscal data, barcodes, complement and input links, then departments, payment methods,
 * customers, users and several key/value entries in the state table. Three temporary id tables
 * record which products, payments and users the snapshot holds, and later DELETE statements use
 * them to remove rows the snapshot lacks, so they must be filled before those deletes run. Most
 * steps catch their exception and rethrow it with its original stack trace. Commit happens only
 * after the last step, so any failure leaves the transaction uncommitted when it is disposed and
 * none of the changes persist.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Applies the whole snapshot or nothing. Passing null ChangedProductIds makes a full product
    /// refresh; a non-null set rewrites only those products and keeps every other listed product as
    /// it is. The first exception from any step, from disposing the transaction or from disposing
    /// the connection is rethrown at the end.
    /// </summary>
    public async Task ApplyCatalogAsync(CatalogSnapshot snapshot)
    {
        // Declared outside the try so the cleanup after the catch can dispose whatever was
        // actually created, even when OpenAsync or BeginTransaction throws.
        SqliteConnection? connection = null;
        SqliteTransaction? transaction = null;
        // Holds the first failure only; later cleanup errors are dropped by the ??= assignments
        // below.
        Exception? failure = null;
        try
        {
            connection = await OpenAsync();
            // Every command below sets Transaction to this object, because Microsoft.Data.Sqlite
            // rejects a command run on a connection with an active transaction unless the command
            // is enlisted in it.
            transaction = connection.BeginTransaction();
            // One timestamp in round-trip "O" format, with its UTC offset, is written to every
            // row's atualizado_em and to the catalog-updated-at state key, so all rows from one
            // sync carry the same value. A null UpdatedAt falls back to the local clock.
            var updated = (snapshot.UpdatedAt ?? DateTimeOffset.Now).ToString("O");
            Exception? temporaryFailure = null;
            try
            {
                await using var temporaryTables = connection.CreateCommand();
                temporaryTables.Transaction = transaction;
                // Temporary tables belong to the connection, so each is dropped first in case the
                // connection still holds one; otherwise CREATE would fail. The INTEGER PRIMARY KEY
                // column makes a second insert of the same id a constraint error.
                temporaryTables.CommandText = "DROP TABLE IF EXISTS temp.sync_product_ids; DROP TABLE IF EXISTS temp.sync_payment_ids; DROP TABLE IF EXISTS temp.sync_user_ids; CREATE TEMP TABLE sync_product_ids(id INTEGER PRIMARY KEY); CREATE TEMP TABLE sync_payment_ids(id INTEGER PRIMARY KEY); CREATE TEMP TABLE sync_user_ids(id INTEGER PRIMARY KEY);";
                await temporaryTables.ExecuteNonQueryAsync();
            }
            catch (Exception exception)
            {
                temporaryFailure = exception;
            }
            if (temporaryFailure != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace while
                // the outer catch still receives the exception and the transaction is rolled back.
                ExceptionDispatchInfo.Capture(temporaryFailure).Throw();
            }
            // Every product in the snapshot gets its id into sync_product_ids, whether or not it
            // is rewritten. A duplicate Id in Products therefore fails the insert into the temp
            // table and aborts the whole sync.
            foreach (var product in snapshot.Products)
            {
                await using var command = connection.CreateCommand();
                Exception? failureAtProduct = null;
                try
                {
                    command.Transaction = transaction;
                    // A null set means every product is treated as changed. With a set, for
                    // example {7}, only product 7 is upserted; product 8 only has its id recorded
                    // so the later cleanup does not delete it.
                    if (snapshot.ChangedProductIds == null || snapshot.ChangedProductIds.Contains(product.Id))
                    {
                        // The upsert updates the existing row in place on a matching id instead of
                        // deleting and reinserting it, so every column is listed in the SET
                        // clause; a new column must be added to the column list, VALUES and SET.
                        command.CommandText = """
INSERT INTO catalogo_produtos(id,ean,nome,departamento,unidade,preco,estoque,imagem_path,imagem_versao,exibir_atalho,
    pesagem_checkout,pede_valor_venda,confere_peso_checkout,balanca_etiqueta,senha_qtd,tem_complemento,
    impressora_producao_1,impressora_producao_2,impressora_producao_3,impressora_producao_4,preco_2,enviar_delivery,precos_delivery,combo_json,complemento_grupos_json,tabela_precos_json,eh_insumo,eh_complemento,custo,atualizado_em)
VALUES($id,$ean,$name,$department,$unit,$price,$stock,$image,$version,$shortcut,
    $checkout,$value,$check,$label,$password,$complement,$printer1,$printer2,$printer3,$printer4,$price2,$delivery,$deliveryPrices,$combo,$complementGroups,$priceTable,$isInput,$isComplement,$cost,$updated)
ON CONFLICT(id) DO UPDATE SET ean=excluded.ean,nome=excluded.nome,departamento=excluded.departamento,
unidade=excluded.unidade,preco=excluded.preco,estoque=excluded.estoque,imagem_path=excluded.imagem_path,
imagem_versao=excluded.imagem_versao,exibir_atalho=excluded.exibir_atalho,
pesagem_checkout=excluded.pesagem_checkout,pede_valor_venda=excluded.pede_valor_venda,
confere_peso_checkout=excluded.confere_peso_checkout,balanca_etiqueta=excluded.balanca_etiqueta,
senha_qtd=excluded.senha_qtd,tem_complemento=excluded.tem_complemento,
impressora_producao_1=excluded.impressora_producao_1,impressora_producao_2=excluded.impressora_producao_2,
impressora_producao_3=excluded.impressora_producao_3,impressora_producao_4=excluded.impressora_producao_4,
preco_2=excluded.preco_2,enviar_delivery=excluded.enviar_delivery,precos_delivery=excluded.precos_delivery,combo_json=excluded.combo_json,complemento_grupos_json=excluded.complemento_grupos_json,tabela_precos_json=excluded.tabela_precos_json,
eh_insumo=excluded.eh_insumo,eh_complemento=excluded.eh_complemento,custo=excluded.custo,atualizado_em=excluded.atualizado_em
""";
                        command.Parameters.AddWithValue("$id", product.Id);
                        command.Parameters.AddWithValue("$ean", product.Ean);
                        command.Parameters.AddWithValue("$name", product.Name);
                        command.Parameters.AddWithValue("$department", product.Department);
                        command.Parameters.AddWithValue("$unit", product.Unit);
                        command.Parameters.AddWithValue("$price", product.Price);
                        command.Parameters.AddWithValue("$stock", product.Stock);
                        command.Parameters.AddWithValue("$image", product.ImagePath);
                        command.Parameters.AddWithValue("$version", product.ImageVersion);
                        // Booleans are stored as 0 or 1 integers.
                        command.Parameters.AddWithValue("$shortcut", product.ShowShortcut ? 1 : 0);
                        command.Parameters.AddWithValue("$updated", updated);
                        command.Parameters.AddWithValue("$isInput", product.IsInput ? 1 : 0);
                        command.Parameters.AddWithValue("$isComplement", product.IsComplement ? 1 : 0);
                        command.Parameters.AddWithValue("$cost", product.Cost);
                        // The remaining placeholders ($checkout, $value, $check, $label,
                        // $password, $complement, the printers, $price2, $delivery,
                        // $deliveryPrices, $combo, $complementGroups, $priceTable) are left to
                        // this call, so any renamed placeholder must be renamed there too.
                        ProductOperationalStorage.AddParameters(command, product);
                        await command.ExecuteNonQueryAsync();
                        // The same command object is reused, so the old parameters must be cleared
                        // before the next statement binds its own $id.
                        command.Parameters.Clear();
                        command.CommandText = "INSERT INTO sync_product_ids(id) VALUES($id)";
                        command.Parameters.AddWithValue("$id", product.Id);
                        await command.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        command.CommandText = "INSERT INTO sync_product_ids(id) VALUES($id)";
                        command.Parameters.AddWithValue("$id", product.Id);
                        await command.ExecuteNonQueryAsync();
                        // Unchanged products skip their fiscal data and barcodes, so those rows
                        // stay exactly as stored.
                        continue;
                    }
                    // Fiscal data is written through the same connection and transaction, so it
                    // rolls back with the rest.
                    await SaveFiscalAsync(connection, transaction, product.Id, product.EffectiveFiscal, updated);

                    command.Parameters.Clear();
                    // Barcodes are replaced rather than merged: all of the product's alternative
                    // codes are deleted and the snapshot's list is inserted again, so an empty
                    // list leaves the product with none.
                    command.CommandText = "DELETE FROM produto_codigos_barras WHERE produto_id=$id";
                    command.Parameters.AddWithValue("$id", product.Id);
                    await command.ExecuteNonQueryAsync();
                    foreach (var alternative in product.AlternativeBarcodes)
                    {
                        command.Parameters.Clear();
                        command.CommandText = "INSERT INTO produto_codigos_barras(codigo_barras,produto_id,quantidade,unidade) VALUES($code,$id,$quantity,$unit)";
                        command.Parameters.AddWithValue("$code", alternative.Code);
                        command.Parameters.AddWithValue("$id", product.Id);
                        command.Parameters.AddWithValue("$quantity", alternative.Quantity);
                        command.Parameters.AddWithValue("$unit", alternative.Unit);
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception exception)
                {
                    failureAtProduct = exception;
                }
                // The command is disposed when the iteration ends; the captured exception is then
                // rethrown and ends the loop.
                if (failureAtProduct is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtProduct).Throw();
                }
            }
            // Links are written only after every product row exists, and this block has no
            // per-step catch, so its errors go straight to the outer handler.
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Materialized with ToList because it is enumerated three times below.
                var changedProducts = snapshot.ChangedProductIds == null
                    ? snapshot.Products
                    : snapshot.Products.Where(product => snapshot.ChangedProductIds.Contains(product.Id)).ToList();
                // In a full refresh all complement and input links are cleared and rebuilt from
                // the snapshot.
                if (snapshot.ChangedProductIds == null)
                {
                    command.CommandText = "DELETE FROM produto_complementos; DELETE FROM produto_insumos";
                    await command.ExecuteNonQueryAsync();
                }
                else
                {
                    // In a partial refresh, links of products missing from the snapshot are
                    // dropped first, then each changed product's links are cleared before
                    // reinsertion; links of unchanged products are kept.
                    command.CommandText = "DELETE FROM produto_complementos WHERE produto_id NOT IN (SELECT id FROM sync_product_ids); DELETE FROM produto_insumos WHERE produto_id NOT IN (SELECT id FROM sync_product_ids)";
                    await command.ExecuteNonQueryAsync();
                    foreach (var product in changedProducts)
                    {
                        command.Parameters.Clear();
                        command.CommandText = "DELETE FROM produto_complementos WHERE produto_id=$id; DELETE FROM produto_insumos WHERE produto_id=$id";
                        command.Parameters.AddWithValue("$id", product.Id);
                        await command.ExecuteNonQueryAsync();
                    }
                }
                // Links are inserted only for changed products; in a full refresh that means every
                // product.
                foreach (var product in changedProducts)
                    foreach (var link in product.Complements)
                    {
                        command.Parameters.Clear();
                        command.CommandText = "INSERT INTO produto_complementos(produto_id,complemento_id,ordem) VALUES($product,$item,$order)";
                        command.Parameters.AddWithValue("$product", product.Id);
                        command.Parameters.AddWithValue("$item", link.ComplementId);
                        command.Parameters.AddWithValue("$order", link.Order);
                        await command.ExecuteNonQueryAsync();
                    }
                foreach (var product in changedProducts)
                    foreach (var link in product.Inputs)
                    {
                        command.Parameters.Clear();
                        command.CommandText = "INSERT INTO produto_insumos(produto_id,insumo_id,quantidade) VALUES($product,$item,$quantity)";
                        command.Parameters.AddWithValue("$product", product.Id);
                        command.Parameters.AddWithValue("$item", link.InputId);
                        command.Parameters.AddWithValue("$quantity", link.Quantity);
                        await command.ExecuteNonQueryAsync();
                    }
            }
            // An empty department list leaves the stored departments untouched; a non-empty one
            // replaces the whole table.
            if (snapshot.Departments.Count > 0)
            {
                Exception? failureAtDepartment = null;
                await using var command = connection.CreateCommand();
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM catalogo_departamentos";
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtDepartment = exception;
                }
                if (failureAtDepartment is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtDepartment).Throw();
                }
                // Each department gets its own command. It reuses failureAtDepartment, which is
                // still null here because a non-null value would already have been thrown.
                foreach (var department in snapshot.Departments)
                {
                    await using var departmentCommand = connection.CreateCommand();
                    try
                    {
                        departmentCommand.Transaction = transaction;
                        departmentCommand.CommandText = "INSERT INTO catalogo_departamentos(id,nome,imagem_path,imagem_versao,atualizado_em) VALUES($id,$name,$image,$version,$updated)";
                        departmentCommand.Parameters.AddWithValue("$id", department.Id);
                        departmentCommand.Parameters.AddWithValue("$name", department.Name);
                        departmentCommand.Parameters.AddWithValue("$image", department.ImagePath);
                        departmentCommand.Parameters.AddWithValue("$version", department.ImageVersion);
                        departmentCommand.Parameters.AddWithValue("$updated", updated);
                        await departmentCommand.ExecuteNonQueryAsync();
                    }
                    catch (Exception exception)
                    {
                        failureAtDepartment = exception;
                    }
                    if (failureAtDepartment is not null)
                    {
                        ExceptionDispatchInfo.Capture(failureAtDepartment).Throw();
                    }
                }
            }
            // Payment methods are upserted and their ids recorded. The cleanup near the end then
            // deletes any method not listed, so an empty Payments list removes all stored methods.
            foreach (var method in snapshot.Payments)
            {
                await using var command = connection.CreateCommand();
                Exception? failureAtPayment = null;
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO forma_pagamento(id,nome,tipo,codigo_fiscal,atualizado_em) VALUES($id,$name,$type,$code,$updated) ON CONFLICT(id) DO UPDATE SET nome=excluded.nome,tipo=excluded.tipo,codigo_fiscal=excluded.codigo_fiscal,atualizado_em=excluded.atualizado_em";
                    command.Parameters.AddWithValue("$id", method.Id);
                    command.Parameters.AddWithValue("$name", method.Name);
                    command.Parameters.AddWithValue("$type", method.Type);
                    command.Parameters.AddWithValue("$code", method.FiscalCode);
                    command.Parameters.AddWithValue("$updated", updated);
                    await command.ExecuteNonQueryAsync();
                    command.Parameters.Clear();
                    command.CommandText = "INSERT INTO sync_payment_ids(id) VALUES($id)";
                    command.Parameters.AddWithValue("$id", method.Id);
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtPayment = exception;
                }
                if (failureAtPayment is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtPayment).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtUnmatchedCustomer = null;
                try
                {
                    command.Transaction = transaction;
                    // Rows with an empty document key are removed before the upserts, matching the
                    // loop below that never writes such a key.
                    command.CommandText = "DELETE FROM customers WHERE document=''";
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtUnmatchedCustomer = exception;
                }
                if (failureAtUnmatchedCustomer is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtUnmatchedCustomer).Throw();
                }
            }
            foreach (var customer in snapshot.Customers)
            {
                // Customers without a key are skipped, not stored.
                var key = CustomerData.KeyOf(customer);
                if (key.Length == 0) continue;
                await using var command = connection.CreateCommand();
                Exception? failureAtCustomer = null;
                try
                {
                    command.Transaction = transaction;
                    // The DO UPDATE has a WHERE guard: an existing row is overwritten only when no
                    // unsent customer event (sent IS NULL) matches the key. Inside the subquery,
                    // payload is the event's payload; the key is compared with its document, with
                    // "local:" plus its localId and with "id:" plus its remoteId. A pending local
                    // edit therefore wins over the server copy until it is sent. New keys are
                    // always inserted, and customers absent from the snapshot are never deleted
                    // here.
                    command.CommandText = "INSERT INTO customers(document,payload) VALUES($document,$payload) ON CONFLICT(document) DO UPDATE SET payload=excluded.payload WHERE NOT EXISTS(SELECT 1 FROM events WHERE kind='customer' AND sent IS NULL AND excluded.document IN(json_extract(payload,'$.document'),'local:'||json_extract(payload,'$.localId'),'id:'||json_extract(payload,'$.remoteId')))";
                    command.Parameters.AddWithValue("$document", key);
                    // The whole customer object is stored as JSON using the shared
                    // SettingsStore.Json options.
                    command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(customer, SettingsStore.Json));
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtCustomer = exception;
                }
                if (failureAtCustomer is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtCustomer).Throw();
                }
            }
            // Users are upserted and recorded in sync_user_ids. Whether unlisted users are removed
            // depends on UsersAuthoritative below.
            foreach (var user in snapshot.Users)
            {
                await using var command = connection.CreateCommand();
                Exception? failureAtUser = null;
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO pdv_users(id,nome,usuario,pin_hash,ativo,perfis_json,permissoes_json,atualizado_em) VALUES($id,$name,$username,$pin,$active,$profiles,$permissions,$updated) ON CONFLICT(id) DO UPDATE SET nome=excluded.nome,usuario=excluded.usuario,pin_hash=excluded.pin_hash,ativo=excluded.ativo,perfis_json=excluded.perfis_json,permissoes_json=excluded.permissoes_json,atualizado_em=excluded.atualizado_em";
                    command.Parameters.AddWithValue("$id", user.Id);
                    command.Parameters.AddWithValue("$name", user.Name);
                    command.Parameters.AddWithValue("$username", user.Username);
                    command.Parameters.AddWithValue("$pin", user.PinHash);
                    command.Parameters.AddWithValue("$active", user.Active ? 1 : 0);
                    // Profiles and permissions are stored as JSON text columns.
                    command.Parameters.AddWithValue("$profiles", JsonSerializer.Serialize(user.Profiles, SettingsStore.Json));
                    command.Parameters.AddWithValue("$permissions", JsonSerializer.Serialize(user.Permissions, SettingsStore.Json));
                    command.Parameters.AddWithValue("$updated", updated);
                    await command.ExecuteNonQueryAsync();
                    command.Parameters.Clear();
                    command.CommandText = "INSERT INTO sync_user_ids(id) VALUES($id)";
                    command.Parameters.AddWithValue("$id", user.Id);
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtUser = exception;
                }
                if (failureAtUser is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtUser).Throw();
                }
            }
            // Only when the snapshot claims the full user list are users missing from it deleted;
            // with an empty Users list that deletes every user.
            if (snapshot.UsersAuthoritative)
            {
                await using var command = connection.CreateCommand();
                Exception? failureAtUnmatchedUser = null;
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM pdv_users WHERE id NOT IN (SELECT id FROM sync_user_ids)";
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtUnmatchedUser = exception;
                }
                if (failureAtUnmatchedUser is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtUnmatchedUser).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtUnmatchedCatalog = null;
                try
                {
                    command.Transaction = transaction;
                    // Child rows (barcodes, fiscal) are deleted before their products. A product
                    // left out of the snapshot loses all three, and an empty Products list empties
                    // the catalog. The temp tables are then dropped, so they are gone from the
                    // connection after a commit.
                    command.CommandText = "DELETE FROM produto_codigos_barras WHERE produto_id NOT IN (SELECT id FROM sync_product_ids); DELETE FROM produto_fiscal WHERE produto_id NOT IN (SELECT id FROM sync_product_ids); DELETE FROM catalogo_produtos WHERE id NOT IN (SELECT id FROM sync_product_ids); DELETE FROM forma_pagamento WHERE id NOT IN (SELECT id FROM sync_payment_ids); DROP TABLE temp.sync_product_ids; DROP TABLE temp.sync_payment_ids; DROP TABLE temp.sync_user_ids;";
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtUnmatchedCatalog = exception;
                }
                if (failureAtUnmatchedCatalog is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtUnmatchedCatalog).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtCatalogMarker = null;
                try
                {
                    command.Transaction = transaction;
                    // Written on every sync with the same timestamp used on the rows.
                    command.CommandText = "INSERT INTO state(key,value) VALUES('catalog-updated-at',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    command.Parameters.AddWithValue("$value", updated);
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtCatalogMarker = exception;
                }
                if (failureAtCatalogMarker is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtCatalogMarker).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtCashSettings = null;
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO state(key,value) VALUES('cash-operation-settings',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    // The settings object is always serialized, so a null value is stored as JSON
                    // null text.
                    command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(snapshot.CashOperations, SettingsStore.Json));
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtCashSettings = exception;
                }
                if (failureAtCashSettings is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtCashSettings).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtExchangeCreditPayment = null;
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO state(key,value) VALUES('exchange-credit-payment',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    // A missing payment setting is stored as an empty string rather than
                    // serialized JSON, and readers of this key must handle that.
                    command.Parameters.AddWithValue("$value", snapshot.ExchangeCreditPayment == null ? "" : JsonSerializer.Serialize(snapshot.ExchangeCreditPayment, SettingsStore.Json));
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtExchangeCreditPayment = exception;
                }
                if (failureAtExchangeCreditPayment is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtExchangeCreditPayment).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtCreditSalePayment = null;
                try
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO state(key,value) VALUES('credit-sale-payment',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    // Same rule as above: null becomes an empty string.
                    command.Parameters.AddWithValue("$value", snapshot.CreditSalePayment == null ? "" : JsonSerializer.Serialize(snapshot.CreditSalePayment, SettingsStore.Json));
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtCreditSalePayment = exception;
                }
                if (failureAtCreditSalePayment is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtCreditSalePayment).Throw();
                }
            }
            await using (var command = connection.CreateCommand())
            {
                Exception? failureAtDeliveryRanges = null;
                try
                {
                    command.Transaction = transaction;
                    // Serialized as-is, with no empty-string substitution.
                    command.CommandText = "INSERT INTO state(key,value) VALUES('delivery-price-ranges',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(snapshot.DeliveryPriceRanges, SettingsStore.Json));
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception exception)
                {
                    failureAtDeliveryRanges = exception;
                }
                if (failureAtDeliveryRanges is not null)
                {
                    ExceptionDispatchInfo.Capture(failureAtDeliveryRanges).Throw();
                }
            }
            // The paging cursors and full-sync time are advanced only when the snapshot reports a
            // full sync. Otherwise the stored values are kept, so the next request resumes from
            // the earlier point.
            if (snapshot.FullSyncAt.HasValue)
                foreach (var item in new (string, string)[]
                {
                    ("catalog-products-cursor", snapshot.ProductCursor),
                    ("catalog-customers-cursor", snapshot.CustomerCursor),
                    ("catalog-full-at", snapshot.FullSyncAt.Value.ToString("O"))
                })
                {
                    await using var command = connection.CreateCommand();
                    Exception? failureAtSyncMarker = null;
                    try
                    {
                        command.Transaction = transaction;
                        command.CommandText = "INSERT INTO state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                        command.Parameters.AddWithValue("$key", item.Item1);
                        command.Parameters.AddWithValue("$value", item.Item2);
                        await command.ExecuteNonQueryAsync();
                    }
                    catch (Exception exception)
                    {
                        failureAtSyncMarker = exception;
                    }
                    if (failureAtSyncMarker is not null)
                    {
                        ExceptionDispatchInfo.Capture(failureAtSyncMarker).Throw();
                    }
                }
            // Reaching this line means every step succeeded; nothing above is visible to other
            // connections until it commits.
            await transaction.CommitAsync();
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        // Disposing a transaction that was never committed rolls it back, which undoes every write
        // above, including the temp table changes.
        if (transaction is not null)
        {
            try
            {
                await transaction.DisposeAsync();
            }
            catch (Exception exception)
            {
                // A cleanup error is reported only when no earlier error occurred.
                failure ??= exception;
            }
        }
        if (connection is not null)
        {
            try
            {
                // The connection is disposed even after a failed rollback.
                await connection.DisposeAsync();
            }
            catch (Exception exception)
            {
                failure ??= exception;
            }
        }
        // Rethrows the first recorded failure with its original stack trace, after all cleanup has
        // run.
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
