/*
 * Stores sales quotations and their line items in MariaDB through MySqlConnector, and moves
 * quotations between statuses under optimistic revision checks. ListAsync finds the matching ids
 * and then loads each one through GetAsync, which reads the header and then the items on a single
 * connection. SaveAsync and TransitionCore each run in one transaction: they check the stored
 * revision, write the change, append a quote_operations row and upsert quote_outbox, then return a
 * fresh copy read after commit. The conversion methods add a lease owned by a terminal, so other
 * terminals are blocked while the lease is live.
 */
using System.Data.Common;
using System.Globalization;
using FenviBex.Tables;
using MySqlConnector;

namespace FenviBex.Quotations;

/// <summary>
/// Every public method opens its own connection from the factory, and no state is kept between
/// calls.
/// </summary>
public sealed class MariaDbQuotationRepository(ITableDatabaseConnectionFactory connectionFactory) : IQuotationRepository
{
    /// <summary>
    /// The ids are fetched in one query, and each quote is then loaded by GetAsync on its own
    /// connection, so a page of N quotes runs up to 1 + 2N queries. A quote that vanishes between
    /// the two steps is skipped.
    /// </summary>
    public async Task<IReadOnlyList<Quotation>> ListAsync(QuotationFilter filter, CancellationToken token = default)
    {
        await using var c = await connectionFactory.OpenAsync(token);
        // Optional filters are appended only when they are set. The To bound stops before the next
        // midnight, so it includes the whole To day. An empty search matches every row. Otherwise
        // it matches a substring of the name or document, or the quote number exactly, also with
        // leading zeros stripped, so "00042" finds quote 42.
        await using var cmd = new MySqlCommand("SELECT quote_id FROM quotes WHERE branch_id=@branch" + (filter.Status is null ? "" : " AND status=@status") + (filter.SellerId is null ? "" : " AND seller_id=@seller") + (filter.From is null ? "" : " AND created_at>=@from") + (filter.To is null ? "" : " AND created_at<DATE_ADD(@to,INTERVAL 1 DAY)") + " AND (@search='' OR customer_name LIKE CONCAT('%',@search,'%') OR customer_document LIKE CONCAT('%',@search,'%') OR CAST(quote_number AS CHAR)=@search OR CAST(quote_number AS CHAR)=TRIM(LEADING '0' FROM @search)) ORDER BY updated_at DESC LIMIT @limit OFFSET @offset", c);
        cmd.Parameters.AddWithValue("@branch", filter.BranchId);
        cmd.Parameters.AddWithValue("@status", filter.Status?.ToString().ToLowerInvariant());
        cmd.Parameters.AddWithValue("@seller", filter.SellerId);
        cmd.Parameters.AddWithValue("@from", filter.From?.ToDateTime(TimeOnly.MinValue));
        cmd.Parameters.AddWithValue("@to", filter.To?.ToDateTime(TimeOnly.MinValue));
        // The search is trimmed, so input made only of spaces behaves as no search.
        cmd.Parameters.AddWithValue("@search", filter.Search.Trim());
        // The page size is forced into 1..200: 0 becomes 1 and 500 becomes 200. A negative offset
        // becomes 0.
        cmd.Parameters.AddWithValue("@limit", Math.Clamp(filter.Limit, 1, 200));
        cmd.Parameters.AddWithValue("@offset", Math.Max(0, filter.Offset));
        var ids = new List<string>();
        // The reader is disposed before the per-id loads begin.
        await using (var r = await cmd.ExecuteReaderAsync(token))
            while (await r.ReadAsync(token)) ids.Add(Text(r, 0));
        var result = new List<Quotation>();
        foreach (var id in ids) { var q = await GetAsync(id, token); if (q != null) result.Add(q); }
        return result;
    }

