using System.Text.Json;
using FenviBex.Models;

using Microsoft.Data.Sqlite;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Runs at most once per database: the state row 'legacy-fiscal-backfill-v1' records that it
    /// ran. The only heavy work is handing a catalog snapshot read from the state table to
    /// ApplyCatalogAsync.
    /// </summary>
    async Task BackfillLegacyFiscalAsync(SqliteConnection connection)
    {
        await using SqliteCommand marker = connection.CreateCommand();
        marker.CommandText = "SELECT value FROM state WHERE key='legacy-fiscal-backfill-v1'";
        // ExecuteScalarAsync yields null only when no row matches. A row whose value is NULL comes
        // back as DBNull, so it also counts as already done.
        if (await marker.ExecuteScalarAsync() is not null)
            return;

        CatalogSnapshot? catalog = null;
        await using (SqliteCommand read = connection.CreateCommand())
        {
            read.CommandText = "SELECT value FROM state WHERE key='catalog'";
            // The `as string` cast turns a missing row, a NULL, or a non-text value into null, and
            // any of these skips deserialization.
            string? json = await read.ExecuteScalarAsync() as string;
            if (json is not null)
            {
                // Malformed JSON is swallowed and leaves catalog null. The backfill then just
                // records the marker without applying anything.
                try { catalog = JsonSerializer.Deserialize<CatalogSnapshot>(json, SettingsStore.Json); }
                catch (JsonException) { }
            }
        }

        // The marker is inserted before ApplyCatalogAsync runs. A later start therefore skips the
        // backfill even if applying the catalog throws here.
        await using (SqliteCommand mark = connection.CreateCommand())
        {
            mark.CommandText = "INSERT INTO state(key,value) VALUES('legacy-fiscal-backfill-v1',$value)";
            // The round-trip "O" format stores the UTC instant with its offset, a string the Date
            // helper below can parse back.
            mark.Parameters.AddWithValue("$value", DateTimeOffset.UtcNow.ToString("O"));
            await mark.ExecuteNonQueryAsync();
        }

        // A missing, unreadable, or empty catalog, for example one with Products.Count == 0,
        // leaves products untouched.
        if (catalog is not null && catalog.Products.Count > 0)
            await ApplyCatalogAsync(catalog);
    }

    /// <summary>
    /// Renames the legacy file to "&lt;path&gt;.migrado.bak" when it exists, so a later check on
    /// legacyRuntimePath finds nothing to migrate.
    /// </summary>
    void ArchiveLegacyIfPossible()
    {
        if (!File.Exists(legacyRuntimePath))
            return;
        try
        {
            // Pooled connections can keep the legacy file open. Clearing every pool first gives
            // the move a chance to succeed.
            SqliteConnection.ClearAllPools();
            // The overwrite flag is true, so an existing .migrado.bak from an earlier run is
            // replaced, not kept alongside.
            File.Move(legacyRuntimePath, legacyRuntimePath + ".migrado.bak", true);
        }
        catch (IOException) { /* Se o arquivo estiver preso, simplesmente nao apaga nada */ }
    }

    /// <summary>
    /// Rebuilds sale_items, sale_item_complements, sale_item_inputs and sale_payments from each
    /// JSON payload in sales. It can be rerun, because every write below is an upsert or a delete
    /// followed by an insert.
    /// </summary>
    static async Task NormalizeExistingSalesAsync(SqliteConnection connection)
    {
        // Payloads are collected into memory first, so the reader is disposed before any
        // transaction or write starts on the same connection.
        List<SaleSnapshot> sales = [];
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT payload FROM sales";
        await using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
            {
                try
                {
                    // A payload that deserializes to null, such as the literal JSON null, is
                    // skipped just like one that throws JsonException.
                    SaleSnapshot? sale = JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(0), SettingsStore.Json);
                    if (sale is not null)
                        sales.Add(sale);
                }
                catch (JsonException) { /* venda antiga quebrada; sera ignorada */ }
            }

        foreach (SaleSnapshot sale in sales)
        {
            // One transaction per sale: if a sale's writes throw, the undisposed-uncommitted
            // transaction rolls back that sale only. Sales committed earlier in the loop stay
            // written, and the exception stops the loop.
            await using SqliteTransaction transaction = connection.BeginTransaction();
            await SaveSaleDetailsAsync(connection, transaction, sale);
            await transaction.CommitAsync();
        }
    }

    /// <summary>
    /// Writes the detail rows of one sale inside the caller's transaction. Items and payments are
    /// keyed by (sale_id, position + 1), so a sale with items A, B, C gets item_number 1, 2 and 3,
    /// and reordering Items changes which row each one lands in.
    /// </summary>
    static async Task SaveSaleDetailsAsync(SqliteConnection connection, SqliteTransaction transaction,
        SaleSnapshot sale)
    {
        for (int index = 0; index < sale.Items.Count; index++)
        {
            SaleSnapshotItem item = sale.Items[index];
            // EffectiveFiscal is stored as JSON per item. The sale row keeps the fiscal data as it
            // was for that item, independent of later changes in produto_fiscal.
            ProductFiscalData fiscal = item.EffectiveFiscal;
            await using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // On a repeated run the conflict clause overwrites every column of the existing
                // (sale_id, item_number) row with the new values instead of failing.
                cmd.CommandText = "INSERT INTO sale_items(sale_id,item_number,product_id,name,ean,quantity,unit_price,total,fiscal_snapshot) VALUES($sale,$number,$product,$name,$ean,$quantity,$price,$total,$fiscal) ON CONFLICT(sale_id,item_number) DO UPDATE SET product_id=excluded.product_id,name=excluded.name,ean=excluded.ean,quantity=excluded.quantity,unit_price=excluded.unit_price,total=excluded.total,fiscal_snapshot=excluded.fiscal_snapshot";
                cmd.Parameters.AddWithValue("$sale", sale.Id);
                cmd.Parameters.AddWithValue("$number", index + 1);
                cmd.Parameters.AddWithValue("$product", item.ProductId);
                cmd.Parameters.AddWithValue("$name", item.Name);
                cmd.Parameters.AddWithValue("$ean", item.Ean);
                cmd.Parameters.AddWithValue("$quantity", item.Quantity);
                cmd.Parameters.AddWithValue("$price", item.UnitPrice);
                cmd.Parameters.AddWithValue("$total", item.Total);
                cmd.Parameters.AddWithValue("$fiscal", fiscal.ToJson());
                await cmd.ExecuteNonQueryAsync();

                // Atualiza historicos de complementos e insumos (limpa existentes e regrava itens atuais).
                cmd.Parameters.Clear();
                // Complements and inputs have no upsert key here. Both tables are cleared for this
                // item in one command text with two statements, then refilled, so running the
                // migration twice does not duplicate rows. The parameters were cleared above
                // because the same command object is reused.
                cmd.CommandText = "DELETE FROM sale_item_complements WHERE sale_id=$sale AND item_number=$number; DELETE FROM sale_item_inputs WHERE sale_id=$sale AND item_number=$number";
                cmd.Parameters.AddWithValue("$sale", sale.Id);
                cmd.Parameters.AddWithValue("$number", index + 1);
                await cmd.ExecuteNonQueryAsync();

                // Plain inserts are enough because the delete above already removed any rows for
                // this (sale_id, item_number).
                foreach (var comp in item.Complements)
                {
                    // Each insert starts from an empty parameter set and re-adds $sale and
                    // $number, since the command is shared across every statement for the item.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "INSERT INTO sale_item_complements(sale_id,item_number,product_id,name,price,cost) VALUES($sale,$number,$product,$name,$price,$cost)";
                    cmd.Parameters.AddWithValue("$sale", sale.Id);
                    cmd.Parameters.AddWithValue("$number", index + 1);
                    cmd.Parameters.AddWithValue("$product", comp.ProductId);
                    cmd.Parameters.AddWithValue("$name", comp.Name);
                    cmd.Parameters.AddWithValue("$price", comp.Price);
                    cmd.Parameters.AddWithValue("$cost", comp.Cost);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Inputs follow the same clear-and-insert pattern as complements, adding unit and
                // quantity alongside cost.
                foreach (var ing in item.Inputs)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = "INSERT INTO sale_item_inputs(sale_id,item_number,product_id,name,unit,quantity,cost) VALUES($sale,$number,$product,$name,$unit,$quantity,$cost)";
                    cmd.Parameters.AddWithValue("$sale", sale.Id);
                    cmd.Parameters.AddWithValue("$number", index + 1);
                    cmd.Parameters.AddWithValue("$product", ing.ProductId);
                    cmd.Parameters.AddWithValue("$name", ing.Name);
                    cmd.Parameters.AddWithValue("$unit", ing.Unit);
                    cmd.Parameters.AddWithValue("$quantity", ing.Quantity);
                    cmd.Parameters.AddWithValue("$cost", ing.Cost);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        // Payments are numbered from 1 in list order and upserted on (sale_id, payment_number).
        // Unlike complements and inputs, there is no delete step before them.
        for (int index = 0; index < sale.Payments.Count; index++)
        {
            SalePayment payment = sale.Payments[index];
            await using SqliteCommand cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // On conflict every payment column is replaced, so a rerun leaves exactly the values
            // from the current payload for each position.
            cmd.CommandText = "INSERT INTO sale_payments(sale_id,payment_number,method_id,name,fiscal_code,amount) VALUES($sale,$number,$method,$name,$code,$amount) ON CONFLICT(sale_id,payment_number) DO UPDATE SET method_id=excluded.method_id,name=excluded.name,fiscal_code=excluded.fiscal_code,amount=excluded.amount";
            cmd.Parameters.AddWithValue("$sale", sale.Id);
            cmd.Parameters.AddWithValue("$number", index + 1);
            cmd.Parameters.AddWithValue("$method", payment.MethodId);
            cmd.Parameters.AddWithValue("$name", payment.Name);
            cmd.Parameters.AddWithValue("$code", payment.FiscalCode);
            cmd.Parameters.AddWithValue("$amount", payment.Amount);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Changes stock by a signed delta rather than setting it: with estoque 10, a quantity of -2
    /// leaves 8 and +3 leaves 13.
    /// </summary>
    static async Task AdjustProductStockAsync(SqliteConnection connection, SqliteTransaction transaction,
        int productId, decimal quantity)
    {
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // If no catalogo_produtos row has this id, the UPDATE matches nothing and completes
        // without error.
        cmd.CommandText = "UPDATE catalogo_produtos SET estoque=estoque+$quantity WHERE id=$id";
        cmd.Parameters.AddWithValue("$quantity", quantity);
        cmd.Parameters.AddWithValue("$id", productId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Upserts the single produto_fiscal row for a product inside the caller's transaction. On
    /// conflict every column is replaced, including atualizado_em, which is taken verbatim from the
    /// caller's updated string.
    /// </summary>
    static async Task SaveFiscalAsync(SqliteConnection connection, SqliteTransaction transaction,
        int productId, ProductFiscalData fiscal, string updated)
    {
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT INTO produto_fiscal(produto_id,codigo_interno,codigo_ean,unidade_sigla,unidade_tributavel_sigla,ncm_codigo,cest_codigo,cfop_codigo,origem_mercadoria,icms_configuracao_id,icms_regime,icms_cst,icms_csosn,icms_modalidade_bc,icms_aliquota_saida,icms_reducao_bc,icms_modalidade_bc_st,icms_aliquota_st,icms_mva,icms_reducao_bc_st,icms_aliquota_fcp,icms_aliquota_fcp_st,pis_situacao_tributaria,pis_tipo_aliquota,pis_aliquota,cofins_situacao_tributaria,cofins_tipo_aliquota,cofins_aliquota,ipi_cst,ipi_codigo_enquadramento,ipi_aliquota,codigo_beneficio_fiscal,informacao_adicional_fisco,regra_fiscal_id,regra_codigo,regra_nome,regra_crt,ibscbs_cst_codigo,ibscbs_cclasstrib_codigo,ibs_aliquota_uf,ibs_aliquota_municipio,cbs_aliquota_federal,ibs_reducao_aliquota_uf,ibs_reducao_aliquota_municipio,cbs_reducao_aliquota,ibs_aliquota_efetiva_uf,ibs_aliquota_efetiva_municipio,cbs_aliquota_efetiva,atualizado_em)
            VALUES($id,$internal,$ean,$unit,$taxUnit,$ncm,$cest,$cfop,$origin,$icmsId,$regime,$cst,$csosn,$baseMode,$icmsRate,$baseReduction,$stBaseMode,$stRate,$mva,$stReduction,$fcp,$fcpSt,$pisCst,$pisType,$pisRate,$cofinsCst,$cofinsType,$cofinsRate,$ipiCst,$ipiFrame,$ipiRate,$benefit,$additional,$ruleId,$ruleCode,$ruleName,$ruleCrt,$ibsCst,$ibsClass,$ibsState,$ibsCity,$cbs,$ibsStateReduction,$ibsCityReduction,$cbsReduction,$ibsStateEffective,$ibsCityEffective,$cbsEffective,$updated)
            ON CONFLICT(produto_id) DO UPDATE SET codigo_interno=excluded.codigo_interno,codigo_ean=excluded.codigo_ean,unidade_sigla=excluded.unidade_sigla,unidade_tributavel_sigla=excluded.unidade_tributavel_sigla,ncm_codigo=excluded.ncm_codigo,cest_codigo=excluded.cest_codigo,cfop_codigo=excluded.cfop_codigo,origem_mercadoria=excluded.origem_mercadoria,icms_configuracao_id=excluded.icms_configuracao_id,icms_regime=excluded.icms_regime,icms_cst=excluded.icms_cst,icms_csosn=excluded.icms_csosn,icms_modalidade_bc=excluded.icms_modalidade_bc,icms_aliquota_saida=excluded.icms_aliquota_saida,icms_reducao_bc=excluded.icms_reducao_bc,icms_modalidade_bc_st=excluded.icms_modalidade_bc_st,icms_aliquota_st=excluded.icms_aliquota_st,icms_mva=excluded.icms_mva,icms_reducao_bc_st=excluded.icms_reducao_bc_st,icms_aliquota_fcp=excluded.icms_aliquota_fcp,icms_aliquota_fcp_st=excluded.icms_aliquota_fcp_st,pis_situacao_tributaria=excluded.pis_situacao_tributaria,pis_tipo_aliquota=excluded.pis_tipo_aliquota,pis_aliquota=excluded.pis_aliquota,cofins_situacao_tributaria=excluded.cofins_situacao_tributaria,cofins_tipo_aliquota=excluded.cofins_tipo_aliquota,cofins_aliquota=excluded.cofins_aliquota,ipi_cst=excluded.ipi_cst,ipi_codigo_enquadramento=excluded.ipi_codigo_enquadramento,ipi_aliquota=excluded.ipi_aliquota,codigo_beneficio_fiscal=excluded.codigo_beneficio_fiscal,informacao_adicional_fisco=excluded.informacao_adicional_fisco,regra_fiscal_id=excluded.regra_fiscal_id,regra_codigo=excluded.regra_codigo,regra_nome=excluded.regra_nome,regra_crt=excluded.regra_crt,ibscbs_cst_codigo=excluded.ibscbs_cst_codigo,ibscbs_cclasstrib_codigo=excluded.ibscbs_cclasstrib_codigo,ibs_aliquota_uf=excluded.ibs_aliquota_uf,ibs_aliquota_municipio=excluded.ibs_aliquota_municipio,cbs_aliquota_federal=excluded.cbs_aliquota_federal,ibs_reducao_aliquota_uf=excluded.ibs_reducao_aliquota_uf,ibs_reducao_aliquota_municipio=excluded.ibs_reducao_aliquota_municipio,cbs_reducao_aliquota=excluded.cbs_reducao_aliquota,ibs_aliquota_efetiva_uf=excluded.ibs_aliquota_efetiva_uf,ibs_aliquota_efetiva_municipio=excluded.ibs_aliquota_efetiva_municipio,cbs_aliquota_efetiva=excluded.cbs_aliquota_efetiva,atualizado_em=excluded.atualizado_em
            """;
        // Each parameter name lines up with its position in the VALUES list above. Adding a column
        // means adding it to the column list, the VALUES list, the SET clause, a parameter here
        // and a field in ReadFiscal.
        cmd.Parameters.AddWithValue("$id", productId);
        cmd.Parameters.AddWithValue("$internal", fiscal.InternalCode);
        cmd.Parameters.AddWithValue("$ean", fiscal.Ean);
        cmd.Parameters.AddWithValue("$unit", fiscal.CommercialUnit);
        cmd.Parameters.AddWithValue("$taxUnit", fiscal.TaxUnit);
        cmd.Parameters.AddWithValue("$ncm", fiscal.Ncm);
        cmd.Parameters.AddWithValue("$cest", fiscal.Cest);
        cmd.Parameters.AddWithValue("$cfop", fiscal.Cfop);
        cmd.Parameters.AddWithValue("$origin", fiscal.Origin);
        cmd.Parameters.AddWithValue("$icmsId", fiscal.IcmsConfigurationId);
        cmd.Parameters.AddWithValue("$regime", fiscal.IcmsRegime);
        cmd.Parameters.AddWithValue("$cst", fiscal.IcmsCst);
        cmd.Parameters.AddWithValue("$csosn", fiscal.IcmsCsosn);
        cmd.Parameters.AddWithValue("$baseMode", fiscal.IcmsBaseMode);
        cmd.Parameters.AddWithValue("$icmsRate", fiscal.IcmsRate);
        cmd.Parameters.AddWithValue("$baseReduction", fiscal.IcmsBaseReduction);
        cmd.Parameters.AddWithValue("$stBaseMode", fiscal.IcmsStBaseMode);
        cmd.Parameters.AddWithValue("$stRate", fiscal.IcmsStRate);
        cmd.Parameters.AddWithValue("$mva", fiscal.IcmsMva);
        cmd.Parameters.AddWithValue("$stReduction", fiscal.IcmsStBaseReduction);
        cmd.Parameters.AddWithValue("$fcp", fiscal.FcpRate);
        cmd.Parameters.AddWithValue("$fcpSt", fiscal.FcpStRate);
        cmd.Parameters.AddWithValue("$pisCst", fiscal.PisCst);
        cmd.Parameters.AddWithValue("$pisType", fiscal.PisRateType);
        cmd.Parameters.AddWithValue("$pisRate", fiscal.PisRate);
        cmd.Parameters.AddWithValue("$cofinsCst", fiscal.CofinsCst);
        cmd.Parameters.AddWithValue("$cofinsType", fiscal.CofinsRateType);
        cmd.Parameters.AddWithValue("$cofinsRate", fiscal.CofinsRate);
        cmd.Parameters.AddWithValue("$ipiCst", fiscal.IpiCst);
        cmd.Parameters.AddWithValue("$ipiFrame", fiscal.IpiLegalFramework);
        cmd.Parameters.AddWithValue("$ipiRate", fiscal.IpiRate);
        cmd.Parameters.AddWithValue("$benefit", fiscal.TaxBenefitCode);
        cmd.Parameters.AddWithValue("$additional", fiscal.AdditionalTaxInformation);
        cmd.Parameters.AddWithValue("$ruleId", fiscal.TaxRuleId);
        cmd.Parameters.AddWithValue("$ruleCode", fiscal.TaxRuleCode);
        cmd.Parameters.AddWithValue("$ruleName", fiscal.TaxRuleName);
        cmd.Parameters.AddWithValue("$ruleCrt", fiscal.TaxRuleCrt);
        cmd.Parameters.AddWithValue("$ibsCst", fiscal.IbsCbsCst);
        cmd.Parameters.AddWithValue("$ibsClass", fiscal.IbsCbsTaxClass);
        cmd.Parameters.AddWithValue("$ibsState", fiscal.IbsStateRate);
        cmd.Parameters.AddWithValue("$ibsCity", fiscal.IbsCityRate);
        cmd.Parameters.AddWithValue("$cbs", fiscal.CbsFederalRate);
        cmd.Parameters.AddWithValue("$ibsStateReduction", fiscal.IbsStateRateReduction);
        cmd.Parameters.AddWithValue("$ibsCityReduction", fiscal.IbsCityRateReduction);
        cmd.Parameters.AddWithValue("$cbsReduction", fiscal.CbsRateReduction);
        cmd.Parameters.AddWithValue("$ibsStateEffective", fiscal.IbsStateEffectiveRate);
        cmd.Parameters.AddWithValue("$ibsCityEffective", fiscal.IbsCityEffectiveRate);
        cmd.Parameters.AddWithValue("$cbsEffective", fiscal.CbsEffectiveRate);
        cmd.Parameters.AddWithValue("$updated", updated);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Mirrors SaveFiscalAsync column for column, reading by name so the SELECT may list columns in
    /// any order. Every column must be in the result set, or GetOrdinal throws.
    /// </summary>
    static ProductFiscalData ReadFiscal(SqliteDataReader reader) => new()
    {
        InternalCode = reader.GetString(reader.GetOrdinal("codigo_interno")),
        Ean = reader.GetString(reader.GetOrdinal("codigo_ean")),
        CommercialUnit = reader.GetString(reader.GetOrdinal("unidade_sigla")),
        TaxUnit = reader.GetString(reader.GetOrdinal("unidade_tributavel_sigla")),
        Ncm = reader.GetString(reader.GetOrdinal("ncm_codigo")),
        Cest = reader.GetString(reader.GetOrdinal("cest_codigo")),
        Cfop = reader.GetString(reader.GetOrdinal("cfop_codigo")),
        Origin = reader.GetString(reader.GetOrdinal("origem_mercadoria")),
        IcmsConfigurationId = reader.GetString(reader.GetOrdinal("icms_configuracao_id")),
        IcmsRegime = reader.GetString(reader.GetOrdinal("icms_regime")),
        IcmsCst = reader.GetString(reader.GetOrdinal("icms_cst")),
        IcmsCsosn = reader.GetString(reader.GetOrdinal("icms_csosn")),
        IcmsBaseMode = reader.GetString(reader.GetOrdinal("icms_modalidade_bc")),
        IcmsRate = reader.GetString(reader.GetOrdinal("icms_aliquota_saida")),
        IcmsBaseReduction = reader.GetString(reader.GetOrdinal("icms_reducao_bc")),
        IcmsStBaseMode = reader.GetString(reader.GetOrdinal("icms_modalidade_bc_st")),
        IcmsStRate = reader.GetString(reader.GetOrdinal("icms_aliquota_st")),
        IcmsMva = reader.GetString(reader.GetOrdinal("icms_mva")),
        IcmsStBaseReduction = reader.GetString(reader.GetOrdinal("icms_reducao_bc_st")),
        FcpRate = reader.GetString(reader.GetOrdinal("icms_aliquota_fcp")),
        FcpStRate = reader.GetString(reader.GetOrdinal("icms_aliquota_fcp_st")),
        PisCst = reader.GetString(reader.GetOrdinal("pis_situacao_tributaria")),
        PisRateType = reader.GetString(reader.GetOrdinal("pis_tipo_aliquota")),
        PisRate = reader.GetString(reader.GetOrdinal("pis_aliquota")),
        CofinsCst = reader.GetString(reader.GetOrdinal("cofins_situacao_tributaria")),
        CofinsRateType = reader.GetString(reader.GetOrdinal("cofins_tipo_aliquota")),
        CofinsRate = reader.GetString(reader.GetOrdinal("cofins_aliquota")),
        IpiCst = reader.GetString(reader.GetOrdinal("ipi_cst")),
        IpiLegalFramework = reader.GetString(reader.GetOrdinal("ipi_codigo_enquadramento")),
        IpiRate = reader.GetString(reader.GetOrdinal("ipi_aliquota")),
        TaxBenefitCode = reader.GetString(reader.GetOrdinal("codigo_beneficio_fiscal")),
        AdditionalTaxInformation = reader.GetString(reader.GetOrdinal("informacao_adicional_fisco")),
        TaxRuleId = reader.GetString(reader.GetOrdinal("regra_fiscal_id")),
        TaxRuleCode = reader.GetString(reader.GetOrdinal("regra_codigo")),
        TaxRuleName = reader.GetString(reader.GetOrdinal("regra_nome")),
        TaxRuleCrt = reader.GetString(reader.GetOrdinal("regra_crt")),
        IbsCbsCst = reader.GetString(reader.GetOrdinal("ibscbs_cst_codigo")),
        IbsCbsTaxClass = reader.GetString(reader.GetOrdinal("ibscbs_cclasstrib_codigo")),
        IbsStateRate = reader.GetString(reader.GetOrdinal("ibs_aliquota_uf")),
        IbsCityRate = reader.GetString(reader.GetOrdinal("ibs_aliquota_municipio")),
        CbsFederalRate = reader.GetString(reader.GetOrdinal("cbs_aliquota_federal")),
        IbsStateRateReduction = reader.GetString(reader.GetOrdinal("ibs_reducao_aliquota_uf")),
        IbsCityRateReduction = reader.GetString(reader.GetOrdinal("ibs_reducao_aliquota_municipio")),
        CbsRateReduction = reader.GetString(reader.GetOrdinal("cbs_reducao_aliquota")),
        IbsStateEffectiveRate = reader.GetString(reader.GetOrdinal("ibs_aliquota_efetiva_uf")),
        IbsCityEffectiveRate = reader.GetString(reader.GetOrdinal("ibs_aliquota_efetiva_municipio")),
        CbsEffectiveRate = reader.GetString(reader.GetOrdinal("cbs_aliquota_efetiva")),
    };

    /// <summary>
    /// Returns null for a SQL NULL. Otherwise it parses the text with DateTimeOffset.Parse, which
    /// accepts the "O" strings written elsewhere in this class, such as
    /// "2000-01-01T00:00:00.0000000+00:00".
    /// </summary>
    static DateTimeOffset? Date(SqliteDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : DateTimeOffset.Parse(reader.GetString(ordinal));
    }

    static async Task EnsureColumnAsync(SqliteConnection connection, string table, string column, string definition)
    {
        await using SqliteCommand check = connection.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table})";
        await using SqliteDataReader reader = await check.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        await reader.DisposeAsync();
        await using SqliteCommand alter = connection.CreateCommand();
        // The definition text follows the column name verbatim and must be valid for SQLite ADD
        // COLUMN, so a NOT NULL column needs a default value there.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        await alter.ExecuteNonQueryAsync();
    }
}
