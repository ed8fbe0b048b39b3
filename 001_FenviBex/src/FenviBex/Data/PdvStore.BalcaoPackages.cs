/*
 * Cancels point-of-sale sales, keeps a local SQLite copy of back-office receivable titles, and
 * records receivable payments taken at the till. A cancellation runs in one transaction: it checks
 * the sale, refuses when exchanges or credit receipts exist, returns stock for items, complements
 * and inputs, marks the sale and its credit titles cancelled, and logs an event. The mirror save
 * replaces or patches receivables_mirror and writes three state keys: refresh time, count offset
 * and cursor. The customer reads use the refresh time to merge mirrored titles with local credit
 * sales and payments the mirror cannot yet include, and the payment save checks its amount against
 * that merged view.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Cancelling is idempotent: a sale already marked cancelada returns a result whose second flag
    /// is true, and no stock is returned again. Any failed check throws before commit, and
    /// disposing the uncommitted transaction rolls back every change made so far.
    /// </summary>
    public async Task<SaleCancellationResult> CancelSaleAsync(SaleCancellation cancellation)
    {
        if (string.IsNullOrWhiteSpace(cancellation.SaleId)) throw new InvalidOperationException("Venda inválida para cancelamento.");
        // The reason must have at least five characters after trimming. For example, "  abc  "
        // trims to three characters and is rejected.
        if (cancellation.Reason.Trim().Length < 5) throw new InvalidOperationException("Informe o motivo do cancelamento da venda.");
        await using var c = await OpenAsync();
        // Every read, stock update and status change below shares this transaction, so they commit
        // together or not at all.
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT status FROM sales WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", cancellation.SaleId);
        // A missing row gives null and is reported as not found. So is a status that is not stored
        // as text.
        var currentStatus = await cmd.ExecuteScalarAsync() as string
            ?? throw new InvalidOperationException("Venda não encontrada.");
        // Only this transaction's read needs closing here, so committing writes nothing.
        if (currentStatus == "cancelada")
        {
            await tx.CommitAsync();
            return new SaleCancellationResult(true, true);
        }
        cmd.Parameters.Clear();
        cmd.CommandText = "SELECT COUNT(*) FROM exchanges WHERE sale_id=$sale";
        cmd.Parameters.AddWithValue("$sale", cancellation.SaleId);
        // A sale with any linked exchange row cannot be cancelled.
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException(ExchangeCancellationBlockedMessage);
        // This runs before stock is touched, so a blocked credit sale leaves the stock as it was.
        await EnsureCreditSaleCanBeCancelledAsync(c, tx, cancellation.SaleId);
        cmd.Parameters.Clear();
        // Returns each sold product's summed quantity to stock. Lines of 2 and 3 units of one
        // product add 5. The IN filter limits the update to products in this sale.
        cmd.CommandText = "UPDATE catalogo_produtos SET estoque=estoque+(SELECT COALESCE(SUM(quantity),0) FROM sale_items WHERE sale_id=$sale AND product_id=catalogo_produtos.id) WHERE id IN (SELECT product_id FROM sale_items WHERE sale_id=$sale)";
        cmd.Parameters.AddWithValue("$sale", cancellation.SaleId);
        await cmd.ExecuteNonQueryAsync();
        cmd.Parameters.Clear();
        // Each complement gets back its parent item's quantity, one unit per item unit. An item
        // sold 3 times with complement C adds 3 to C.
        cmd.CommandText = "UPDATE catalogo_produtos SET estoque=estoque+(SELECT COALESCE(SUM(si.quantity),0) FROM sale_item_complements sc JOIN sale_items si ON si.sale_id=sc.sale_id AND si.item_number=sc.item_number WHERE sc.sale_id=$sale AND sc.product_id=catalogo_produtos.id) WHERE id IN (SELECT product_id FROM sale_item_complements WHERE sale_id=$sale)";
        cmd.Parameters.AddWithValue("$sale", cancellation.SaleId);
        await cmd.ExecuteNonQueryAsync();
        cmd.Parameters.Clear();
        // Inputs are returned as item quantity times input quantity per unit. An item sold twice
        // that uses 0.5 of an input adds 1 to that input.
        cmd.CommandText = "UPDATE catalogo_produtos SET estoque=estoque+(SELECT COALESCE(SUM(si.quantity*ii.quantity),0) FROM sale_item_inputs ii JOIN sale_items si ON si.sale_id=ii.sale_id AND si.item_number=ii.item_number WHERE ii.sale_id=$sale AND ii.product_id=catalogo_produtos.id) WHERE id IN (SELECT product_id FROM sale_item_inputs WHERE sale_id=$sale)";
        cmd.Parameters.AddWithValue("$sale", cancellation.SaleId);
        await cmd.ExecuteNonQueryAsync();
        cmd.Parameters.Clear();
        // The status guard leaves an already-cancelled row untouched. The time is stored as
        // round-trip ("O") text.
        cmd.CommandText = "UPDATE sales SET status='cancelada',cancelled_at=$at,cancellation_reason=$reason,cancellation_id=$cancel WHERE id=$sale AND status<>'cancelada'";
        cmd.Parameters.AddWithValue("$at", cancellation.CancelledAt.ToString("O"));
        cmd.Parameters.AddWithValue("$reason", cancellation.Reason.Trim());
        cmd.Parameters.AddWithValue("$cancel", cancellation.Id);
        cmd.Parameters.AddWithValue("$sale", cancellation.SaleId);
        await cmd.ExecuteNonQueryAsync();
        cmd.Parameters.Clear();
        // Every credit title of the sale is marked cancelled, so the customer receivable reads no
        // longer list it.
        cmd.CommandText = "UPDATE credit_titles SET status='cancelada' WHERE sale_id=$sale";
        cmd.Parameters.AddWithValue("$sale", cancellation.SaleId);
        await cmd.ExecuteNonQueryAsync();
        // The serialized cancellation is stored as an event under the cancellation id, in the same
        // transaction.
        await InsertEventAsync(c, tx, cancellation.Id, "sale_cancellation", System.Text.Json.JsonSerializer.Serialize(cancellation, SettingsStore.Json));
        await tx.CommitAsync();
        return new SaleCancellationResult(true, false);
    }

    /// <summary>
    /// Throws when a credit sale has already been paid, either locally or in the mirrored back
    /// office, or when the mirror shows its title was closed. Returns without checks when the sale
    /// has no non-cancelled credit title.
    /// </summary>
    private static async Task EnsureCreditSaleCanBeCancelledAsync(SqliteConnection c, SqliteTransaction tx, string saleId)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT synced_at FROM credit_titles WHERE sale_id=$sale AND status<>'cancelada'";
        cmd.Parameters.AddWithValue("$sale", saleId);
        // ExecuteScalar returns DBNull for a row whose synced_at is NULL, and that still matches
        // here. Null, which means no row, is the only early return.
        if (await cmd.ExecuteScalarAsync() is not { } titleRow) return;
        cmd.Parameters.Clear();
        // Any payment recorded at the till against this sale's title blocks the cancellation.
        cmd.CommandText = "SELECT COUNT(*) FROM receivable_payments WHERE title_reference=$sale";
        cmd.Parameters.AddWithValue("$sale", saleId);
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0) throw new InvalidOperationException("Esta venda a crédito já tem recebimento no caixa e não pode ser cancelada. Verifique com o suporte.");
        cmd.Parameters.Clear();
        // Null means there is no mirror row for the sale, while DBNull means a row whose paid is
        // NULL. Only a positive paid amount blocks here.
        cmd.CommandText = "SELECT paid FROM receivables_mirror WHERE reference=$sale";
        cmd.Parameters.AddWithValue("$sale", saleId);
        var backOffice = await cmd.ExecuteScalarAsync();
        if (backOffice is not null and not DBNull && Convert.ToDecimal(backOffice) > 0m) throw new InvalidOperationException("Esta venda a crédito já tem recebimento na retaguarda e não pode ser cancelada no caixa.");
        // The title was synced but is absent from the mirror. If the mirror was refreshed after
        // that sync, the refresh should have included the title, so its absence is read as settled
        // or cancelled in the back office.
        if (backOffice is null && titleRow is string syncedAt && syncedAt.Length > 0)
        {
            var refreshedAt = await ReadStateAsync(c, tx, "receivables-refreshed-at");
            // The ordinal text comparison follows time order only when both values use the same
            // timestamp format.
            if (refreshedAt.Length > 0 && string.CompareOrdinal(refreshedAt, syncedAt) > 0) throw new InvalidOperationException("O título desta venda a crédito já foi quitado ou cancelado na retaguarda. Confira na retaguarda antes de cancelar a venda.");
        }
    }

    /// <summary>
    /// Returns "" when the key is missing or its value is not text. A null transaction allows reads
    /// outside any transaction.
    /// </summary>
    private static async Task<string> ReadStateAsync(SqliteConnection c, SqliteTransaction? tx, string key)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT value FROM state WHERE key=$key";
        cmd.Parameters.AddWithValue("$key", key);
        return await cmd.ExecuteScalarAsync() as string ?? "";
    }

    private static async Task WriteStateAsync(SqliteConnection c, SqliteTransaction? tx, string key, string value)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Upserts by key, so each key keeps a single row holding the latest value.
        cmd.CommandText = "INSERT INTO state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<DateTimeOffset?> ReadReceivablesRefreshedAtAsync()
    {
        await using var c = await OpenAsync();
        var value = await ReadStateAsync(c, null, "receivables-refreshed-at");
        // An empty or unparseable value gives null instead of throwing.
        return DateTimeOffset.TryParse(value, out var refreshedAt) ? refreshedAt : null;
    }

    public async Task<string> ReadReceivablesCursorAsync()
    {
        await using var c = await OpenAsync();
        return await ReadStateAsync(c, null, "receivables-cursor");
    }

    /// <summary>
    /// Returns false after rolling back when an incremental batch fails the open-count check.
    /// Otherwise it commits the titles and state keys and returns true. A full load (incremental
    /// false) replaces the whole mirror, while an incremental batch only patches it.
    /// </summary>
    public async Task<bool> SaveReceivablesMirrorAsync(IReadOnlyList<ReceivableTitle> titles, DateTimeOffset startedAt, bool incremental = false, string cursor = "", int? openCount = null)
    {
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction();
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        if (!incremental)
        {
            cmd.CommandText = "DELETE FROM receivables_mirror";
            await cmd.ExecuteNonQueryAsync();
        }
        foreach (var title in titles)
        {
            // Titles with a blank reference are skipped in both modes.
            if (string.IsNullOrWhiteSpace(title.Reference)) continue;
            cmd.Parameters.Clear();
            // In incremental mode, any status other than pendente or parcial removes the title, so
            // the mirror holds only open titles.
            if (incremental && title.Status != "pendente" && title.Status != "parcial")
            {
                cmd.CommandText = "DELETE FROM receivables_mirror WHERE reference=$ref";
                cmd.Parameters.AddWithValue("$ref", title.Reference);
                await cmd.ExecuteNonQueryAsync();
                continue;
            }
            // Upsert by reference, so a title sent twice keeps its latest values.
            cmd.CommandText = "INSERT INTO receivables_mirror(reference,customer_id,customer_document,customer_name,sale_id,description,document,issue_date,due_date,amount,paid,status) VALUES($ref,$customer,$doc,$name,$sale,$description,$document,$issue,$due,$amount,$paid,$status) ON CONFLICT(reference) DO UPDATE SET customer_id=excluded.customer_id,customer_document=excluded.customer_document,customer_name=excluded.customer_name,sale_id=excluded.sale_id,description=excluded.description,document=excluded.document,issue_date=excluded.issue_date,due_date=excluded.due_date,amount=excluded.amount,paid=excluded.paid,status=excluded.status";
            cmd.Parameters.AddWithValue("$ref", title.Reference);
            cmd.Parameters.AddWithValue("$customer", title.CustomerId);
            cmd.Parameters.AddWithValue("$doc", TerminalSettings.NormalizeDocument(title.CustomerDocument));
            cmd.Parameters.AddWithValue("$name", title.CustomerName);
            cmd.Parameters.AddWithValue("$sale", title.SaleId);
            cmd.Parameters.AddWithValue("$description", title.Description);
            cmd.Parameters.AddWithValue("$document", title.Document);
            cmd.Parameters.AddWithValue("$issue", title.IssueDate);
            cmd.Parameters.AddWithValue("$due", title.DueDate);
            cmd.Parameters.AddWithValue("$amount", title.Amount);
            cmd.Parameters.AddWithValue("$paid", title.Paid);
            cmd.Parameters.AddWithValue("$status", title.Status);
            await cmd.ExecuteNonQueryAsync();
        }
        cmd.Parameters.Clear();
        cmd.CommandText = "SELECT COUNT(*) FROM receivables_mirror";
        var mirrored = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // The offset records how far the mirrored row count differed from the remote open count at
        // the last full load.
        var previousOffsetText = await ReadStateAsync(c, tx, "receivables-count-offset");
        // Only an incremental batch that receives an open count is checked. Example: with offset 2
        // and 119 rows now mirrored, the local count is 121. An openCount of 121 passes, while 122
        // rolls back the whole batch, deletions included.
        if (incremental && openCount is not null)
        {
            var localPendingCount = mirrored + (int.TryParse(previousOffsetText, out var previousOffset) ? previousOffset : 0);
            if (localPendingCount != openCount.Value)
            {
                await tx.RollbackAsync();
                return false;
            }
        }
        // Stores the given start time in UTC round-trip text. The credit-sale check and the
        // customer reads compare synced_at values against it.
        await WriteStateAsync(c, tx, "receivables-refreshed-at", startedAt.ToUniversalTime().ToString("O"));
        // The offset is recomputed only on a full load, as openCount minus mirrored rows, and can
        // be negative. Without an open count it resets to "0".
        if (!incremental) await WriteStateAsync(c, tx, "receivables-count-offset", openCount is null ? "0" : (openCount.Value - mirrored).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The cursor is always overwritten, with "" when none is passed.
        await WriteStateAsync(c, tx, "receivables-cursor", cursor);
        await tx.CommitAsync();
        return true;
    }

    public async Task<List<ReceivableTitle>> ReadCustomerReceivablesAsync(CustomerData customer)
    {
        await using var c = await OpenAsync();
        return await ReadCustomerReceivablesAsync(c, null, customer);
    }

    /// <summary>
    /// Builds a customer's open titles from three sources in turn: mirrored titles, local credit
    /// sales the mirror does not yet reflect, and local payments not yet reflected. It then drops
    /// titles with no balance.
    /// </summary>
    private static async Task<List<ReceivableTitle>> ReadCustomerReceivablesAsync(SqliteConnection c, SqliteTransaction? tx, CustomerData customer)
    {
        var document = TerminalSettings.NormalizeDocument(customer.Document);
        var remote = customer.RemoteId;
        var key = CustomerData.KeyOf(customer);
        var refreshed = await ReadStateAsync(c, tx, "receivables-refreshed-at");
        var result = new List<ReceivableTitle>();
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Matches by remote id only when it is positive, and by normalized document only when it
        // is non-empty. Results are ordered by due date, then reference.
        cmd.CommandText = "SELECT reference,customer_id,customer_document,customer_name,sale_id,description,document,issue_date,due_date,amount,paid,status FROM receivables_mirror WHERE ($remote>0 AND customer_id=$remote) OR ($doc<>'' AND customer_document=$doc) ORDER BY due_date,reference";
        cmd.Parameters.AddWithValue("$remote", remote);
        cmd.Parameters.AddWithValue("$doc", document);
        await using (var reader = await cmd.ExecuteReaderAsync()) while (await reader.ReadAsync()) result.Add(new() { Reference = reader.GetString(0), CustomerId = reader.GetInt64(1), CustomerDocument = reader.GetString(2), CustomerName = reader.GetString(3), SaleId = reader.GetString(4), Description = reader.GetString(5), Document = reader.GetString(6), IssueDate = reader.GetString(7), DueDate = reader.GetString(8), Amount = reader.GetDecimal(9), Paid = reader.GetDecimal(10), Status = reader.GetString(11) });
        cmd.Parameters.Clear();
        // Adds non-cancelled local credit titles missing from the mirror that were never synced,
        // or were synced after the last refresh, or for which no refresh is recorded. Customer key
        // matching applies only here. The due date comes from the sale payload's creditDueDate, or
        // '' if absent.
        cmd.CommandText = "SELECT sale_id,sale_number,customer_remote_id,customer_document,customer_name,amount,created_at,COALESCE((SELECT json_extract(sales.payload,'$.creditDueDate') FROM sales WHERE sales.id=credit_titles.sale_id),'') FROM credit_titles WHERE status<>'cancelada' AND sale_id NOT IN (SELECT reference FROM receivables_mirror) AND (synced_at IS NULL OR $refreshed='' OR synced_at>$refreshed) AND (($remote>0 AND customer_remote_id=$remote) OR ($doc<>'' AND customer_document=$doc) OR customer_key=$key) ORDER BY created_at";
        cmd.Parameters.AddWithValue("$refreshed", refreshed);
        cmd.Parameters.AddWithValue("$remote", remote);
        cmd.Parameters.AddWithValue("$doc", document);
        cmd.Parameters.AddWithValue("$key", key);
        await using (var reader = await cmd.ExecuteReaderAsync()) while (await reader.ReadAsync())
            {
                // An unparseable creation time falls back to the current time. The issue date is
                // the local calendar date.
                var created = DateTimeOffset.TryParse(reader.GetString(6), out var parsed) ? parsed.ToLocalTime() : DateTimeOffset.Now;
                result.Add(new ReceivableTitle { Reference = reader.GetString(0), SaleId = reader.GetString(0), CustomerId = reader.GetInt64(2), CustomerDocument = reader.GetString(3), CustomerName = reader.GetString(4), Description = $"Venda a crédito nº {reader.GetInt32(1)}", IssueDate = created.ToString("yyyy-MM-dd"), DueDate = reader.IsDBNull(7) ? "" : Convert.ToString(reader.GetValue(7)) ?? "", Amount = reader.GetDecimal(5), LocalPending = true });
            }
        // With no titles there is nothing to apply payments to, so the payment query is skipped.
        if (result.Count == 0) return result;
        cmd.Parameters.Clear();
        // Sums the payments per title that are unsynced or synced after the last refresh, which
        // the mirrored paid amounts cannot include yet. Sums for titles not in the result are
        // ignored.
        cmd.CommandText = "SELECT title_reference,COALESCE(SUM(amount),0) FROM receivable_payments WHERE (synced_at IS NULL OR $refreshed='' OR synced_at>$refreshed) GROUP BY title_reference";
        cmd.Parameters.AddWithValue("$refreshed", refreshed);
        await using (var reader = await cmd.ExecuteReaderAsync()) while (await reader.ReadAsync()) { var t = result.FirstOrDefault(x => x.Reference == reader.GetString(0)); if (t is not null) t.LocalPayments = reader.GetDecimal(1); }
        // Titles whose Balance is zero or less are removed.
        result.RemoveAll(x => x.Balance <= 0);
        return result;
    }

    /// <summary>
    /// Adds up the Balance of every title in the merged list, so local credit sales and unsynced
    /// payments are counted.
    /// </summary>
    public async Task<decimal> CustomerOpenBalanceAsync(CustomerData customer) => (await ReadCustomerReceivablesAsync(customer)).Sum(x => x.Balance);

    /// <summary>
    /// Reads the customer's titles inside the same transaction as the insert, so the balance check
    /// and the new payment see the same state. An amount equal to the balance is accepted.
    /// </summary>
    public async Task SaveReceivablePaymentAsync(ReceivablePaymentRecord payment, CustomerData customer)
    {
        if (payment.Amount <= 0) throw new InvalidOperationException("Informe o valor recebido.");
        if (payment.OperatorId <= 0) throw new InvalidOperationException("Operador não identificado.");
        await using var c = await OpenAsync();
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // The title must still appear in the merged list, so a title with zero balance or missing
        // from it is rejected.
        var title = (await ReadCustomerReceivablesAsync(c, tx, customer)).FirstOrDefault(x => x.Reference == payment.TitleReference) ?? throw new InvalidOperationException("Título não encontrado ou já quitado. Atualize a sincronização e tente novamente.");
        // The message formats the balance with the current culture's currency format.
        if (payment.Amount > title.Balance) throw new InvalidOperationException($"Valor maior que o saldo do título ({title.Balance:C2}).");
        var payload = System.Text.Json.JsonSerializer.Serialize(payment, SettingsStore.Json);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO receivable_payments(id,title_reference,customer_key,customer_name,amount,method_id,method_name,fiscal_code,session_id,operator_id,operator_name,occurred_at,payload) VALUES($id,$ref,$key,$name,$amount,$method,$methodName,$fiscal,$session,$operator,$operatorName,$occurred,$payload)";
        cmd.Parameters.AddWithValue("$id", payment.Id); cmd.Parameters.AddWithValue("$ref", payment.TitleReference); cmd.Parameters.AddWithValue("$key", payment.CustomerKey); cmd.Parameters.AddWithValue("$name", payment.CustomerName); cmd.Parameters.AddWithValue("$amount", payment.Amount); cmd.Parameters.AddWithValue("$method", payment.MethodId); cmd.Parameters.AddWithValue("$methodName", payment.MethodName); cmd.Parameters.AddWithValue("$fiscal", payment.FiscalCode); cmd.Parameters.AddWithValue("$session", payment.SessionId); cmd.Parameters.AddWithValue("$operator", payment.OperatorId); cmd.Parameters.AddWithValue("$operatorName", payment.OperatorName); cmd.Parameters.AddWithValue("$occurred", payment.OccurredAt.ToString("O")); cmd.Parameters.AddWithValue("$payload", payload);
        await cmd.ExecuteNonQueryAsync();
        // The same serialized payload is stored both on the payment row and as its event.
        await InsertEventAsync(c, tx, payment.Id, "receivable_payment", payload);
        await tx.CommitAsync();
    }

    /// <summary>
    /// Totals a session's receivable payments per method id and returns an empty list when there
    /// are none. MAX picks a single name and fiscal code for each method.
    /// </summary>
    public async Task<List<ReceivableMethodTotal>> ReadSessionReceivablePaymentsAsync(string sessionId)
    {
        await using var c = await OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT method_id,MAX(method_name),MAX(fiscal_code),COALESCE(SUM(amount),0) FROM receivable_payments WHERE session_id=$session GROUP BY method_id";
        cmd.Parameters.AddWithValue("$session", sessionId);
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<ReceivableMethodTotal>();
        while (await reader.ReadAsync()) result.Add(new ReceivableMethodTotal(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetDecimal(3)));
        return result;
    }
}
