/*
 * Reads and writes the point-of-sale SQLite store for customer credit, merchandise exchanges and
 * cash sessions. Each public method opens its own connection through OpenAsync. Multi-step writes
 * run in one transaction, so every row they touch commits together or not at all. Exchanges and
 * manual credits share the exchanges and exchange_items tables and both add to the local
 * customer_credits balance. SaveCustomerCreditsAsync overwrites that balance with synced values
 * and stores a cursor. Cash-session methods pass their operation records to
 * InsertCashOperationAsync, which also records an event inside the caller's transaction.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>Lê somente o backlog real a partir do ledger. Não sincroniza e não usa
    /// o timestamp do último envio como critério de retenção ou recuperação.</summary>
    public async Task<List<CreditSyncPending>> ReadCreditSyncPendingAsync()
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        // Both branches return the same six columns in the same order (id, kind label,
        // description, amount, timestamp, last error), so the loop below reads every row the same
        // way. Cancelled credit titles are left out, and receivable payments have no status
        // filter.
        cmd.CommandText = """
SELECT sale_id,'venda','Venda a crédito nº '||sale_number||' · '||customer_name,amount,created_at,last_error FROM credit_titles WHERE synced_at IS NULL AND status<>'cancelada'
UNION ALL
SELECT id,'recebimento','Recebimento de conta · '||customer_name,amount,occurred_at,last_error FROM receivable_payments WHERE synced_at IS NULL
""";
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<CreditSyncPending>();
        while (await reader.ReadAsync())
            result.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetDecimal(3),
                DateTimeOffset.TryParse(reader.GetString(4), out var at) ? at : DateTimeOffset.Now, reader.GetString(5)));
        return result;
    }

    /// <summary>
    /// Any exchange row with this sale id counts. Manual credits are stored with an empty sale_id,
    /// so an empty saleId would match them.
    /// </summary>
    public async Task<bool> SaleHasExchangeAsync(string saleId)
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COUNT(*) FROM exchanges WHERE sale_id=$sale"; cmd.Parameters.AddWithValue("$sale", saleId);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Returns false when an exchange with the same id already exists, so a repeated call adds no
    /// items, stock or credit. The credit column and the balance increase both equal Total minus
    /// CashRefund. For example, Total 150 with CashRefund 50 gives 100.
    /// </summary>
    public async Task<bool> SaveExchangeAsync(ExchangeRecord exchange)
    {
        // Serializable isolation covers the id check, the item inserts, the stock changes and the
        // balance update as one unit.
        await using var c = await OpenAsync(); await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        await using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO exchanges(id,sale_id,sale_number,customer_document,retained,operator_id,operator_name,session_id,total,cash_refund,credit,payload,occurred_at) VALUES($id,$sale,$number,$document,$retained,$operator,$operatorName,$session,$total,$cash,$credit,$payload,$occurred) ON CONFLICT(id) DO NOTHING";
        cmd.Parameters.AddWithValue("$id", exchange.Id); cmd.Parameters.AddWithValue("$sale", exchange.SaleId); cmd.Parameters.AddWithValue("$number", exchange.SaleNumber); cmd.Parameters.AddWithValue("$document", exchange.CustomerDocument);
        cmd.Parameters.AddWithValue("$retained", exchange.Retained); cmd.Parameters.AddWithValue("$operator", exchange.OperatorId); cmd.Parameters.AddWithValue("$operatorName", exchange.OperatorName); cmd.Parameters.AddWithValue("$session", exchange.SessionId); cmd.Parameters.AddWithValue("$total", exchange.Total);
        cmd.Parameters.AddWithValue("$cash", exchange.CashRefund); cmd.Parameters.AddWithValue("$credit", exchange.Total - exchange.CashRefund); cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(exchange, SettingsStore.Json)); cmd.Parameters.AddWithValue("$occurred", exchange.OccurredAt.ToString("O"));
        // ON CONFLICT DO NOTHING affects zero rows for a duplicate id. The empty transaction is
        // committed and the call reports false.
        if (await cmd.ExecuteNonQueryAsync() == 0) { await tx.CommitAsync(); return false; }
        var line = 1;
        foreach (var item in exchange.Items)
        {
            // The same command object is reused, so the previous statement's parameters must be
            // cleared before the new ones are added.
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO exchange_items(exchange_id,line_number,sale_item_number,product_id,name,quantity,unit_price,reason) VALUES($exchange,$line,$item,$product,$name,$quantity,$price,$reason)";
            cmd.Parameters.AddWithValue("$exchange", exchange.Id);
            // Line numbers start at 1 and follow the order of exchange.Items.
            cmd.Parameters.AddWithValue("$line", line++);
            cmd.Parameters.AddWithValue("$item", item.SaleItemNumber);
            cmd.Parameters.AddWithValue("$product", item.ProductId);
            cmd.Parameters.AddWithValue("$name", item.Name);
            cmd.Parameters.AddWithValue("$quantity", item.Quantity);
            cmd.Parameters.AddWithValue("$price", item.UnitPrice);
            cmd.Parameters.AddWithValue("$reason", item.Reason);
            await cmd.ExecuteNonQueryAsync();
            // Only items with reason "desistencia" adjust stock. The adjustment uses the same
            // connection and transaction, so a later failure undoes it too.
            if (item.Reason == "desistencia") await AdjustProductStockAsync(c, tx, item.ProductId, item.Quantity);
        }
        var credit = exchange.Total - exchange.CashRefund;
        // Zero or negative credit, when the cash refund covers the whole total, leaves the
        // customer balance untouched. The exchanges row still stores that value.
        if (credit > 0)
        {
            cmd.Parameters.Clear();
            // The upsert adds to an existing balance rather than replacing it. For example, an
            // existing 30 plus a credit of 100 becomes 130.
            cmd.CommandText = "INSERT INTO customer_credits(document,balance,updated_at) VALUES($document,$credit,$now) ON CONFLICT(document) DO UPDATE SET balance=balance+excluded.balance,updated_at=excluded.updated_at";
            cmd.Parameters.AddWithValue("$document", exchange.CustomerDocument);
            cmd.Parameters.AddWithValue("$credit", credit);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
        return true;
    }

    /// <summary>
    /// Stores a credit that is not tied to a sale in the exchanges table. It uses sale_id '',
    /// sale_number 0 and cash_refund 0, with total and credit both equal to Amount. Like
    /// SaveExchangeAsync, it returns false for a duplicate id.
    /// </summary>
    public async Task<bool> SaveManualCreditAsync(ManualCreditRecord credit)
    {
        await using var c = await OpenAsync(); await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        await using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO exchanges(id,sale_id,sale_number,customer_document,retained,operator_id,operator_name,session_id,total,cash_refund,credit,payload,occurred_at) VALUES($id,'',0,$document,$retained,$operator,$operatorName,$session,$amount,0,$amount,$payload,$occurred) ON CONFLICT(id) DO NOTHING";
        cmd.Parameters.AddWithValue("$id", credit.Id);
        cmd.Parameters.AddWithValue("$document", credit.CustomerDocument);
        // retained is "produto" when any items come back and "nenhum" otherwise.
        cmd.Parameters.AddWithValue("$retained", credit.Items.Count > 0 ? "produto" : "nenhum");
        cmd.Parameters.AddWithValue("$operator", credit.OperatorId);
        cmd.Parameters.AddWithValue("$operatorName", credit.OperatorName);
        cmd.Parameters.AddWithValue("$session", credit.SessionId);
        cmd.Parameters.AddWithValue("$amount", credit.Amount);
        cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(credit, SettingsStore.Json));
        cmd.Parameters.AddWithValue("$occurred", credit.OccurredAt.ToString("O"));
        if (await cmd.ExecuteNonQueryAsync() == 0) { await tx.CommitAsync(); return false; }
        var line = 1;
        foreach (var item in credit.Items)
        {
            cmd.Parameters.Clear();
            // Manual items have no sale line, so sale_item_number reuses the line number and
            // unit_price is stored as 0.
            cmd.CommandText = "INSERT INTO exchange_items(exchange_id,line_number,sale_item_number,product_id,name,quantity,unit_price,reason) VALUES($exchange,$line,$line,$product,$name,$quantity,0,$reason)";
            cmd.Parameters.AddWithValue("$exchange", credit.Id);
            cmd.Parameters.AddWithValue("$line", line++); cmd.Parameters.AddWithValue("$product", item.ProductId); cmd.Parameters.AddWithValue("$name", item.Name); cmd.Parameters.AddWithValue("$quantity", item.Quantity); cmd.Parameters.AddWithValue("$reason", item.Reason);
            await cmd.ExecuteNonQueryAsync();
            if (item.Reason == "desistencia") await AdjustProductStockAsync(c, tx, item.ProductId, item.Quantity);
        }
        // Unlike SaveExchangeAsync, there is no positive check here: Amount is always added to the
        // balance as given.
        cmd.Parameters.Clear();
        cmd.CommandText = "INSERT INTO customer_credits(document,balance,updated_at) VALUES($document,$credit,$now) ON CONFLICT(document) DO UPDATE SET balance=balance+excluded.balance,updated_at=excluded.updated_at";
        cmd.Parameters.AddWithValue("$document", credit.CustomerDocument);
        cmd.Parameters.AddWithValue("$credit", credit.Amount);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        await tx.CommitAsync();
        return true;
    }

    /// <summary>
    /// Returns 0 when the session has no exchanges. Manual credits add nothing, because their
    /// cash_refund is 0.
    /// </summary>
    public async Task<decimal> ReadExchangeCashRefundsAsync(string sessionId)
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(cash_refund),0) FROM exchanges WHERE session_id=$session";
        cmd.Parameters.AddWithValue("$session", sessionId);
        return Convert.ToDecimal(await cmd.ExecuteScalarAsync());
    }

    public async Task<string> ReadCreditsCursorAsync()
    {
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM state WHERE key='credits-cursor'";
        // Returns an empty string when no cursor has been stored yet.
        return await cmd.ExecuteScalarAsync() as string ?? "";
    }

    /// <summary>
    /// Replaces each local balance with the given value instead of adding to it. Documents are
    /// normalized first, and any that normalize to empty are skipped.
    /// </summary>
    public async Task SaveCustomerCreditsAsync(IEnumerable<CustomerCreditBalance> credits, string cursor)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction();
        await using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        var now = DateTimeOffset.UtcNow.ToString("O");
        foreach (var item in credits)
        {
            var document = TerminalSettings.NormalizeDocument(item.Document);
            if (document.Length == 0) continue;
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO customer_credits(document,balance,updated_at) VALUES($document,$balance,$now) ON CONFLICT(document) DO UPDATE SET balance=excluded.balance,updated_at=excluded.updated_at";
            cmd.Parameters.AddWithValue("$document", document); cmd.Parameters.AddWithValue("$balance", item.Balance); cmd.Parameters.AddWithValue("$now", now);
            await cmd.ExecuteNonQueryAsync();
        }
        cmd.Parameters.Clear();
        // The cursor is written in the same transaction as the balances, so a failure stores
        // neither.
        cmd.CommandText = "INSERT INTO state(key,value) VALUES('credits-cursor',$cursor) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("$cursor", cursor);
        await cmd.ExecuteNonQueryAsync(); await tx.CommitAsync();
    }

    /// <summary>
    /// Starts from the stored balance, or 0 when the document has none. It then subtracts every
    /// payment made with creditMethodId on a non-cancelled sale that has a 'sale' event and whose
    /// customer document matches after normalization. For example, a balance of 200 minus payments
    /// of 50 and 30 gives 120. With no stored row the result can go below zero.
    /// </summary>
    public async Task<decimal> AvailableCustomerCreditAsync(string document, int creditMethodId)
    {
        document = TerminalSettings.NormalizeDocument(document);
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT balance FROM customer_credits WHERE document=$document";
        cmd.Parameters.AddWithValue("$document", document);
        var balance = await cmd.ExecuteScalarAsync() is { } value and not DBNull ? Convert.ToDecimal(value) : 0m;
        cmd.Parameters.Clear();
        // The query cannot filter by customer because the document lives inside the JSON payload.
        // Every matching payment is read and compared in the loop.
        cmd.CommandText = "SELECT s.payload,p.amount FROM sale_payments p JOIN sales s ON s.id=p.sale_id JOIN events e ON e.id=s.id AND e.kind='sale' WHERE p.method_id=$method AND s.status<>'cancelada'";
        cmd.Parameters.AddWithValue("$method", creditMethodId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var sale = JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(0), SettingsStore.Json);
            if (TerminalSettings.NormalizeDocument(sale?.Customer?.Document ?? "") == document) balance -= reader.GetDecimal(1);
        }
        return balance;
    }

    /// <summary>
    /// Fails if the terminal already has an open session. The sequence comes from the
    /// 'next-cash-session' state value, which must hold an integer string. The method mutates both
    /// arguments and returns the same session instance.
    /// </summary>
    public async Task<CashSession> CreateCashSessionAsync(CashSession session, CashOperationRecord operation)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM cash_sessions WHERE terminal_id=$terminal AND status='aberto'";
        cmd.Parameters.AddWithValue("$terminal", session.TerminalId);
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0) throw new InvalidOperationException("Já existe uma sessão aberta neste terminal.");
        cmd.Parameters.Clear(); cmd.CommandText = "SELECT value FROM state WHERE key='next-cash-session'";
        session.Sequence = int.Parse((string)(await cmd.ExecuteScalarAsync())!);
        operation.SessionSequence = session.Sequence;
        // The receipt placeholder becomes the sequence padded to six digits. For example, 42
        // becomes "000042".
        operation.ReceiptText = operation.ReceiptText.Replace("{{SESSION}}", session.Sequence.ToString("000000"), StringComparison.Ordinal);
        operation.SessionId = session.Id; operation.TerminalId = session.TerminalId; operation.TerminalNumber = session.TerminalNumber;
        cmd.Parameters.Clear(); cmd.CommandText = "INSERT INTO cash_sessions(id,sequence,terminal_id,status,payload,opened_at) VALUES($id,$sequence,$terminal,$status,$payload,$opened)";
        cmd.Parameters.AddWithValue("$id", session.Id); cmd.Parameters.AddWithValue("$sequence", session.Sequence); cmd.Parameters.AddWithValue("$terminal", session.TerminalId); cmd.Parameters.AddWithValue("$status", session.Status);
        cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(session, SettingsStore.Json)); cmd.Parameters.AddWithValue("$opened", session.OpenedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(); await InsertCashOperationAsync(c, tx, operation);
        // The counter is advanced inside the same serializable transaction as the check and the
        // insert, so the sequence and the open-session check are consistent.
        cmd.Parameters.Clear(); cmd.CommandText = "UPDATE state SET value=$next WHERE key='next-cash-session'"; cmd.Parameters.AddWithValue("$next", (session.Sequence + 1).ToString());
        await cmd.ExecuteNonQueryAsync(); await tx.CommitAsync();
        return session;
    }

    /// <summary>
    /// Copies the session identity into the operation, then updates the session row and inserts the
    /// operation in one serializable transaction.
    /// </summary>
    public async Task SaveCashOperationAsync(CashSession session, CashOperationRecord operation)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        operation.SessionId = session.Id;
        operation.SessionSequence = session.Sequence;
        operation.TerminalId = session.TerminalId;
        operation.TerminalNumber = session.TerminalNumber;
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Only a reopen can produce a second open session, so only a reopen checks for another
        // open session on the terminal, excluding this one.
        if (operation.Type == "reopen")
        {
            cmd.CommandText = "SELECT COUNT(*) FROM cash_sessions WHERE terminal_id=$terminal AND status='aberto' AND id<>$id";
            cmd.Parameters.AddWithValue("$terminal", session.TerminalId);
            cmd.Parameters.AddWithValue("$id", session.Id);
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0) throw new InvalidOperationException("Já existe uma sessão aberta neste terminal.");
            cmd.Parameters.Clear();
        }
        cmd.CommandText = "UPDATE cash_sessions SET status=$status,payload=$payload,closed_at=$closed WHERE id=$id";
        cmd.Parameters.AddWithValue("$status", session.Status);
        cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(session, SettingsStore.Json));
        // A null ClosedAt is written as SQL NULL.
        cmd.Parameters.AddWithValue("$closed", (object?)session.ClosedAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", session.Id);
        // Any count other than exactly one updated row throws before the operation is inserted.
        // The transaction is then disposed without a commit, which rolls it back.
        if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Sessão de caixa não encontrada.");
        await InsertCashOperationAsync(c, tx, operation);
        await tx.CommitAsync();
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and leaves the commit to the caller. The
    /// payload is serialized once and reused for both the cash_operations row and the
    /// "cash_operation" event.
    /// </summary>
    static async Task InsertCashOperationAsync(SqliteConnection c, SqliteTransaction tx, CashOperationRecord operation)
    {
        var payload = JsonSerializer.Serialize(operation, SettingsStore.Json);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO cash_operations(id,session_id,type,amount,payload,created_at) VALUES($id,$session,$type,$amount,$payload,$created)";
        cmd.Parameters.AddWithValue("$id", operation.Id); cmd.Parameters.AddWithValue("$session", operation.SessionId); cmd.Parameters.AddWithValue("$type", operation.Type);
        cmd.Parameters.AddWithValue("$amount", operation.Amount); cmd.Parameters.AddWithValue("$payload", payload); cmd.Parameters.AddWithValue("$created", operation.OccurredAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(); await InsertEventAsync(c, tx, operation.Id, "cash_operation", payload);
    }

    public async Task<CashSession?> ReadOpenCashSessionAsync(string terminalId)
    {
        // If several open rows exist, the one with the highest sequence wins. Returns null when
        // there is none.
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT payload FROM cash_sessions WHERE terminal_id=$terminal AND status='aberto' ORDER BY sequence DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$terminal", terminalId);
        return await cmd.ExecuteScalarAsync() is string json ? JsonSerializer.Deserialize<CashSession>(json, SettingsStore.Json) : null;
    }

    public async Task<List<CashSession>> ReadCashSessionsAsync(string terminalId, int limit = 100)
    {
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT payload FROM cash_sessions WHERE terminal_id=$terminal ORDER BY sequence DESC LIMIT $limit";
        // The limit is clamped to the range 1 to 500. For example, 0 becomes 1 and 1000 becomes
        // 500.
        cmd.Parameters.AddWithValue("$terminal", terminalId); cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        await using var reader = await cmd.ExecuteReaderAsync();
        var sessions = new List<CashSession>();
        while (await reader.ReadAsync()) if (JsonSerializer.Deserialize<CashSession>(reader.GetString(0), SettingsStore.Json) is { } session) sessions.Add(session);
        return sessions;
    }
}
