/*
 * Stores fiscal document state, correction drafts, attempt logs, email attempts and fiscal events
 * in the local SQLite database. It also queues archive entries in fiscal_sync_queue when a
 * document becomes "autorizada" or a cancellation or void event is homologated. Each public method
 * opens its own connection through OpenAsync. The two methods that may queue an entry write their
 * row and the queue row in one transaction, so both are kept or neither is. EnqueueFiscalAsync
 * upserts by id, so handling the same document or event again replaces its queued entry instead of
 * adding another. MigrateLegacyRuntimeAsync copies a separate legacy database once, guarded by a
 * state marker, then reapplies a stored catalog and normalizes sales.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using FenviBex.Fiscal;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Overwrites every mutable column of one fiscal_documents row, matched by id, and may queue an
    /// archive entry inside the same transaction. updated_at is always set to the current UTC time.
    /// </summary>
    public async Task UpdateFiscalDocumentAsync(FiscalDocument fiscal)
    {
        using var c = await OpenAsync();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // sale_id, document_type, series, number and created_at are not in the SET list, so this
        // method cannot change them.
        cmd.CommandText = "UPDATE fiscal_documents SET status=$status,access_key=$key,protocol=$protocol,\nxml_path=$path,signed_xml_path=$signedPath,xml_hash=$hash,error_code=$code,error_message=$message,\ncancellation_justification=$justification,numeric_code=$numeric,\nemission_time=$emission,emission_mode=$emissionMode,emission_type=$emissionType,batch_id=$batch,receipt=$receipt,\ncontingency_reason=$contingencyReason,contingency_at=$contingencyAt,authorization_at=$authorizationAt,\nprocessing_started_at=$processingAt,last_attempt_at=$lastAttempt,attempt_count=$attemptCount,\nupdated_at=$updated WHERE id=$id";
        cmd.Parameters.AddWithValue("$status", fiscal.Status);
        cmd.Parameters.AddWithValue("$key", fiscal.AccessKey);
        cmd.Parameters.AddWithValue("$protocol", fiscal.Protocol);
        cmd.Parameters.AddWithValue("$path", fiscal.XmlPath);
        cmd.Parameters.AddWithValue("$signedPath", fiscal.SignedXmlPath);
        cmd.Parameters.AddWithValue("$hash", fiscal.XmlHash);
        cmd.Parameters.AddWithValue("$code", fiscal.ErrorCode);
        cmd.Parameters.AddWithValue("$message", fiscal.ErrorMessage);
        cmd.Parameters.AddWithValue("$justification", fiscal.CancellationJustification);
        cmd.Parameters.AddWithValue("$numeric", fiscal.NumericCode);
        // Nullable timestamps are stored as round-trip "O" strings, or as NULL when absent. The
        // other time columns below follow the same rule.
        cmd.Parameters.AddWithValue("$emission", fiscal.EmissionTime is { } emission ? emission.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$emissionMode", fiscal.EmissionMode);
        cmd.Parameters.AddWithValue("$emissionType", fiscal.EmissionType);
        cmd.Parameters.AddWithValue("$batch", fiscal.BatchId);
        cmd.Parameters.AddWithValue("$receipt", fiscal.Receipt);
        cmd.Parameters.AddWithValue("$contingencyReason", fiscal.ContingencyReason);
        cmd.Parameters.AddWithValue("$contingencyAt", fiscal.ContingencyAt is { } contingencyAt ? contingencyAt.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$authorizationAt", fiscal.AuthorizationAt is { } authorizationAt ? authorizationAt.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$processingAt", fiscal.ProcessingStartedAt is { } processingAt ? processingAt.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$lastAttempt", fiscal.LastAttemptAt is { } lastAttempt ? lastAttempt.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$attemptCount", fiscal.AttemptCount);
        cmd.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", fiscal.Id);
        // Anything other than exactly one affected row throws before CommitAsync. Disposing the
        // uncommitted transaction then discards the update.
        if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Documento fiscal não encontrado.");
        // The resolved path, not the raw XmlPath, is used both for the existence check and as the
        // xml_path of the queue row.
        var fiscalXmlPath = ResolveFiscalXmlPath(fiscal.XmlPath);
        // Only authorized documents whose XML file exists on disk queue an archive entry. Any
        // other status, or a missing file, just commits the update.
        if (fiscal.Status == "autorizada" && !string.IsNullOrWhiteSpace(fiscalXmlPath) && File.Exists(fiscalXmlPath))
        {
            // A stored hash is reused in lower case. When it is blank, the file is hashed with
            // SHA-256 and written as 64 lower-case hex characters.
            var hash = fiscal.XmlHash.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(hash))
            {
                await using var stream = File.OpenRead(fiscalXmlPath);
                var data = await SHA256.HashDataAsync(stream);
                hash = Convert.ToHexString(data).ToLowerInvariant();
            }
            // The queue id is stable per document: id "abc" gives "document-abc". Updating the
            // same authorized document again therefore upserts one queue row instead of adding a
            // second.
            var archiveId = "document-" + fiscal.Id;
            // The payload's id is left empty. Model is "55" when DocumentType is "nfe" and "65"
            // for any other type, and the mode goes through FiscalEmissionMode.ForArchive.
            var archivePayload = System.Text.Json.JsonSerializer.Serialize(new { id = "", archiveId, fiscalDocumentId = fiscal.Id, saleId = fiscal.SaleId, documentType = fiscal.DocumentType, model = fiscal.DocumentType == "nfe" ? "55" : "65", series = fiscal.Series, number = fiscal.Number, kind = "authorization", mode = FiscalEmissionMode.ForArchive(fiscal.EmissionMode), xmlHash = hash }, SettingsStore.Json);
            // Document archives pass a null event id, which EnqueueFiscalAsync stores as NULL.
            await EnqueueFiscalAsync(c, tx, archiveId, fiscal.Id, null, "authorization", fiscalXmlPath, hash, archivePayload);
        }
        await tx.CommitAsync();
    }
    /// <summary>
    /// UpdatedAt is stamped before serializing, so the JSON payload and the updated_at column carry
    /// the same instant. Each document holds at most one draft, and saving again replaces it.
    /// </summary>
    public async Task SaveFiscalCorrectionAsync(FiscalCorrectionDraft draft)
    {
        draft.UpdatedAt = DateTimeOffset.UtcNow;
        using var c = await OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO fiscal_corrections(fiscal_document_id,payload,updated_at) VALUES($id,$payload,$updated) ON CONFLICT(fiscal_document_id) DO UPDATE SET payload=excluded.payload,updated_at=excluded.updated_at";
        cmd.Parameters.AddWithValue("$id", draft.FiscalDocumentId);
        cmd.Parameters.AddWithValue("$payload", System.Text.Json.JsonSerializer.Serialize(draft, SettingsStore.Json));
        cmd.Parameters.AddWithValue("$updated", draft.UpdatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Returns null when the document has no saved draft. Otherwise it deserializes the stored JSON
    /// with the same options used to save it.
    /// </summary>
    public async Task<FiscalCorrectionDraft?> ReadFiscalCorrectionAsync(string fiscalDocumentId)
    {
        using var c = await OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT payload FROM fiscal_corrections WHERE fiscal_document_id=$id";
        cmd.Parameters.AddWithValue("$id", fiscalDocumentId);
        var payload = await cmd.ExecuteScalarAsync() as string;
        return payload is null ? null : System.Text.Json.JsonSerializer.Deserialize<FiscalCorrectionDraft>(payload, SettingsStore.Json);
    }
    /// <summary>
    /// Appends a snapshot of the document's current status, error, key, protocol and path as a new
    /// attempt row. Id and CreatedAt are not set here, so they keep FiscalAttempt's own initial
    /// values.
    /// </summary>
    public async Task SaveFiscalAttemptAsync(FiscalDocument fiscal)
    {
        var attempt = new FiscalAttempt
        {
            FiscalDocumentId = fiscal.Id,
            Status = fiscal.Status,
            ErrorCode = fiscal.ErrorCode,
            ErrorMessage = fiscal.ErrorMessage,
            AccessKey = fiscal.AccessKey,
            Protocol = fiscal.Protocol,
            XmlPath = fiscal.XmlPath
        };
        using var c = await OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO fiscal_attempts(id,fiscal_document_id,status,error_code,error_message,access_key,protocol,xml_path,created_at) VALUES($id,$fiscal,$status,$code,$message,$key,$protocol,$path,$created)";
        cmd.Parameters.AddWithValue("$id", attempt.Id);
        cmd.Parameters.AddWithValue("$fiscal", attempt.FiscalDocumentId);
        cmd.Parameters.AddWithValue("$status", attempt.Status);
        cmd.Parameters.AddWithValue("$code", attempt.ErrorCode);
        cmd.Parameters.AddWithValue("$message", attempt.ErrorMessage);
        cmd.Parameters.AddWithValue("$key", attempt.AccessKey);
        cmd.Parameters.AddWithValue("$protocol", attempt.Protocol);
        cmd.Parameters.AddWithValue("$path", attempt.XmlPath);
        cmd.Parameters.AddWithValue("$created", attempt.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Append-only: each call inserts a new row, so a document accumulates one row per email
    /// attempt.
    /// </summary>
    public async Task SaveFiscalEmailAttemptAsync(FiscalEmailAttempt attempt)
    {
        using var c = await OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO fiscal_email_attempts(id,fiscal_document_id,recipient,status,error,created_at) VALUES($id,$document,$recipient,$status,$error,$created)";
        cmd.Parameters.AddWithValue("$id", attempt.Id);
        cmd.Parameters.AddWithValue("$document", attempt.FiscalDocumentId);
        cmd.Parameters.AddWithValue("$recipient", attempt.Recipient);
        cmd.Parameters.AddWithValue("$status", attempt.Status);
        cmd.Parameters.AddWithValue("$error", attempt.Error);
        cmd.Parameters.AddWithValue("$created", attempt.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Returns the newest attempts first. Because of SELECT *, columns are read by position, so the
    /// table order must stay id, fiscal_document_id, recipient, status, error, created_at. Every
    /// column is read with GetString, so all of them are expected to hold text.
    /// </summary>
    public async Task<List<FiscalEmailAttempt>> ReadFiscalEmailAttemptsAsync(string documentId)
    {
        using var c = await OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM fiscal_email_attempts WHERE fiscal_document_id=$id ORDER BY created_at DESC";
        cmd.Parameters.AddWithValue("$id", documentId);
        using var r = await cmd.ExecuteReaderAsync();
        var items = new List<FiscalEmailAttempt>();
        while (await r.ReadAsync()) items.Add(new FiscalEmailAttempt { Id = r.GetString(0), FiscalDocumentId = r.GetString(1), Recipient = r.GetString(2), Status = r.GetString(3), Error = r.GetString(4), CreatedAt = DateTimeOffset.Parse(r.GetString(5)) });
        return items;
    }
    /// <summary>
    /// Unlike the email reader, this one finds columns by name, so their order in the table does
    /// not matter. FiscalDocumentId is filled from the argument rather than read from the row.
    /// Results are newest first.
    /// </summary>
    public async Task<List<FiscalAttempt>> ReadFiscalAttemptsAsync(string fiscalDocumentId)
    {
        using var c = await OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM fiscal_attempts WHERE fiscal_document_id=$id ORDER BY created_at DESC";
        cmd.Parameters.AddWithValue("$id", fiscalDocumentId);
        using var r = await cmd.ExecuteReaderAsync();
        var attempts = new List<FiscalAttempt>();
        while (await r.ReadAsync()) attempts.Add(new FiscalAttempt { Id = r.GetString(r.GetOrdinal("id")), FiscalDocumentId = fiscalDocumentId, Status = r.GetString(r.GetOrdinal("status")), ErrorCode = r.GetString(r.GetOrdinal("error_code")), ErrorMessage = r.GetString(r.GetOrdinal("error_message")), AccessKey = r.GetString(r.GetOrdinal("access_key")), Protocol = r.GetString(r.GetOrdinal("protocol")), XmlPath = r.GetString(r.GetOrdinal("xml_path")), CreatedAt = DateTimeOffset.Parse(r.GetString(r.GetOrdinal("created_at"))) });
        return attempts;
    }
    /// <summary>
    /// Inserts the event row and, for homologated cancellation or void events with an XML file on
    /// disk, queues an archive entry. Both writes share one transaction.
    /// </summary>
    public async Task SaveFiscalEventAsync(FiscalEventRecord item)
    {
        using var c = await OpenAsync();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO fiscal_events(id,fiscal_document_id,type,status,code,message,protocol,xml_path,created_at) VALUES($id,$document,$type,$status,$code,$message,$protocol,$path,$created)";
        cmd.Parameters.AddWithValue("$id", item.Id);
        cmd.Parameters.AddWithValue("$document", item.FiscalDocumentId);
        cmd.Parameters.AddWithValue("$type", item.Type);
        cmd.Parameters.AddWithValue("$status", item.Status);
        cmd.Parameters.AddWithValue("$code", item.Code);
        cmd.Parameters.AddWithValue("$message", item.Message);
        cmd.Parameters.AddWithValue("$protocol", item.Protocol);
        cmd.Parameters.AddWithValue("$path", item.XmlPath);
        cmd.Parameters.AddWithValue("$created", item.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        // The status test ignores case and only checks the prefix, so "Homologado" and
        // "homologada" both qualify. Other event types, or a missing file, only insert the event
        // row.
        if ((item.Type == "cancelamento" || item.Type == "inutilizacao") && item.Status.StartsWith("homolog", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.XmlPath) && File.Exists(item.XmlPath))
        {
            await using var stream = File.OpenRead(item.XmlPath);
            // Event archives always hash the file itself. Unlike document archives, they never
            // reuse a stored hash.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            // "cancelamento" maps to "cancellation". The only other type reaching this line,
            // "inutilizacao", maps to "void".
            var archiveKind = item.Type == "cancelamento" ? "cancellation" : "void";
            var archivePayload = System.Text.Json.JsonSerializer.Serialize(new { id = "", eventId = item.Id, fiscalDocumentId = item.FiscalDocumentId, kind = archiveKind, xmlHash = hash, message = item.Message }, SettingsStore.Json);
            // The event id serves as both queue id and fiscal_event_id, so saving the same event
            // again updates its one queue row.
            await EnqueueFiscalAsync(c, tx, item.Id, item.FiscalDocumentId, item.Id, archiveKind, item.XmlPath, hash, archivePayload);
        }
        await tx.CommitAsync();
    }
    /// <summary>
    /// Must run on the caller's connection and transaction, so the queue row commits or rolls back
    /// with the caller's write. On an id conflict it keeps the original created_at, document, event
    /// and kind. It replaces path, hash and payload, and resets error to an empty string.
    /// </summary>
    private static async Task EnqueueFiscalAsync(SqliteConnection c, SqliteTransaction tx, string id, string documentId, string? eventId, string kind, string path, string hash, string payload)
    {
        using var queue = c.CreateCommand();
        queue.Transaction = tx;
        queue.CommandText = "INSERT INTO fiscal_sync_queue(id,fiscal_document_id,fiscal_event_id,kind,xml_path,xml_hash,payload,created_at) VALUES($id,$document,$event,$kind,$path,$hash,$payload,$created) ON CONFLICT(id) DO UPDATE SET xml_path=excluded.xml_path,xml_hash=excluded.xml_hash,payload=excluded.payload,error=''";
        queue.Parameters.AddWithValue("$id", id); queue.Parameters.AddWithValue("$document", documentId);
        queue.Parameters.AddWithValue("$event", eventId ?? (object)DBNull.Value); queue.Parameters.AddWithValue("$kind", kind);
        queue.Parameters.AddWithValue("$path", path); queue.Parameters.AddWithValue("$hash", hash);
        queue.Parameters.AddWithValue("$payload", payload); queue.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
        await queue.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// For example, type "nfce" with series 1 gives "document-next|nfce|1".
    /// </summary>
    private static string DocumentKey(string type, int series) => $"document-next|{type}|{series}";
    /// <summary>
    /// One-time move of the legacy runtime database into the main one, followed by catalog
    /// reapplication, sales normalization and archiving of the legacy data.
    /// </summary>
    private async Task MigrateLegacyRuntimeAsync(SqliteConnection connection)
    {
        using (var marker = connection.CreateCommand())
        {
            marker.CommandText = "SELECT value FROM state WHERE key='single-database-migration-v1'";
            // Once the marker row exists, the copy and catalog steps are skipped. Only
            // ArchiveLegacyIfPossible runs.
            if (await marker.ExecuteScalarAsync() is not null) { ArchiveLegacyIfPossible(); return; }
        }
        // The legacy file is only copied when it exists and its full path differs, ignoring case,
        // from Root's pdv-local.db3. This stops the main file from being attached to itself.
        if (File.Exists(legacyRuntimePath) && !Path.GetFullPath(legacyRuntimePath).Equals(Path.Combine(Root, "pdv-local.db3"), StringComparison.OrdinalIgnoreCase))
        {
            // The legacy file is attached under the alias legacy_runtime, which the copy
            // statements and CopyLegacyTableIfPresentAsync refer to. The path is passed as a
            // parameter.
            using (var attach = connection.CreateCommand()) { attach.CommandText = "ATTACH DATABASE $path AS legacy_runtime"; attach.Parameters.AddWithValue("$path", legacyRuntimePath); await attach.ExecuteNonQueryAsync(); }
            try
            {
                // Every copy uses INSERT OR IGNORE, so rows already in the main database keep
                // their values and matching legacy rows are dropped.
                await CopyLegacyTableIfPresentAsync(connection, "state", "INSERT OR IGNORE INTO main.state(key,value) SELECT key,value FROM legacy_runtime.state");
                await CopyLegacyTableIfPresentAsync(connection, "events", "INSERT OR IGNORE INTO main.events(sequence,id,kind,payload,created,sent,error) SELECT sequence,id,kind,payload,created,sent,error FROM legacy_runtime.events");
                await CopyLegacyTableIfPresentAsync(connection, "customers", "INSERT OR IGNORE INTO main.customers(document,payload) SELECT document,payload FROM legacy_runtime.customers");
                await CopyLegacyTableIfPresentAsync(connection, "sales", "INSERT OR IGNORE INTO main.sales(id,payload,created_at) SELECT id,payload,created_at FROM legacy_runtime.sales");
                // Only the listed columns are copied. Columns outside this list, such as
                // emission_type, batch_id or attempt_count, take the main table's defaults for
                // migrated rows.
                await CopyLegacyTableIfPresentAsync(connection, "fiscal_documents", "INSERT OR IGNORE INTO main.fiscal_documents(id,sale_id,document_type,series,number,numeric_code,emission_time,emission_mode,status,related_document_id,access_key,protocol,xml_path,xml_hash,error_code,error_message,cancellation_justification,created_at,updated_at)\nSELECT id,sale_id,document_type,series,number,numeric_code,emission_time,emission_mode,status,related_document_id,access_key,protocol,xml_path,xml_hash,error_code,error_message,cancellation_justification,created_at,updated_at FROM legacy_runtime.fiscal_documents");
                await CopyLegacyTableIfPresentAsync(connection, "fiscal_corrections", "INSERT OR IGNORE INTO main.fiscal_corrections(fiscal_document_id,payload,updated_at) SELECT fiscal_document_id,payload,updated_at FROM legacy_runtime.fiscal_corrections");
                await CopyLegacyTableIfPresentAsync(connection, "fiscal_attempts", "INSERT OR IGNORE INTO main.fiscal_attempts(id,fiscal_document_id,status,error_code,error_message,access_key,protocol,xml_path,created_at) SELECT id,fiscal_document_id,status,error_code,error_message,access_key,protocol,xml_path,created_at FROM legacy_runtime.fiscal_attempts");
            }
            finally { using var detach = connection.CreateCommand(); detach.CommandText = "DETACH DATABASE legacy_runtime"; await detach.ExecuteNonQueryAsync(); }
        }
        // The catalog is read from main.state after the copy, so a catalog row that came from the
        // legacy state table is included. JSON that fails to parse is ignored and no catalog is
        // applied.
        CatalogSnapshot? legacyCatalog = null;
        using (var marker = connection.CreateCommand())
        {
            marker.CommandText = "SELECT value FROM state WHERE key='catalog'";
            if (await marker.ExecuteScalarAsync() is string legacyValue)
                try { legacyCatalog = System.Text.Json.JsonSerializer.Deserialize<CatalogSnapshot>(legacyValue, SettingsStore.Json); }
                catch (System.Text.Json.JsonException) { }
        }
        // The marker is written before the catalog and sales steps. If those steps throw, the next
        // run still skips the copy and catalog steps and goes straight to ArchiveLegacyIfPossible.
        using (var marker = connection.CreateCommand()) { marker.CommandText = "INSERT INTO state(key,value) VALUES('single-database-migration-v1',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value"; marker.Parameters.AddWithValue("$value", DateTimeOffset.UtcNow.ToString("O")); await marker.ExecuteNonQueryAsync(); }
        // Runs only when a catalog was found and parsed.
        if (legacyCatalog is not null) await ApplyCatalogAsync(legacyCatalog);
        await NormalizeExistingSalesAsync(connection);
        ArchiveLegacyIfPossible();
    }
    /// <summary>
    /// Checks the attached schema's sqlite_master for the table and returns without copying when it
    /// is absent. Legacy files that lack some tables therefore migrate without error.
    /// </summary>
    private async static Task CopyLegacyTableIfPresentAsync(SqliteConnection connection, string table, string sql)
    {
        using (var exists = connection.CreateCommand()) { exists.CommandText = "SELECT 1 FROM legacy_runtime.sqlite_master WHERE type='table' AND name=$table"; exists.Parameters.AddWithValue("$table", table); if (await exists.ExecuteScalarAsync() is null) return; }
        using var copy = connection.CreateCommand(); copy.CommandText = sql; await copy.ExecuteNonQueryAsync();
    }
}
