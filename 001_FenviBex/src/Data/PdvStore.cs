/*
 * Stores point-of-sale records in SQLite. One part is a journal that moves each table closing
 * through intent_created, sale_saved and confirmed; the others save sales, change a sale's
 * recipient, and record permission grants and action logs. Each public method opens its own
 * connection through OpenAsync. Every method except CancelTableClosingIntentAsync and
 * ReadPendingTableClosingsAsync does its reads and writes in one transaction, so they commit or
 * roll back together. Callers drive the journal in order (intent, sale saved, confirmed), and a
 * closing with no saved sale can be cancelled instead.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Returns the stored journal row for closingId. If INSERT OR IGNORE skips the insert because
    /// of a constraint conflict, the row already stored is read back with its state and timestamps
    /// unchanged.
    /// </summary>
    public async Task<TableClosingJournal> CreateTableClosingIntentAsync(string closingId, string attendanceId)
    {
        // Both ids must parse as GUIDs, but they are stored as the text given, so two spellings of
        // the same GUID are different keys.
        if (!Guid.TryParse(closingId, out _) || !Guid.TryParse(attendanceId, out _))
            throw new ArgumentException("Identificadores de fechamento inválidos.");
        await using var c = await OpenAsync();
        await using var tx = await c.BeginTransactionAsync();
        // The round-trip "O" format gives ISO 8601 text, and created_at equals updated_at on a new
        // row. ReadPendingTableClosingsAsync sorts on this text, and UTC values in this format
        // sort in time order.
        var now = DateTimeOffset.UtcNow.ToString("O");
        await using var insert = c.CreateCommand();
        // BeginTransactionAsync returns a DbTransaction, but SqliteCommand.Transaction needs the
        // Sqlite type, hence the cast.
        insert.Transaction = (SqliteTransaction)tx;
        insert.CommandText = "INSERT OR IGNORE INTO table_closing_journal(closing_id,attendance_id,state,created_at,updated_at) VALUES($closing,$attendance,'intent_created',$now,$now)";
        insert.Parameters.AddWithValue("$closing", closingId);
        insert.Parameters.AddWithValue("$attendance", attendanceId);
        insert.Parameters.AddWithValue("$now", now);
        await insert.ExecuteNonQueryAsync();
        // The row is read inside the same transaction, so it shows the row just inserted or the
        // one already present.
        var result = await ReadTableClosingAsync(c, (SqliteTransaction)tx, closingId) ?? throw new InvalidOperationException("Falha ao criar intenção de fechamento.");
        // Throwing here leaves the transaction uncommitted, and it rolls back when disposed.
        if (result.AttendanceId != attendanceId) throw new InvalidOperationException("Identificador de fechamento já pertence a outro atendimento.");
        await tx.CommitAsync(); return result;
    }

    public async Task<TableClosingJournal> MarkTableClosingSaleSavedAsync(string closingId, string saleId)
    {
        await using var c = await OpenAsync();
        await using var tx = await c.BeginTransactionAsync();
        var current = await ReadTableClosingAsync(c, (SqliteTransaction)tx, closingId) ?? throw new KeyNotFoundException("Intenção de fechamento não encontrada.");
        // && binds tighter than ||. Confirmed is final, and a sale id that is already set may only
        // be repeated, not replaced. Marking intent_created or sale_saved again with the same sale
        // passes and only refreshes updated_at.
        if (current.State == TableClosingJournalState.Confirmed || current.SaleId.Length > 0 && current.SaleId != saleId) throw new InvalidOperationException("Transição de fechamento inválida.");
        await using var cmd = c.CreateCommand();
        cmd.Transaction = (SqliteTransaction)tx;
        cmd.CommandText = "UPDATE table_closing_journal SET sale_id=$sale,state='sale_saved',updated_at=$now WHERE closing_id=$closing";
        cmd.Parameters.AddWithValue("$sale", saleId); cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O")); cmd.Parameters.AddWithValue("$closing", closingId);
        await cmd.ExecuteNonQueryAsync();
        // The null-forgiving operator holds because the row was found earlier in this transaction.
        var result = await ReadTableClosingAsync(c, (SqliteTransaction)tx, closingId); await tx.CommitAsync(); return result!;
    }

    public async Task<TableClosingJournal> MarkTableClosingConfirmedAsync(string closingId)
    {
        await using var c = await OpenAsync();
        await using var tx = await c.BeginTransactionAsync();
        var current = await ReadTableClosingAsync(c, (SqliteTransaction)tx, closingId) ?? throw new KeyNotFoundException("Fechamento não encontrado.");
        // Only intent_created is rejected, so confirming a row that is already confirmed passes
        // and just refreshes updated_at.
        if (current.State == TableClosingJournalState.IntentCreated) throw new InvalidOperationException("A venda local deve ser salva antes da confirmação.");
        await using var cmd = c.CreateCommand();
        cmd.Transaction = (SqliteTransaction)tx;
        cmd.CommandText = "UPDATE table_closing_journal SET state='confirmed',updated_at=$now WHERE closing_id=$closing";
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O")); cmd.Parameters.AddWithValue("$closing", closingId);
        await cmd.ExecuteNonQueryAsync();
        var result = await ReadTableClosingAsync(c, (SqliteTransaction)tx, closingId); await tx.CommitAsync(); return result!;
    }

    /// <summary>
    /// Runs without a transaction. The WHERE clause deletes a row only while it is still
    /// intent_created with an empty sale_id. An unknown id, or a row in a later state, deletes
    /// nothing and raises no error.
    /// </summary>
    public async Task CancelTableClosingIntentAsync(string closingId)
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM table_closing_journal WHERE closing_id=$closing AND state='intent_created' AND sale_id=''";
        cmd.Parameters.AddWithValue("$closing", closingId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<TableClosingJournal>> ReadPendingTableClosingsAsync()
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        // Returns both intent_created and sale_saved rows, oldest first by created_at text.
        cmd.CommandText = "SELECT closing_id,attendance_id,sale_id,state,created_at,updated_at FROM table_closing_journal WHERE state<>'confirmed' ORDER BY created_at";
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<TableClosingJournal>();
        while (await reader.ReadAsync()) result.Add(ReadTableClosing(reader));
        return result;
    }

    /// <summary>
    /// Needs the caller's open connection and transaction, so the read sees that transaction's
    /// uncommitted writes. Returns null when no row matches.
    /// </summary>
    static async Task<TableClosingJournal?> ReadTableClosingAsync(SqliteConnection c, SqliteTransaction tx, string closingId)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT closing_id,attendance_id,sale_id,state,created_at,updated_at FROM table_closing_journal WHERE closing_id=$id";
        cmd.Parameters.AddWithValue("$id", closingId);
        await using var reader = await cmd.ExecuteReaderAsync();
        return (await reader.ReadAsync()) ? ReadTableClosing(reader) : null;
    }

    static TableClosingJournal ReadTableClosing(SqliteDataReader reader)
    {
        // Column indexes follow the SELECT order shared by both queries. A state string not listed
        // throws instead of defaulting.
        var state = reader.GetString(3) switch
        {
            "intent_created" => TableClosingJournalState.IntentCreated,
            "sale_saved" => TableClosingJournalState.SaleSaved,
            "confirmed" => TableClosingJournalState.Confirmed,
            _ => throw new InvalidOperationException("Estado de fechamento local desconhecido.")
        };
        // Parsing the "O" text restores each timestamp with its stored offset.
        return new(reader.GetString(0), reader.GetString(1), reader.GetString(2), state, DateTimeOffset.Parse(reader.GetString(4)), DateTimeOffset.Parse(reader.GetString(5)));
    }

    public async Task SaveSaleAsync(SaleSnapshot sale, int? creditSaleMethodId = null)
    {
        // Credit is the sum of payments whose MethodId equals creditSaleMethodId. For example,
        // payments of 30 and 20 by method 5, with creditSaleMethodId 5, give 50. With no method id
        // the credit is 0 and no title is written.
        var creditAmount = creditSaleMethodId is { } creditId
            ? sale.Payments.Where(x => x.MethodId == creditId).Sum(x => x.Amount)
            : 0m;
        // Checked before any connection is opened, so a rejected credit sale touches no data.
        if (creditAmount > 0 && (sale.Customer is null || CustomerData.KeyOf(sale.Customer).Length == 0))
            throw new InvalidOperationException("Venda a crédito exige um cliente identificado.");
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction();
        // The key from DocumentKey selects the state row that holds the next sale number for this
        // document type and series.
        var key = DocumentKey(sale.DocumentType, sale.Series);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT value FROM state WHERE key=$key";
        cmd.Parameters.AddWithValue("$key", key);
        // The stored counter must equal the sale's number; otherwise another sale has taken it and
        // the payment must be reopened.
        if (int.Parse((string)(await cmd.ExecuteScalarAsync())!) != sale.SaleNumber) throw new InvalidOperationException("O número da venda mudou. Reabra o pagamento.");
        await InsertEventAsync(c, tx, sale.Id, "sale", System.Text.Json.JsonSerializer.Serialize(sale, SettingsStore.Json));
        cmd.Parameters.Clear();
        // ON CONFLICT(id) DO NOTHING makes a repeated save insert nothing, and
        // ExecuteNonQueryAsync then returns 0.
        cmd.CommandText = "INSERT INTO sales(id,payload,created_at,cash_session_id) VALUES($id,$payload,$created,$session) ON CONFLICT(id) DO NOTHING";
        cmd.Parameters.AddWithValue("$id", sale.Id);
        cmd.Parameters.AddWithValue("$payload", System.Text.Json.JsonSerializer.Serialize(sale, SettingsStore.Json));
        cmd.Parameters.AddWithValue("$created", sale.Date.ToString("O"));
        cmd.Parameters.AddWithValue("$session", sale.CashSessionId);
        var saleInserted = await cmd.ExecuteNonQueryAsync() > 0;
        // Details are saved whether or not the sale row was newly inserted.
        await SaveSaleDetailsAsync(c, tx, sale);
        // Stock moves only on the first insert, so saving the same sale again cannot deduct stock
        // twice.
        if (saleInserted)
        {
            foreach (var item in sale.Items)
            {
                // Complements are reduced by the item quantity, and inputs by item quantity times
                // input quantity. An item of quantity 2 with an input of 0.5 reduces that input by
                // 1.
                await AdjustProductStockAsync(c, tx, item.ProductId, -item.Quantity);
                foreach (var complement in item.Complements)
                    await AdjustProductStockAsync(c, tx, complement.ProductId, -item.Quantity);
                foreach (var input in item.Inputs)
                    await AdjustProductStockAsync(c, tx, input.ProductId, -(item.Quantity * input.Quantity));
            }
        }
        // A credit title is written only when the sale is new and has a positive credit amount.
        if (saleInserted && creditAmount > 0)
        {
            var customer = sale.Customer!;
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO credit_titles(sale_id,sale_number,customer_key,customer_remote_id,customer_document,customer_name,amount,cash_session_id,created_at) VALUES($sale,$number,$key,$remote,$document,$name,$amount,$session,$created) ON CONFLICT(sale_id) DO NOTHING";
            cmd.Parameters.AddWithValue("$sale", sale.Id);
            cmd.Parameters.AddWithValue("$number", sale.SaleNumber);
            cmd.Parameters.AddWithValue("$key", CustomerData.KeyOf(customer));
            cmd.Parameters.AddWithValue("$remote", customer.RemoteId);
            cmd.Parameters.AddWithValue("$document", TerminalSettings.NormalizeDocument(customer.Document));
            cmd.Parameters.AddWithValue("$name", customer.Name);
            cmd.Parameters.AddWithValue("$amount", creditAmount);
            cmd.Parameters.AddWithValue("$session", sale.CashSessionId);
            // The title's created_at is the current UTC time, not the sale date.
            cmd.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        // The counter moves on to SaleNumber + 1; for example, "41" becomes "42". If the same sale
        // is then saved again, the check above fails because the counter is now 42.
        cmd.Parameters.Clear(); cmd.CommandText = "UPDATE state SET value=$next WHERE key=$key";
        cmd.Parameters.AddWithValue("$next", (sale.SaleNumber + 1).ToString()); cmd.Parameters.AddWithValue("$key", key);
        await cmd.ExecuteNonQueryAsync();
        // The counter check, event, sale, details, stock, title and counter update all commit
        // together.
        await tx.CommitAsync();
    }

    public async Task UpdateSaleRecipientAsync(string saleId, CustomerData customer, bool requestNfe)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction();
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT payload,status FROM sales WHERE id=$sale";
        cmd.Parameters.AddWithValue("$sale", saleId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("Venda não encontrada.");
        var payload = reader.GetString(0);
        var status = reader.GetString(1);
        // The reader is closed here because cmd runs further queries.
        await reader.DisposeAsync();
        if (status == "cancelada") throw new InvalidOperationException("A venda está cancelada.");

        // The $sale parameter is still bound, so these count queries reuse it.
        cmd.CommandText = "SELECT COUNT(1) FROM fiscal_documents WHERE sale_id=$sale";
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException("A venda já tem nota fiscal; o cliente não pode mais ser trocado por aqui.");
        cmd.CommandText = "SELECT COUNT(1) FROM credit_titles WHERE sale_id=$sale";
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException("Venda a crédito: o cliente do título não pode ser trocado.");

        // The payload is parsed twice: as a JSON node, so it can be edited without dropping
        // fields, and as a typed SaleSnapshot, to check DocumentType.
        var root = System.Text.Json.Nodes.JsonNode.Parse(payload)?.AsObject() ?? throw new InvalidOperationException("Venda inválida.");
        var sale = System.Text.Json.JsonSerializer.Deserialize<SaleSnapshot>(payload, SettingsStore.Json) ?? throw new InvalidOperationException("Venda inválida.");
        if (sale.DocumentType != "nao_fiscal")
            throw new InvalidOperationException("Só a venda não fiscal recebe o cliente pelo F12.");
        // Only customer and requestNfe are replaced; every other payload field is written back as
        // stored.
        root["customer"] = System.Text.Json.JsonSerializer.SerializeToNode(customer.Clone(), SettingsStore.Json);
        root["requestNfe"] = requestNfe;
        // Clearing removes $sale too, so it is added again below.
        cmd.Parameters.Clear();
        cmd.CommandText = "UPDATE sales SET payload=$payload WHERE id=$sale";
        cmd.Parameters.AddWithValue("$payload", root.ToJsonString(SettingsStore.Json));
        cmd.Parameters.AddWithValue("$sale", saleId);
        await cmd.ExecuteNonQueryAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// The grant row and its event share one transaction, so a failure in either leaves neither
    /// stored.
    /// </summary>
    public async Task SavePermissionGrantAsync(PermissionGrantRecord grant)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction();
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO permission_grants(id,permission,content,operator_id,operator_name,authorizer_id,authorizer_name,terminal,granted_at) VALUES($id,$permission,$content,$operatorId,$operatorName,$authorizerId,$authorizerName,$terminal,$grantedAt)";
        cmd.Parameters.AddWithValue("$id", grant.Id);
        cmd.Parameters.AddWithValue("$permission", grant.Permission);
        cmd.Parameters.AddWithValue("$content", grant.Content);
        cmd.Parameters.AddWithValue("$operatorId", grant.OperatorId);
        cmd.Parameters.AddWithValue("$operatorName", grant.OperatorName);
        cmd.Parameters.AddWithValue("$authorizerId", grant.AuthorizerId);
        cmd.Parameters.AddWithValue("$authorizerName", grant.AuthorizerName);
        cmd.Parameters.AddWithValue("$terminal", grant.Terminal);
        cmd.Parameters.AddWithValue("$grantedAt", grant.GrantedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        await InsertEventAsync(c, tx, grant.Id, "permission_grant", System.Text.Json.JsonSerializer.Serialize(grant, SettingsStore.Json));
        await tx.CommitAsync();
    }

    /// <summary>
    /// Action logs are kept only as events, with no table row of their own.
    /// </summary>
    public async Task SaveActionLogAsync(PdvActionLog log)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction();
        await InsertEventAsync(c, tx, log.Id, "action_log", System.Text.Json.JsonSerializer.Serialize(log, SettingsStore.Json));
        await tx.CommitAsync();
    }
}