    /// <summary>
    /// Returns null when no quote has this id. The header is built first with an empty item list,
    /// and the items are attached afterwards through a with-copy.
    /// </summary>
    public async Task<Quotation?> GetAsync(string id, CancellationToken token = default)
    {
        await using var c = await connectionFactory.OpenAsync(token);
        await using var cmd = new MySqlCommand("SELECT quote_id,quote_number,branch_id,status,revision,customer_id,customer_name,customer_document,customer_phone,customer_email,seller_id,seller_name,operator_id,operator_name,terminal_id,valid_until,notes,subtotal,discount_total,total,converted_sale_id,converted_sale_number,created_at,updated_at,surcharge_total FROM quotes WHERE quote_id=@id", c);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(token);
        if (!await r.ReadAsync(token)) return null;
        // Column ordinals follow the SELECT list, so the two must change together. Nullable
        // columns map to null: customer, seller, valid-until, and the converted sale id and
        // number. Status text is parsed case-insensitively, which matches the lower-case form
        // written elsewhere.
        var q = new Quotation(Text(r,0), r.GetInt64(1), r.GetInt64(2), Enum.Parse<QuotationStatus>(r.GetString(3), true), r.GetInt64(4), r.IsDBNull(5)?null:r.GetInt64(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.IsDBNull(10)?null:r.GetInt64(10), r.GetString(11), r.GetInt64(12), r.GetString(13), r.GetString(14), r.IsDBNull(15)?null:DateOnly.FromDateTime(r.GetDateTime(15)), r.GetString(16), r.GetDecimal(17), r.GetDecimal(18), r.GetDecimal(19), [], r.IsDBNull(20)?null:r.GetString(20), r.IsDBNull(21)?null:r.GetInt64(21), r.GetDateTime(22), r.GetDateTime(23), r.GetDecimal(24));
        // The header reader must be closed before the items command can run, because a
        // MySqlConnector connection allows only one open reader.
        await r.DisposeAsync();
        // Ordering by line_number gives back the 1..n order that SaveAsync wrote.
        await using var items = new MySqlCommand("SELECT item_id,product_id,product_sync_uuid,product_code,barcode,product_name,unit,quantity,unit_price,discount_amount,total FROM quote_items WHERE quote_id=@id ORDER BY line_number", c);
        items.Parameters.AddWithValue("@id", id);
        var list = new List<QuotationItem>();
        await using var ir = await items.ExecuteReaderAsync(token);
        while (await ir.ReadAsync(token)) list.Add(new(Text(ir,0), ir.IsDBNull(1)?null:ir.GetInt64(1), ir.GetString(2), ir.GetString(3), ir.GetString(4), ir.GetString(5), ir.GetString(6), ir.GetDecimal(7), ir.GetDecimal(8), ir.GetDecimal(9), ir.GetDecimal(10)));
        return q with { Items = list };
    }

    /// <summary>
    /// Handles both create and update. A Number above 0 marks an existing quote, and 0 or less
    /// marks a new one that needs a number. Business outcomes are returned as result codes after a
    /// rollback. On success, the committed quote is read again.
    /// </summary>
    public async Task<QuotationSaveResult> SaveAsync(Quotation q, string operationId, CancellationToken token = default)
    {
        await using var c = await connectionFactory.OpenAsync(token);
        await using var tx = await c.BeginTransactionAsync(token);
        try
        {
            if (q.Number > 0)
            {
                // This checks the caller's copy first. The check is repeated on the locked row
                // below, because the stored status may differ.
                if (!QuotationStatePolicy.CanEdit(q.Status)) { await tx.RollbackAsync(token); return new(false,"STATUS_LOCKED",null); }
                // FOR UPDATE holds the row lock until commit or rollback, so no other save or
                // transition can change the status or revision in between.
                await using var read = new MySqlCommand("SELECT status,revision FROM quotes WHERE quote_id=@id FOR UPDATE", c, tx);
                read.Parameters.AddWithValue("@id", q.Id);
                await using var r = await read.ExecuteReaderAsync(token);
                if (!await r.ReadAsync(token)) { await r.DisposeAsync(); await tx.RollbackAsync(token); return new(false,"NOT_FOUND",null); }
                var status = Enum.Parse<QuotationStatus>(r.GetString(0), true);
                var rev = r.GetInt64(1);
                await r.DisposeAsync();
                if (!QuotationStatePolicy.CanEdit(status)) { await tx.RollbackAsync(token); return new(false,"STATUS_LOCKED",null); }
                if (rev != q.Revision) { await tx.RollbackAsync(token); return new(false,"REVISION_CONFLICT",null); }
            }

            var number = q.Number;
            if (number <= 0)
            {
                // This is a per-branch counter, keyed "branch:<id>". LAST_INSERT_ID(expr) exposes
                // the stored next_number as LastInsertedId. The first quote of a branch stores 2
                // and gets number 1. If the row holds 7, it becomes 8 and the quote gets 7.
                await using var seq = new MySqlCommand("INSERT INTO quote_sequences(sequence_key,next_number) VALUES(@key,LAST_INSERT_ID(2)) ON DUPLICATE KEY UPDATE next_number=LAST_INSERT_ID(next_number+1)", c, tx);
                seq.Parameters.AddWithValue("@key", $"branch:{q.BranchId}");
                await seq.ExecuteNonQueryAsync(token);
                number = seq.LastInsertedId == 0 ? 1 : seq.LastInsertedId - 1;
            }

            // A new id is inserted with revision 1. For an existing id, each column is overwritten
            // only when the stored revision equals the caller's. Revision is assigned last because
            // the assignments apply in order, so the earlier IF tests still see the old value.
            // quote_number, branch, operator and terminal are set only on the first insert.
            await using var cmd = new MySqlCommand("INSERT INTO quotes(quote_id,quote_number,branch_id,status,revision,customer_id,customer_name,customer_document,customer_phone,customer_email,seller_id,seller_name,operator_id,operator_name,terminal_id,valid_until,notes,subtotal,discount_total,surcharge_total,total) VALUES(@id,@number,@branch,@status,1,@customer,@customerName,@document,@phone,@email,@seller,@sellerName,@operator,@operatorName,@terminal,@valid,@notes,@subtotal,@discount,@surcharge,@total) ON DUPLICATE KEY UPDATE surcharge_total=IF(revision=@revision,VALUES(surcharge_total),surcharge_total), status=IF(revision=@revision,VALUES(status),status),customer_id=IF(revision=@revision,VALUES(customer_id),customer_id),customer_name=IF(revision=@revision,VALUES(customer_name),customer_name),customer_document=IF(revision=@revision,VALUES(customer_document),customer_document),customer_phone=IF(revision=@revision,VALUES(customer_phone),customer_phone),customer_email=IF(revision=@revision,VALUES(customer_email),customer_email),seller_id=IF(revision=@revision,VALUES(seller_id),seller_id),seller_name=IF(revision=@revision,VALUES(seller_name),seller_name),valid_until=IF(revision=@revision,VALUES(valid_until),valid_until),notes=IF(revision=@revision,VALUES(notes),notes),subtotal=IF(revision=@revision,VALUES(subtotal),subtotal),discount_total=IF(revision=@revision,VALUES(discount_total),discount_total),total=IF(revision=@revision,VALUES(total),total),revision=IF(revision=@revision,revision+1,revision)", c, tx);
            Add(cmd, q, number);
            int rows;
            rows = await cmd.ExecuteNonQueryAsync(token);
            // A stale revision leaves the row unchanged. A zero affected-row count is reported as
            // a revision conflict.
            if (rows == 0) { await tx.RollbackAsync(token); return new(false,"REVISION_CONFLICT",null); }

            // Items are replaced as a whole. Every stored line is deleted, and the current list is
            // inserted again with line numbers 1..n in list order.
            await using var delete = new MySqlCommand("DELETE FROM quote_items WHERE quote_id=@id", c, tx);
            delete.Parameters.AddWithValue("@id", q.Id);
            await delete.ExecuteNonQueryAsync(token);
            var line = 0;
            foreach (var item in q.Items)
            {
                await using var it = new MySqlCommand("INSERT INTO quote_items(item_id,quote_id,line_number,product_id,product_sync_uuid,product_code,barcode,product_name,unit,quantity,unit_price,discount_amount,total) VALUES(@item,@quote,@line,@product,@uuid,@code,@barcode,@name,@unit,@qty,@price,@discount,@total)", c, tx);
                it.Parameters.AddWithValue("@item", item.Id); it.Parameters.AddWithValue("@quote", q.Id); it.Parameters.AddWithValue("@line", ++line); it.Parameters.AddWithValue("@product", (object?)item.ProductId ?? DBNull.Value); it.Parameters.AddWithValue("@uuid", item.ProductSyncUuid); it.Parameters.AddWithValue("@code", item.Code); it.Parameters.AddWithValue("@barcode", item.Barcode); it.Parameters.AddWithValue("@name", item.Name); it.Parameters.AddWithValue("@unit", item.Unit); it.Parameters.AddWithValue("@qty", item.Quantity); it.Parameters.AddWithValue("@price", item.UnitPrice); it.Parameters.AddWithValue("@discount", item.Discount); it.Parameters.AddWithValue("@total", item.Total);
                await it.ExecuteNonQueryAsync(token);
            }
            // The outbox entry is queued after the quote write, because it copies the revision
            // that is now stored.
            await QueueAsync(c, tx, q.Id);
            // operationId is stored as operation_uuid. A MySQL duplicate-key error 1062 from this
            // or any earlier statement is caught below, rolled back and reported as
            // OPERATION_CONFLICT.
            await OperationAsync(c, tx, operationId, q.Id, "SAVE", q.OperatorId, q.OperatorName, q.TerminalId);
            await tx.CommitAsync(token);
            // The copy is read on a new connection after commit, so it carries the incremented
            // revision.
            return new(true,"SAVED", await GetAsync(q.Id, token));
        }
        catch (MySqlException ex) when (ex.Number == 1062) { await tx.RollbackAsync(token); return new(false,"OPERATION_CONFLICT",null); }
    }

    /// <summary>
    /// A plain status change against the revision the caller expects. It clears any lease and sale
    /// reference.
    /// </summary>
    public Task<QuotationTransitionResult> TransitionAsync(string id,long expectedRevision,QuotationStatus status,string operationId,long operatorId,string operatorName,string terminalId,CancellationToken token=default)=>TransitionCore(id,expectedRevision,status,operationId,operatorId,operatorName,terminalId,null,null,token);
    /// <summary>
    /// The lease expiry is computed in UTC, which matches the UtcNow comparison in TransitionCore.
    /// </summary>
    public Task<QuotationTransitionResult> BeginConversionAsync(string id,long expectedRevision,string operationId,long operatorId,string operatorName,string terminalId,TimeSpan lease,CancellationToken token=default)=>TransitionCore(id,expectedRevision,QuotationStatus.Converting,operationId,operatorId,operatorName,terminalId,null,DateTime.UtcNow+lease,token);
    /// <summary>
    /// Uses the stored revision and operator, so the caller passes no expected revision. If the
    /// revision moves between this read and the locked read, the result is REVISION_CONFLICT.
    /// </summary>
    public async Task<QuotationTransitionResult> CompleteConversionAsync(string id,string operationId,string terminalId,string saleId,long saleNumber,CancellationToken token=default)
    { var q=await GetAsync(id,token); return q is null ? new(false,"NOT_FOUND") : await TransitionCore(id,q.Revision,QuotationStatus.Converted,operationId,q.OperatorId,q.OperatorName,terminalId,(saleId,saleNumber),null,token); }
    /// <summary>
    /// Returns the quote to Open in the same way, clearing the owner, expiry and sale fields.
    /// </summary>
    public async Task<QuotationTransitionResult> ReleaseConversionAsync(string id,string operationId,string terminalId,CancellationToken token=default)
    { var q=await GetAsync(id,token); return q is null ? new(false,"NOT_FOUND") : await TransitionCore(id,q.Revision,QuotationStatus.Open,operationId,q.OperatorId,q.OperatorName,terminalId,null,null,token); }

    /// <summary>
    /// Locks the row, then checks in order: existence, revision, allowed transition, then lease
    /// ownership. An early return leaves the transaction uncommitted, and disposing it rolls the
    /// transaction back.
    /// </summary>
    private async Task<QuotationTransitionResult> TransitionCore(string id,long revision,QuotationStatus target,string op,long operatorId,string operatorName,string terminal,(string,long)? sale,DateTime? lease,CancellationToken token)
    {
        await using var c=await connectionFactory.OpenAsync(token);
        await using var tx=await c.BeginTransactionAsync(token);
        await using var read=new MySqlCommand("SELECT status,revision,conversion_owner_terminal,conversion_expires_at FROM quotes WHERE quote_id=@id FOR UPDATE",c,tx);
        read.Parameters.AddWithValue("@id",id);
        await using var r=await read.ExecuteReaderAsync(token);
        if(!await r.ReadAsync(token)) return new(false,"NOT_FOUND");
        var current=Enum.Parse<QuotationStatus>(r.GetString(0),true);
        var actual=r.GetInt64(1);
        var owner=r.IsDBNull(2)?"":r.GetString(2);
        // A null expiry counts as not expired.
        var leaseExpired=!r.IsDBNull(3)&&r.GetDateTime(3)<=DateTime.UtcNow;
        await r.DisposeAsync();
        if(actual!=revision) return new(false,"REVISION_CONFLICT");
        // Converting to Converting is allowed only as a takeover of an expired lease. Every other
        // pair is decided by QuotationStatePolicy.
        if(!(target==QuotationStatus.Converting&&current==QuotationStatus.Converting&&leaseExpired)&&!QuotationStatePolicy.CanTransition(current,target)) return new(false,"INVALID_TRANSITION");
        // A live lease held by another terminal blocks every target. For example, terminal B
        // cannot complete or release A's five-minute lease until it expires. A lease with no
        // recorded owner blocks no one.
        if(current==QuotationStatus.Converting&&!leaseExpired&&owner.Length>0&&owner!=terminal) return new(false,"CONVERSION_OWNED");
        // The owner, expiry and sale columns are overwritten on every transition. Any target other
        // than Converting clears the owner, and any call without a sale clears the converted sale
        // fields. converted_at and cancelled_at are stamped only when the new status matches.
        await using var update=new MySqlCommand("UPDATE quotes SET status=@status,revision=revision+1,conversion_owner_terminal=@owner,conversion_expires_at=@expires,converted_sale_id=@sale,converted_sale_number=@saleNumber,converted_at=IF(@status='converted',CURRENT_TIMESTAMP(6),converted_at),cancelled_at=IF(@status='cancelled',CURRENT_TIMESTAMP(6),cancelled_at) WHERE quote_id=@id AND revision=@revision",c,tx);
        update.Parameters.AddWithValue("@status",target.ToString().ToLowerInvariant());
        update.Parameters.AddWithValue("@owner",target==QuotationStatus.Converting?terminal:DBNull.Value);
        update.Parameters.AddWithValue("@expires",(object?)lease??DBNull.Value);
        update.Parameters.AddWithValue("@sale",(object?)sale?.Item1??DBNull.Value);
        update.Parameters.AddWithValue("@saleNumber",(object?)sale?.Item2??DBNull.Value);
        update.Parameters.AddWithValue("@id",id);update.Parameters.AddWithValue("@revision",revision);
        await update.ExecuteNonQueryAsync(token);
        // The operation type is the target name in upper case, for example CONVERTED.
        await OperationAsync(c,tx,op,id,target.ToString().ToUpperInvariant(),operatorId,operatorName,terminal);
        await QueueAsync(c,tx,id);
        await tx.CommitAsync(token);
        return new(true,"UPDATED",await GetAsync(id,token));
    }

    /// <summary>
    /// Reads column i as a string. A Guid is returned in its standard form and NULL as "". Any
    /// other value goes through the invariant culture, so numbers format the same under every
    /// locale.
    /// </summary>
    internal static string Text(MySqlDataReader r,int i)=>r.GetValue(i) is Guid g?g.ToString():r.GetValue(i) is DBNull?"":Convert.ToString(r.GetValue(i),CultureInfo.InvariantCulture)??"";
    private static void Add(MySqlCommand c,Quotation q,long number){c.Parameters.AddWithValue("@id",q.Id);c.Parameters.AddWithValue("@number",number);c.Parameters.AddWithValue("@branch",q.BranchId);c.Parameters.AddWithValue("@status",q.Status.ToString().ToLowerInvariant());c.Parameters.AddWithValue("@revision",q.Revision);c.Parameters.AddWithValue("@customer",(object?)q.CustomerId??DBNull.Value);c.Parameters.AddWithValue("@customerName",q.CustomerName);c.Parameters.AddWithValue("@document",q.CustomerDocument);c.Parameters.AddWithValue("@phone",q.CustomerPhone);c.Parameters.AddWithValue("@email",q.CustomerEmail);c.Parameters.AddWithValue("@seller",(object?)q.SellerId??DBNull.Value);c.Parameters.AddWithValue("@sellerName",q.SellerName);c.Parameters.AddWithValue("@operator",q.OperatorId);c.Parameters.AddWithValue("@operatorName",q.OperatorName);c.Parameters.AddWithValue("@terminal",q.TerminalId);c.Parameters.AddWithValue("@valid",(object?)q.ValidUntil?.ToDateTime(TimeOnly.MinValue)??DBNull.Value);c.Parameters.AddWithValue("@notes",q.Notes);c.Parameters.AddWithValue("@subtotal",q.Subtotal);c.Parameters.AddWithValue("@discount",q.Discount);c.Parameters.AddWithValue("@surcharge",q.Surcharge);c.Parameters.AddWithValue("@total",q.Total);}
    /// <summary>
    /// Keeps one outbox row per quote holding the revision now stored. A repeated change resets
    /// confirmed_at and makes the row available immediately. It must run after the quote write in
    /// the same transaction.
    /// </summary>
    private static async Task QueueAsync(MySqlConnection c,MySqlTransaction tx,string id){await using var cmd=new MySqlCommand("INSERT INTO quote_outbox(quote_id,revision) SELECT quote_id,revision FROM quotes WHERE quote_id=@id ON DUPLICATE KEY UPDATE revision=VALUES(revision),confirmed_at=NULL,available_at=CURRENT_TIMESTAMP(6)",c,tx);cmd.Parameters.AddWithValue("@id",id);await cmd.ExecuteNonQueryAsync();}
    /// <summary>
    /// Appends one audit row keyed by the operation id. It shares the caller's transaction, so a
    /// rollback discards it.
    /// </summary>
    private static async Task OperationAsync(MySqlConnection c,MySqlTransaction tx,string op,string id,string type,long operatorId,string operatorName,string terminal){await using var cmd=new MySqlCommand("INSERT INTO quote_operations(operation_uuid,quote_id,operation_type,operator_id,operator_name,terminal_id) VALUES(@op,@id,@type,@operator,@name,@terminal)",c,tx);cmd.Parameters.AddWithValue("@op",op);cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@operator",operatorId);cmd.Parameters.AddWithValue("@name",operatorName);cmd.Parameters.AddWithValue("@terminal",terminal);await cmd.ExecuteNonQueryAsync();}
}
