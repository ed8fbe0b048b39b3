/*
 * Reads and writes point-of-sale data in the local SQL store: cash operations and sales are loaded
 * from JSON payload columns, sale item fiscal data is filled in or refreshed from the product
 * catalog, and fiscal documents are reserved, claimed for transmission and read back. Each public
 * method opens its own connection through OpenAsync and disposes it before returning, so no
 * connection or command is shared between calls. Fiscal numbering keeps one counter per key from
 * DocumentKey in the state table, and advances it inside the same serializable transaction that
 * inserts the document row. A newly reserved document gets a status that
 * TryBeginFiscalTransmissionAsync accepts, so it can be claimed next.
 */
namespace FenviBex.Data;

using System.Security.Cryptography;
using System.Text.Json;
using FenviBex.Models;

public sealed partial class PdvStore
{
    /// <summary>
    /// Returns the cash operations of one session, newest first, by deserializing each payload with
    /// the shared SettingsStore.Json options. A row whose JSON deserializes to null is skipped. An
    /// unknown session gives an empty list.
    /// </summary>
    public async Task<List<CashOperationRecord>> ReadCashOperationsAsync(string sessionId)
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT payload FROM cash_operations WHERE session_id=$session ORDER BY created_at DESC";
        cmd.Parameters.AddWithValue("$session", sessionId);
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<CashOperationRecord>();
        while (await reader.ReadAsync())
            if (JsonSerializer.Deserialize<CashOperationRecord>(reader.GetString(0), SettingsStore.Json) is { } x) list.Add(x);
        return list;
    }

    /// <summary>
    /// Finds operations through their session's terminal, so operations whose session row is
    /// missing from cash_sessions are not returned.
    /// </summary>
    public async Task<List<CashOperationRecord>> ReadCashOperationsByTerminalAsync(string terminalId, int limit = 500)
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT o.payload FROM cash_operations o JOIN cash_sessions s ON s.id=o.session_id WHERE s.terminal_id=$terminal ORDER BY o.created_at DESC LIMIT $limit";
        cmd.Parameters.AddWithValue("$terminal", terminalId);
        // The row cap is clamped to 1..2000, so a limit of 0 returns at most one row and 5000
        // returns at most 2000.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 2000));
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<CashOperationRecord>();
        while (await reader.ReadAsync())
            if (JsonSerializer.Deserialize<CashOperationRecord>(reader.GetString(0), SettingsStore.Json) is { } x) list.Add(x);
        return list;
    }

    /// <summary>
    /// The sale JSON is the base record, but status and cancellation come from their own columns.
    /// They can change after the sale is written without the payload being rewritten.
    /// </summary>
    public async Task<List<SaleSnapshot>> ReadSalesAsync()
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT payload,status,cancelled_at,cancellation_reason FROM sales ORDER BY created_at DESC";
        await using var reader = await cmd.ExecuteReaderAsync();
        var sales = new List<SaleSnapshot>();
        // Each deserialized sale is rebuilt by CloneSaleState with the column values, so a stale
        // Status or CancelledAt inside the payload never reaches the caller.
        while (await reader.ReadAsync())
            if (JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(0), SettingsStore.Json) is { } sale)
                sales.Add(CloneSaleState(sale, reader.GetString(1),
                    reader.IsDBNull(2) ? null : DateTimeOffset.Parse(reader.GetString(2)),
                    reader.GetString(3)));
        return sales;
    }

    /// <summary>
    /// Builds a new snapshot that copies every listed property and takes status and cancellation
    /// from the arguments. A property added to SaleSnapshot but not listed here is left at its
    /// default in the copy. List and object properties such as Items and Payments are assigned by
    /// reference, so the copy shares them with the source.
    /// </summary>
    private static SaleSnapshot CloneSaleState(
        SaleSnapshot sale,
        string status,
        DateTimeOffset? cancelledAt,
        string reason) => new()
    {
        Id = sale.Id, Origin = sale.Origin, DeliveryChannel = sale.DeliveryChannel,
        DeliveryOrderNumber = sale.DeliveryOrderNumber, TableAttendanceId = sale.TableAttendanceId,
        TableClosingId = sale.TableClosingId, QuotationId = sale.QuotationId,
        SellerId = sale.SellerId, SellerName = sale.SellerName,
        ServiceChargePercentage = sale.ServiceChargePercentage,
        ServiceChargeBase = sale.ServiceChargeBase,
        ServiceChargeAmount = sale.ServiceChargeAmount, SurchargeAmount = sale.SurchargeAmount,
        TerminalNumber = sale.TerminalNumber, CashSessionId = sale.CashSessionId,
        OperatorId = sale.OperatorId, Operator = sale.Operator, FiscalStatus = sale.FiscalStatus,
        NatureOperation = sale.NatureOperation, Note = sale.Note,
        DocumentType = sale.DocumentType, RequestNfe = sale.RequestNfe, DocumentName = sale.DocumentName, DocumentModel = sale.DocumentModel, Series = sale.Series,
        Payments = sale.Payments, CreditDueDate = sale.CreditDueDate,
        SaleNumber = sale.SaleNumber, Date = sale.Date, PaymentMethod = sale.PaymentMethod,
        Items = sale.Items, Customer = sale.Customer, Subtotal = sale.Subtotal,
        Discount = sale.Discount, Total = sale.Total, CashReceived = sale.CashReceived,
        Change = sale.Change, Status = status, CancelledAt = cancelledAt,
        CancellationReason = reason
    };

    /// <summary>
    /// Same copy as CloneSaleState, but it keeps the source's status and cancellation and takes a
    /// new item list. Both copies must be kept in step when SaleSnapshot gains a property.
    /// </summary>
    private static SaleSnapshot CloneSaleWithItems(
        SaleSnapshot sale,
        List<SaleSnapshotItem> items) => new()
    {
        Id = sale.Id, Origin = sale.Origin, DeliveryChannel = sale.DeliveryChannel,
        DeliveryOrderNumber = sale.DeliveryOrderNumber, TableAttendanceId = sale.TableAttendanceId,
        TableClosingId = sale.TableClosingId, QuotationId = sale.QuotationId,
        SellerId = sale.SellerId, SellerName = sale.SellerName,
        ServiceChargePercentage = sale.ServiceChargePercentage,
        ServiceChargeBase = sale.ServiceChargeBase,
        ServiceChargeAmount = sale.ServiceChargeAmount, SurchargeAmount = sale.SurchargeAmount,
        TerminalNumber = sale.TerminalNumber, CashSessionId = sale.CashSessionId,
        OperatorId = sale.OperatorId, Operator = sale.Operator, FiscalStatus = sale.FiscalStatus,
        NatureOperation = sale.NatureOperation, Note = sale.Note,
        DocumentType = sale.DocumentType, RequestNfe = sale.RequestNfe, DocumentName = sale.DocumentName, DocumentModel = sale.DocumentModel, Series = sale.Series,
        Payments = sale.Payments, CreditDueDate = sale.CreditDueDate,
        SaleNumber = sale.SaleNumber, Date = sale.Date, PaymentMethod = sale.PaymentMethod,
        Items = items, Customer = sale.Customer, Subtotal = sale.Subtotal,
        Discount = sale.Discount, Total = sale.Total, CashReceived = sale.CashReceived,
        Change = sale.Change, Status = sale.Status, CancelledAt = sale.CancelledAt,
        CancellationReason = sale.CancellationReason
    };

    /// <summary>
    /// Fills in catalog fiscal data only for items missing an internal code or NCM. If every item
    /// already has both, the same instance is returned and the catalog is never read.
    /// </summary>
    public async Task<SaleSnapshot> HydrateSaleFiscalAsync(SaleSnapshot sale)
    {
        if (sale.Items.All(x =>
                !String.IsNullOrWhiteSpace(x.EffectiveFiscal.InternalCode) &&
                !String.IsNullOrWhiteSpace(x.EffectiveFiscal.Ncm)))
            return sale;
        var catalog = await ReadCatalogAsync();
        // ToDictionary throws if the catalog holds two products with the same Id.
        var products = catalog.Products.ToDictionary(x => x.Id);
        return CloneSaleWithItems(sale, sale.Items.Select(item =>
        {
            var current = item.EffectiveFiscal;
            // Items that already have both values keep their own fiscal data here; only incomplete
            // items are replaced.
            if (!String.IsNullOrWhiteSpace(current.InternalCode) &&
                !String.IsNullOrWhiteSpace(current.Ncm))
                return item;
            // An item whose product is no longer in the catalog is returned unchanged, even if its
            // fiscal data is still incomplete.
            if (!products.TryGetValue(item.ProductId, out var product)) return item;
            var fiscal = product.EffectiveFiscal;
            // Fiscal and FiscalJson are both set from the same catalog object, so the object and
            // its serialized form agree.
            return new SaleSnapshotItem
            {
                ProductId = item.ProductId,
                Name = item.Name,
                Ean = item.Ean,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Total = item.Total,
                ItemDiscount = item.ItemDiscount,
                ComboProductId = item.ComboProductId,
                ComboInstanceId = item.ComboInstanceId,
                ComboName = item.ComboName,
                Cancelled = item.Cancelled,
                Fiscal = fiscal,
                FiscalJson = fiscal.ToJson(),
                Complements = item.Complements,
                Inputs = item.Inputs
            };
        }).ToList());
    }

    /// <summary>
    /// Unlike HydrateSaleFiscalAsync, this replaces the fiscal data of every item whose product is
    /// in the catalog, complete or not. The result is always a new snapshot.
    /// </summary>
    public async Task<SaleSnapshot> RefreshSaleFiscalAsync(SaleSnapshot sale)
    {
        var catalog = await ReadCatalogAsync();
        var products = catalog.Products.ToDictionary(x => x.Id);
        return CloneSaleWithItems(sale, sale.Items.Select(item =>
        {
            if (!products.TryGetValue(item.ProductId, out var product)) return item;
            var fiscal = product.EffectiveFiscal;
            return new SaleSnapshotItem
            {
                ProductId = item.ProductId, Name = item.Name, Ean = item.Ean, Quantity = item.Quantity,
                UnitPrice = item.UnitPrice, Total = item.Total, ItemDiscount = item.ItemDiscount,
                ComboProductId = item.ComboProductId, ComboInstanceId = item.ComboInstanceId,
                ComboName = item.ComboName, Cancelled = item.Cancelled, Fiscal = fiscal,
                FiscalJson = fiscal.ToJson(), Complements = item.Complements, Inputs = item.Inputs
            };
        }).ToList());
    }

    /// <summary>
    /// Tells whether any product in the sale had its fiscal row updated after the given moment. A
    /// sale with no items returns false without opening a connection.
    /// </summary>
    public async Task<bool> HasNewerProductFiscalAsync(SaleSnapshot sale, DateTimeOffset since)
    {
        var ids = sale.Items.Select(x => x.ProductId).Distinct().ToList();
        if (ids.Count == 0) return false;
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        // Builds one placeholder per distinct product, so three ids give "$id0,$id1,$id2" inside
        // the IN list.
        var parameters = ids.Select((_, index) => "$id" + index).ToList();
        cmd.CommandText = "SELECT atualizado_em FROM produto_fiscal WHERE produto_id IN (" +
                          string.Join(',', parameters) + ")";
        for (var index = 0; index < ids.Count; index++)
            cmd.Parameters.AddWithValue(parameters[index], ids[index]);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            if (DateTimeOffset.TryParse(reader.GetString(0), out var updated) && updated > since)
                return true;
        return false;
    }

    /// <summary>
    /// Reserves the next number for a sale's fiscal document and stores the document row in one
    /// serializable transaction. It throws for an unsupported mode, for contingency on any type
    /// other than nfce, and when the sale already has an attempt of the same type and mode.
    /// </summary>
    public async Task<FiscalDocument> ReserveFiscalDocumentAsync(
        string saleId,
        DocumentSequence document,
        string emissionMode,
        string relatedDocumentId = "")
    {
        if (!Fiscal.FiscalEmissionMode.IsSupportedLocal(emissionMode))
            throw new ArgumentOutOfRangeException(nameof(emissionMode));
        if (document.Key != "nfce" &&
            emissionMode == "contingencia")
            throw new InvalidOperationException(
                "Contingência está disponível somente para NFC-e.");
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id FROM fiscal_documents WHERE sale_id=$sale AND document_type=$type AND emission_mode=$mode";
        cmd.Parameters.AddWithValue("$sale", saleId);
        cmd.Parameters.AddWithValue("$type", document.Key);
        cmd.Parameters.AddWithValue("$mode", emissionMode);
        // A found id means an attempt exists for this sale, type and mode; a different mode for
        // the same sale is still allowed.
        if (await cmd.ExecuteScalarAsync() is string) throw new InvalidOperationException(
            $"Esta venda já possui uma tentativa {(Fiscal.FiscalEmissionMode.IsNormal(emissionMode) ? "normal" : "em contingência")}.");
        var key = DocumentKey(document.Key, document.Series);
        // A primeira tentativa normal leva o número com que a venda foi gravada, se for da mesma série.
        cmd.CommandText = "SELECT payload FROM sales WHERE id=$sale";
        var sale = await cmd.ExecuteScalarAsync() is string payload ? JsonSerializer.Deserialize<SaleSnapshot>(payload, SettingsStore.Json) : null;
        cmd.Parameters.Clear();
        cmd.CommandText = "SELECT value FROM state WHERE key=$key";
        cmd.Parameters.AddWithValue("$key", key);
        var saved = await cmd.ExecuteScalarAsync() as string;
        // The stored counter wins unless the sequence's NextNumber is higher: saved "42" with
        // NextNumber 40 gives 42, and with no saved value NextNumber is used.
        var number = saved is null ? document.NextNumber : Math.Max(int.Parse(saved), document.NextNumber);
        // This applies only in "normal" mode and only when the sale's own type and series map to
        // the same key. Then number is the sale number even if it is below the counter.
        if (emissionMode == "normal" && sale is not null && DocumentKey(sale.DocumentType, sale.Series) == key) number = sale.SaleNumber;
        // A first use of a key creates its counter row here so the UPDATE further down has a row
        // to change.
        if (saved is null)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO state(key,value) VALUES($key,$value)";
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$value", number.ToString());
            await cmd.ExecuteNonQueryAsync();
        }
        var fiscal = new FiscalDocument
        {
            SaleId = saleId, DocumentType = document.Key, Series = document.Series,
            Number = number, NumericCode = RandomNumberGenerator.GetInt32(1, 100000000),
            EmissionTime = DateTimeOffset.Now,
            EmissionMode = emissionMode,
            EmissionType = emissionMode == "contingencia"
                ? 9
                : 1,
            Status = emissionMode == "contingencia"
                ? "contingencia_gerada" : "preparada",
            RelatedDocumentId = relatedDocumentId
        };
        cmd.Parameters.Clear();
        cmd.CommandText = "INSERT INTO fiscal_documents(id,sale_id,document_type,series,number,numeric_code,emission_time,emission_mode,emission_type,status,related_document_id,created_at) VALUES($id,$sale,$type,$series,$number,$numeric,$emission,$mode,$emissionType,$status,$related,$created)";
        cmd.Parameters.AddWithValue("$id", fiscal.Id);
        cmd.Parameters.AddWithValue("$sale", fiscal.SaleId);
        cmd.Parameters.AddWithValue("$type", fiscal.DocumentType);
        cmd.Parameters.AddWithValue("$series", fiscal.Series);
        cmd.Parameters.AddWithValue("$number", fiscal.Number);
        cmd.Parameters.AddWithValue("$numeric", fiscal.NumericCode);
        // Times are stored as round-trip "O" strings, which ReadFiscalDocumentsAsync parses back.
        cmd.Parameters.AddWithValue("$emission", fiscal.EmissionTime.Value.ToString("O"));
        cmd.Parameters.AddWithValue("$mode", fiscal.EmissionMode);
        cmd.Parameters.AddWithValue("$emissionType", fiscal.EmissionType);
        cmd.Parameters.AddWithValue("$status", fiscal.Status);
        cmd.Parameters.AddWithValue("$related", fiscal.RelatedDocumentId);
        cmd.Parameters.AddWithValue("$created", fiscal.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        cmd.Parameters.Clear();
        cmd.CommandText = "UPDATE state SET value=$next WHERE key=$key";
        // The counter never moves backwards. With saved 42 and number 43 it becomes 44, but when a
        // normal attempt reused sale number 17 it stays 42 because max(18, 42) is 42.
        cmd.Parameters.AddWithValue("$next", Math.Max(number + 1, saved is null ? 0 : int.Parse(saved)).ToString());
        cmd.Parameters.AddWithValue("$key", key);
        await cmd.ExecuteNonQueryAsync();
        await tx.CommitAsync();
        return fiscal;
    }

    /// <summary>
    /// Claims a document for sending by moving it to "transmitindo" in a single conditional update,
    /// and bumps its attempt count. It returns true only when exactly one row changed. A missing
    /// id, or a document already "transmitindo" or in any status outside the listed ones, returns
    /// false and nothing changes.
    /// </summary>
    public async Task<bool> TryBeginFiscalTransmissionAsync(string documentId)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        var now = DateTimeOffset.UtcNow;
        // All time columns get the same UTC instant, so processing start, last attempt and update
        // time match for one claim.
        cmd.CommandText = "UPDATE fiscal_documents SET status='transmitindo',processing_started_at=$now,last_attempt_at=$now,\n"+
            "attempt_count=attempt_count+1,updated_at=$now\n"+
            "WHERE id=$id AND status IN ('preparada','rejeitada','erro','contingencia_gerada','contingencia_pendente_envio','contingencia_rejeitada')";
        cmd.Parameters.AddWithValue("$id", documentId);
        cmd.Parameters.AddWithValue("$now", now.ToString("O"));
        var changed = await cmd.ExecuteNonQueryAsync();
        var acquired = changed == 1;
        await tx.CommitAsync();
        return acquired;
    }

    public async Task<List<FiscalDocument>> ReadFiscalDocumentsAsync()
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        // SELECT * is safe here because every column is looked up by name with GetOrdinal, not by
        // position.
        cmd.CommandText = "SELECT * FROM fiscal_documents ORDER BY created_at DESC";
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FiscalDocument>();
        while (await r.ReadAsync()) list.Add(new FiscalDocument
        {
            Id = r.GetString(r.GetOrdinal("id")), SaleId = r.GetString(r.GetOrdinal("sale_id")),
            DocumentType = r.GetString(r.GetOrdinal("document_type")), Series = r.GetInt32(r.GetOrdinal("series")),
            Number = r.GetInt32(r.GetOrdinal("number")), NumericCode = r.GetInt32(r.GetOrdinal("numeric_code")),
            EmissionTime = Date(r, "emission_time"), EmissionMode = r.GetString(r.GetOrdinal("emission_mode")),
            EmissionType = r.GetInt32(r.GetOrdinal("emission_type")), Status = r.GetString(r.GetOrdinal("status")),
            RelatedDocumentId = r.GetString(r.GetOrdinal("related_document_id")),
            AccessKey = r.GetString(r.GetOrdinal("access_key")), Protocol = r.GetString(r.GetOrdinal("protocol")),
            XmlPath = r.GetString(r.GetOrdinal("xml_path")), SignedXmlPath = r.GetString(r.GetOrdinal("signed_xml_path")),
            XmlHash = r.GetString(r.GetOrdinal("xml_hash")), ErrorCode = r.GetString(r.GetOrdinal("error_code")),
            ErrorMessage = r.GetString(r.GetOrdinal("error_message")),
            CancellationJustification = r.GetString(r.GetOrdinal("cancellation_justification")),
            BatchId = r.GetString(r.GetOrdinal("batch_id")), Receipt = r.GetString(r.GetOrdinal("receipt")),
            ContingencyReason = r.GetString(r.GetOrdinal("contingency_reason")),
            ContingencyAt = Date(r, "contingency_at"), AuthorizationAt = Date(r, "authorization_at"),
            ProcessingStartedAt = Date(r, "processing_started_at"), LastAttemptAt = Date(r, "last_attempt_at"),
            AttemptCount = r.GetInt32(r.GetOrdinal("attempt_count")),
            CreatedAt = DateTimeOffset.Parse(r.GetString(r.GetOrdinal("created_at"))), UpdatedAt = Date(r, "updated_at")
        });
        return list;
    }

    /// <summary>
    /// Loads every fiscal document and filters in memory; it returns null when no document has the
    /// id.
    /// </summary>
    public async Task<FiscalDocument?> ReadFiscalDocumentAsync(string id)
        => (await ReadFiscalDocumentsAsync()).FirstOrDefault(x => x.Id == id);
}
