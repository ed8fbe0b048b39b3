/*
 * Stores table service in the shared MariaDB database: the floor map, opening a table, item edits,
 * status moves, transfers and the closing handshake with a sale. Every attendance change goes
 * through ChangeAsync. It opens one transaction and locks the attendance and its items through
 * ReadAsync. It records the operationId in table_operations, checks the status rule and runs the
 * step. A Rejected thrown anywhere inside rolls everything back, including the operation row and
 * any queued print jobs. Closings pass through ReserveClosingAsync and then ClosingAsync along
 * RESERVED, SALE_ATTACHED and CONFIRMED, or end as CANCELLED. Repeating a step already taken is
 * answered as success.
 */
using System.Text.Json;
using FenviBex.Models;
using MySqlConnector;

namespace FenviBex.Tables;

/// <summary>
/// Mesas no MariaDB compartilhado: cada alteração numa transação com o atendimento travado (FOR UPDATE),
/// chave de operação única contra reenvios e os pedidos de produção gravados na mesma transação.
/// </summary>
public sealed class MariaDbTableRepository(ITableDatabaseConnectionFactory connectionFactory) : ITableRepository
{
    /// <summary>
    /// Cancel reason stored on every item that CancelAttendanceAsync cancels.
    /// </summary>
    private const string CancelAttendanceReason = "Mesa cancelada";

    /// <summary>
    /// Builds one row per active table, plus inactive tables that still hold an attendance. Item
    /// sums count only non-cancelled items and feed ServiceChargePolicy.Calculate, the same way
    /// ReadAsync does. ORDER BY casts the number so that "2" comes before "10", then breaks ties on
    /// the text.
    /// </summary>
    public async Task<IReadOnlyList<TableSummary>> ListMapAsync(CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var cmd = new MySqlCommand("""
            SELECT t.table_id,t.number,t.name,COALESCE(s.name,''),a.status,a.opened_at,a.last_waiter_name,a.last_movement_at,
                   a.service_charge_percentage,a.service_charge_removed,COALESCE(SUM(i.quantity*i.unit_price),0),COALESCE(SUM(i.discount),0)
              FROM tables t
              LEFT JOIN table_sectors s ON s.sector_id=t.sector_id
              LEFT JOIN table_attendances a ON a.active_table_id=t.table_id
              LEFT JOIN table_attendance_items i ON i.attendance_id=a.attendance_id AND i.cancelled=0
             WHERE t.is_active=1 OR a.attendance_id IS NOT NULL
             GROUP BY t.table_id,t.number,t.name,s.name,a.attendance_id,a.status,a.opened_at,a.last_waiter_name,a.last_movement_at,
                      a.service_charge_percentage,a.service_charge_removed
             ORDER BY CAST(t.number AS UNSIGNED),t.number
            """, c);
        var result = new List<TableSummary>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
        {
            // A NULL status means the LEFT JOIN found no attendance whose active_table_id is this
            // table, so the table is shown as Free with total 0.
            var free = r.IsDBNull(4);
            result.Add(new TableSummary(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                free ? TableStatus.Free : Enum.Parse<TableStatus>(r.GetString(4), true),
                free ? 0m : Total(ServiceChargePolicy.Calculate(r.GetDecimal(10), r.GetDecimal(11), r.GetDecimal(8), r.GetBoolean(9))),
                free ? null : Utc(r.GetDateTime(5)), r.IsDBNull(6) ? null : r.GetString(6), free ? null : Utc(r.GetDateTime(7))));
        }
        return result;
    }

    /// <summary>
    /// Opens a table, or joins the attendance already on it, in one transaction. The tables row is
    /// locked first, so two terminals opening the same table are serialized and only one of them
    /// inserts an attendance.
    /// </summary>
    public async Task<TableOpenResult> OpenAsync(long tableId, long operatorId, string operatorName, long? waiterId, string terminalId,
        string operationId, decimal serviceChargePercentage, CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var tx = await c.BeginTransactionAsync(cancellationToken);
        await using (var table = new MySqlCommand("SELECT is_active FROM tables WHERE table_id=@table FOR UPDATE", c, tx))
        {
            table.Parameters.AddWithValue("@table", tableId);
            var active = await table.ExecuteScalarAsync(cancellationToken);
            // No row means the table ID is unknown. Both rejections roll back before anything is
            // written.
            if (active is null) { await tx.RollbackAsync(cancellationToken); return TableOpenResult.Rejected("TABLE_NOT_FOUND"); }
            if (!Convert.ToBoolean(active)) { await tx.RollbackAsync(cancellationToken); return TableOpenResult.Rejected("TABLE_UNAVAILABLE"); }
        }
        // Mesa já aberta: abrir é entrar no atendimento atual.
        var current = await ReadAsync(c, tx, "a.active_table_id=@key", tableId, cancellationToken);
        // When the table already has an attendance, nothing is inserted and no operation row is
        // written; the commit only releases the lock.
        if (current is null)
        {
            var attendanceId = Guid.NewGuid().ToString();
            // active_table_id starts equal to table_id. The map, load and change queries look
            // attendances up by it, and it is set to NULL when the attendance ends. The subquery
            // copies the waiter's name; a null waiterId matches no row and leaves the name NULL.
            await using var insert = new MySqlCommand("""
                INSERT INTO table_attendances(attendance_id,table_id,active_table_id,status,service_charge_percentage,waiter_id,
                    opened_by_id,opened_by_name,terminal_id,last_waiter_name,opened_at,last_movement_at)
                VALUES(@id,@table,@table,@status,@percentage,@waiter,@operator,@operatorName,@terminal,
                    (SELECT name FROM waiters WHERE waiter_id=@waiter),UTC_TIMESTAMP(6),UTC_TIMESTAMP(6))
                """, c, tx);
            insert.Parameters.AddWithValue("@id", attendanceId);
            insert.Parameters.AddWithValue("@table", tableId);
            insert.Parameters.AddWithValue("@status", nameof(TableStatus.Occupied));
            insert.Parameters.AddWithValue("@percentage", serviceChargePercentage);
            insert.Parameters.AddWithValue("@waiter", (object?)waiterId ?? DBNull.Value);
            insert.Parameters.AddWithValue("@operator", operatorId);
            insert.Parameters.AddWithValue("@operatorName", operatorName);
            insert.Parameters.AddWithValue("@terminal", terminalId);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            // The operation row is written after the attendance. A duplicate operationId therefore
            // rolls back the new attendance too and reports OPERATION_CONFLICT.
            if (!await OperationAsync(c, tx, operationId, attendanceId, "OPEN", new(operatorId, operatorName, terminalId), cancellationToken))
            {
                await tx.RollbackAsync(cancellationToken);
                return TableOpenResult.Rejected("OPERATION_CONFLICT");
            }
            // The attendance is read back in the same transaction so the result carries the table
            // number and the computed service charge.
            current = await ReadAsync(c, tx, "a.attendance_id=@key", attendanceId, cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
        // current is non-null here: it was either found before or just inserted and read back.
        return TableOpenResult.Opened(current!);
    }

    /// <summary>
    /// Reads without a transaction or locks. Returns null when the table has no active attendance.
    /// </summary>
    public async Task<TableAttendance?> LoadAsync(long tableId, CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        return await ReadAsync(c, null, "a.active_table_id=@key", tableId, cancellationToken);
    }

    /// <summary>
    /// A null tableId inserts the table and returns the new auto-increment ID; otherwise the table
    /// is updated and the given ID is returned. An update that reports no affected row throws
    /// KeyNotFoundException.
    /// </summary>
    public async Task<long> SaveTableAsync(long? tableId, string number, string name, long? sectorId, bool isActive, CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var cmd = new MySqlCommand(tableId is null
            ? "INSERT INTO tables(sector_id,number,name,is_active) VALUES(@sector,@number,@name,@active)"
            : "UPDATE tables SET sector_id=@sector,number=@number,name=@name,is_active=@active WHERE table_id=@id", c);
        cmd.Parameters.AddWithValue("@id", tableId);
        cmd.Parameters.AddWithValue("@sector", (object?)sectorId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@number", number);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@active", isActive);
        if (await cmd.ExecuteNonQueryAsync(cancellationToken) == 0) throw new KeyNotFoundException("Mesa não encontrada.");
        return tableId ?? cmd.LastInsertedId;
    }

    /// <summary>
    /// Same insert-or-update pattern as SaveTableAsync, applied to waiters.
    /// </summary>
    public async Task<long> SaveWaiterAsync(long? waiterId, string name, bool isActive, CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var cmd = new MySqlCommand(waiterId is null
            ? "INSERT INTO waiters(name,is_active) VALUES(@name,@active)"
            : "UPDATE waiters SET name=@name,is_active=@active WHERE waiter_id=@id", c);
        cmd.Parameters.AddWithValue("@id", waiterId);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@active", isActive);
        if (await cmd.ExecuteNonQueryAsync(cancellationToken) == 0) throw new KeyNotFoundException("Garçom não encontrado.");
        return waiterId ?? cmd.LastInsertedId;
    }

    /// <summary>
    /// Allowed only where TableStatePolicy.CanAddItem holds. Each item is inserted together with
    /// its production print jobs in the same transaction.
    /// </summary>
    public Task<TableOperationResult> AddItemsAsync(string attendanceId, IReadOnlyList<NewTableItem> items, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        ChangeAsync(attendanceId, operationId, "ADD_ITEMS", actor, TableStatePolicy.CanAddItem,
            change => AddAsync(change, items, cancellationToken), cancellationToken);

    /// <summary>
    /// Removal accepts Occupied or InConference, a rule separate from the one for adding. It reuses
    /// CancelItemsAsync with a single cancellation.
    /// </summary>
    public Task<TableOperationResult> RemoveItemAsync(string attendanceId, string itemId, string reason, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        ChangeAsync(attendanceId, operationId, "REMOVE_ITEM", actor, status => status is TableStatus.Occupied or TableStatus.InConference,
            change => CancelItemsAsync(change, [new TableItemCancellation(itemId, reason)], cancellationToken), cancellationToken);

    /// <summary>
    /// The operation type records which way the flag moved. The change is allowed only where
    /// TableStatePolicy.CanStartClosing holds.
    /// </summary>
    public Task<TableOperationResult> SetServiceChargeRemovedAsync(string attendanceId, bool removed, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        ChangeAsync(attendanceId, operationId, removed ? "REMOVE_SERVICE_CHARGE" : "RESTORE_SERVICE_CHARGE", actor, TableStatePolicy.CanStartClosing,
            change => ExecuteAsync(change, "UPDATE table_attendances SET service_charge_removed=@value WHERE attendance_id=@id", removed, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Optimistic check: the locked set of active item IDs must equal expectedActiveItemIds as a
    /// set, ignoring order and case. Otherwise STALE_ATTENDANCE is returned and nothing is written.
    /// Cancellations run before additions, so their print jobs are queued first. A failure on any
    /// item rolls back the whole edit.
    /// </summary>
    public Task<TableOperationResult> ApplyItemEditAsync(string attendanceId, IReadOnlyList<string> expectedActiveItemIds,
        IReadOnlyList<NewTableItem> addedItems, IReadOnlyList<TableItemCancellation> removedItems, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        ChangeAsync(attendanceId, operationId, "EDIT_ITEMS", actor, TableStatePolicy.CanAddItem, async change =>
        {
            var active = change.Attendance.Items.Where(item => !item.Cancelled).Select(item => item.Id);
            if (!active.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expectedActiveItemIds))
                throw new Rejected("STALE_ATTENDANCE", "A mesa foi alterada em outro terminal. Confira os itens e tente de novo.");
            await CancelItemsAsync(change, removedItems, cancellationToken);
            await AddAsync(change, addedItems, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Moves Occupied to InConference and nothing else. WithAttendanceAsync then reloads the
    /// attendance after the commit.
    /// </summary>
    public Task<TableAttendanceOperationResult> StartConferenceAsync(string attendanceId, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        WithAttendanceAsync(ChangeAsync(attendanceId, operationId, "CONFERENCE", actor, status => status == TableStatus.Occupied,
            change => ExecuteAsync(change, "UPDATE table_attendances SET status=@value WHERE attendance_id=@id", nameof(TableStatus.InConference), cancellationToken),
            cancellationToken), attendanceId, cancellationToken);

    /// <summary>
    /// Puts the attendance back to Occupied wherever TableStatePolicy.CanReopen allows it.
    /// </summary>
    public Task<TableAttendanceOperationResult> ReopenAsync(string attendanceId, string reason, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        WithAttendanceAsync(ChangeAsync(attendanceId, operationId, "REOPEN", actor, TableStatePolicy.CanReopen,
            change => ExecuteAsync(change, "UPDATE table_attendances SET status=@value WHERE attendance_id=@id", nameof(TableStatus.Occupied), cancellationToken),
            cancellationToken), attendanceId, cancellationToken);

    public Task<TableAttendanceOperationResult> TransferAsync(string attendanceId, string destinationNumber, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken) =>
        WithAttendanceAsync(ChangeAsync(attendanceId, operationId, "TRANSFER", actor, TableStatePolicy.CanTransfer, async change =>
        {
            long destination;
            // Locks the destination table row. A joined attendance_id means some attendance
            // already holds that table, so a transfer to the table the attendance is already on is
            // refused as TABLE_OCCUPIED.
            await using (var find = new MySqlCommand("""
                SELECT t.table_id,a.attendance_id FROM tables t LEFT JOIN table_attendances a ON a.active_table_id=t.table_id
                 WHERE t.number=@number AND t.is_active=1 FOR UPDATE
                """, change.Connection, change.Transaction))
            {
                find.Parameters.AddWithValue("@number", destinationNumber);
                await using var r = await find.ExecuteReaderAsync(cancellationToken);
                if (!await r.ReadAsync(cancellationToken)) throw new Rejected("TABLE_NOT_FOUND", $"A mesa {destinationNumber} não existe.");
                if (!r.IsDBNull(1)) throw new Rejected("TABLE_OCCUPIED", $"A mesa {destinationNumber} não está livre.");
                destination = r.GetInt64(0);
            }
            // Both table_id and active_table_id move. The map and LoadAsync then find the
            // attendance at the destination, and the source table shows as Free.
            await ExecuteAsync(change, "UPDATE table_attendances SET table_id=@value,active_table_id=@value WHERE attendance_id=@id", destination, cancellationToken);
        }, cancellationToken), attendanceId, cancellationToken);

    /// <summary>
    /// Allowed where TableStatePolicy.CanStartClosing holds. Every active item is cancelled first,
    /// each queuing its cancellation print jobs, and only then does the status change.
    /// </summary>
    public Task<TableOperationResult> CancelAttendanceAsync(string attendanceId, string operationId, TableOperationActor actor,
        CancellationToken cancellationToken) =>
        ChangeAsync(attendanceId, operationId, "CANCEL", actor, TableStatePolicy.CanStartClosing, async change =>
        {
            await CancelItemsAsync(change, change.Attendance.Items.Where(item => !item.Cancelled)
                .Select(item => new TableItemCancellation(item.Id, CancelAttendanceReason)).ToList(), cancellationToken);
            // O atendimento fica guardado com os itens cancelados; só a mesa é liberada.
            await ExecuteAsync(change, "UPDATE table_attendances SET status=@value,active_table_id=NULL,closed_at=UTC_TIMESTAMP(6) WHERE attendance_id=@id",
                "Cancelled", cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// First step of a closing. It locks the closing row and the active attendance, then either
    /// creates the reservation or accepts a retry. A retry with an existing closingId is accepted
    /// only for the same attendance while the closing is still RESERVED and the attendance still
    /// holds its table; any other existing closing is refused as already used.
    /// </summary>
    public async Task<TableClosingReservation> ReserveClosingAsync(string attendanceId, string closingId, TableOperationActor actor,
        CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var tx = await c.BeginTransactionAsync(cancellationToken);
        var closing = await ReadClosingAsync(c, tx, closingId, cancellationToken);
        var attendance = await ReadAsync(c, tx, "a.attendance_id=@key AND a.active_table_id IS NOT NULL", attendanceId, cancellationToken, true);
        // For a new closingId, AwaitingPayment is tested before the general CanStartClosing rule,
        // so a closing already under way on another terminal gets its own message.
        string? refusal = closing is not null
            ? closing.AttendanceId == attendanceId && closing.State == "RESERVED" && attendance is not null ? null : "Este fechamento já foi usado."
            : attendance is null ? "Atendimento não encontrado ou já encerrado."
            : attendance.Status == TableStatus.AwaitingPayment ? "A mesa já está em fechamento em outro terminal."
            : !TableStatePolicy.CanStartClosing(attendance.Status) ? "A mesa não pode ser fechada agora." : null;
        if (refusal is not null)
        {
            await tx.RollbackAsync(cancellationToken);
            // A refusal reports the existing owner terminal when the closing exists, and carries
            // no snapshot.
            return new TableClosingReservation(false, "CLOSING_REFUSED", refusal, closingId, attendanceId, closing?.OwnerTerminalId ?? "", null!);
        }
        // The snapshot is rebuilt from the current locked items on every call, retries included.
        // Its total is the service charge's Base plus Amount.
        var active = attendance!.Items.Where(item => !item.Cancelled).ToList();
        var snapshot = new TableCloseSnapshot(attendanceId, closingId, active, attendance.ServiceCharge, Total(attendance.ServiceCharge));
        // Only a new reservation writes anything. The closing row keeps the previous status so a
        // cancel can restore it. The attendance moves to AwaitingPayment, which RemoveItemAsync
        // and StartConferenceAsync refuse.
        if (closing is null)
        {
            await using var insert = new MySqlCommand("""
                INSERT INTO table_closings(closing_id,attendance_id,owner_terminal_id,previous_status,state,total,created_at,updated_at)
                VALUES(@closing,@attendance,@terminal,@previous,'RESERVED',@total,UTC_TIMESTAMP(6),UTC_TIMESTAMP(6))
                """, c, tx);
            insert.Parameters.AddWithValue("@closing", closingId);
            insert.Parameters.AddWithValue("@attendance", attendanceId);
            insert.Parameters.AddWithValue("@terminal", actor.TerminalId);
            insert.Parameters.AddWithValue("@previous", attendance.Status.ToString());
            insert.Parameters.AddWithValue("@total", snapshot.Total);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            await using var status = new MySqlCommand(
                "UPDATE table_attendances SET status=@status,last_movement_at=UTC_TIMESTAMP(6) WHERE attendance_id=@id", c, tx);
            status.Parameters.AddWithValue("@status", nameof(TableStatus.AwaitingPayment));
            status.Parameters.AddWithValue("@id", attendanceId);
            await status.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
        // On a retry, the owner stays the terminal that first reserved the closing.
        return new TableClosingReservation(true, "RESERVED", "Mesa reservada para fechamento.", closingId, attendanceId,
            closing?.OwnerTerminalId ?? actor.TerminalId, snapshot);
    }

    /// <summary>
    /// Moves RESERVED to SALE_ATTACHED and stores saleId. The attendance itself is not touched.
    /// </summary>
    public Task<TableOperationResult> AttachLocalSaleAsync(string closingId, string saleId, TableOperationActor actor,
        CancellationToken cancellationToken) =>
        ClosingAsync(closingId, saleId, "RESERVED", "SALE_ATTACHED", null, cancellationToken);

    /// <summary>
    /// Moves SALE_ATTACHED to CONFIRMED for the same sale. It closes the attendance and frees the
    /// table by clearing active_table_id.
    /// </summary>
    public Task<TableOperationResult> ConfirmClosingAsync(string closingId, string saleId, TableOperationActor actor,
        CancellationToken cancellationToken) =>
        ClosingAsync(closingId, saleId, "SALE_ATTACHED", "CONFIRMED",
            "UPDATE table_attendances SET status='Closed',active_table_id=NULL,closed_at=UTC_TIMESTAMP(6),last_movement_at=UTC_TIMESTAMP(6) WHERE attendance_id=@attendance",
            cancellationToken);

    /// <summary>
    /// Moves RESERVED to CANCELLED. The attendance gets back its stored previous status, but only
    /// if it is still AwaitingPayment.
    /// </summary>
    public Task<TableOperationResult> CancelClosingBeforeEffectsAsync(string closingId, TableOperationActor actor,
        CancellationToken cancellationToken) =>
        ClosingAsync(closingId, null, "RESERVED", "CANCELLED",
            "UPDATE table_attendances SET status=@previous WHERE attendance_id=@attendance AND status='AwaitingPayment'",
            cancellationToken);

    /// <summary>Avança o fechamento de <paramref name="from"/> para <paramref name="to"/>; repetir um passo já dado é aceito.</summary>
    private async Task<TableOperationResult> ClosingAsync(string closingId, string? saleId, string from, string to, string? attendanceSql,
        CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var tx = await c.BeginTransactionAsync(cancellationToken);
        var closing = await ReadClosingAsync(c, tx, closingId, cancellationToken);
        if (closing is null)
        {
            await tx.RollbackAsync(cancellationToken);
            return new(false, "NOT_FOUND", "Fechamento da mesa não encontrado.");
        }
        // A null saleId (the cancel path), or a closing with no sale yet, matches any sale. Two
        // different non-null sales never match.
        var sameSale = saleId is null || closing.SaleId is null || closing.SaleId == saleId;
        // Already-done check. A repeat of the target state, or a later state when the target is
        // SALE_ATTACHED or CONFIRMED, returns success without writing. For example,
        // AttachLocalSaleAsync on a CONFIRMED closing with the same sale returns (true,
        // SALE_ATTACHED). CANCELLED ranks -1, so a cancel counts as done only when the state is
        // already CANCELLED.
        if (sameSale && (closing.State == to || Step(to) > 0 && Step(closing.State) >= Step(to)))
        {
            await tx.RollbackAsync(cancellationToken);
            return new(true, to, "Fechamento já registrado.");
        }
        // Any other state, or a different sale, is a conflict. For example, cancelling a
        // SALE_ATTACHED closing lands here and gets the reconciliation message because a sale is
        // stored.
        if (closing.State != from || !sameSale)
        {
            await tx.RollbackAsync(cancellationToken);
            return new(false, "CLOSING_CONFLICT", closing.SaleId is null
                ? "O fechamento da mesa não está mais reservado."
                : "A venda já foi salva; a mesa aguarda reconciliação.");
        }
        // COALESCE keeps the stored sale when saleId is null, so a cancel never clears it.
        await using (var update = new MySqlCommand(
            "UPDATE table_closings SET state=@state,sale_id=COALESCE(@sale,sale_id),updated_at=UTC_TIMESTAMP(6) WHERE closing_id=@closing", c, tx))
        {
            update.Parameters.AddWithValue("@state", to);
            update.Parameters.AddWithValue("@sale", saleId);
            update.Parameters.AddWithValue("@closing", closingId);
            await update.ExecuteNonQueryAsync(cancellationToken);
        }
        // The attendance update runs in the same transaction as the closing state change. Both
        // @previous and @attendance are bound whether the statement uses them or not.
        if (attendanceSql is not null)
        {
            await using var attendance = new MySqlCommand(attendanceSql, c, tx);
            attendance.Parameters.AddWithValue("@previous", closing.PreviousStatus);
            attendance.Parameters.AddWithValue("@attendance", closing.AttendanceId);
            await attendance.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
        return new(true, to, "Fechamento atualizado.");
    }

    /// <summary>
    /// Shared frame for attendance changes. It locks the active attendance and its items, inserts
    /// the operation row, checks the status, runs work, touches last_movement_at and commits, in
    /// that order. Because the operation row comes before the status check, a resent operationId
    /// reports OPERATION_CONFLICT even after the status has moved. A rejection rolls that row back,
    /// so a refused operationId can be sent again.
    /// </summary>
    private async Task<TableOperationResult> ChangeAsync(string attendanceId, string operationId, string type, TableOperationActor actor,
        Func<TableStatus, bool> allowed, Func<Change, Task> work, CancellationToken cancellationToken)
    {
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        await using var tx = await c.BeginTransactionAsync(cancellationToken);
        try
        {
            // Only attendances still holding a table qualify; cancelled or closed ones give
            // NOT_FOUND.
            var attendance = await ReadAsync(c, tx, "a.attendance_id=@key AND a.active_table_id IS NOT NULL", attendanceId, cancellationToken, true)
                ?? throw new Rejected("NOT_FOUND", "Atendimento não encontrado ou já encerrado.");
            if (!await OperationAsync(c, tx, operationId, attendanceId, type, actor, cancellationToken))
                throw new Rejected("OPERATION_CONFLICT", "Esta operação já foi registrada.");
            if (!allowed(attendance.Status))
                throw new Rejected("INVALID_STATUS", attendance.Status switch
                {
                    TableStatus.InConference => "A mesa está em conferência. Reabra a mesa para continuar.",
                    TableStatus.AwaitingPayment => "A mesa está em fechamento.",
                    _ => "Operação não permitida no estado atual da mesa."
                });
            // work sees the snapshot locked above, not rows it writes itself during the change.
            await work(new Change(c, tx, attendance, actor));
            // Every successful change bumps last_movement_at, which the map query returns.
            await using var touch = new MySqlCommand("UPDATE table_attendances SET last_movement_at=UTC_TIMESTAMP(6) WHERE attendance_id=@id", c, tx);
            touch.Parameters.AddWithValue("@id", attendanceId);
            await touch.ExecuteNonQueryAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return new(true, "OK", "Mesa atualizada.");
        }
        catch (Rejected rejected)
        {
            // The rollback ignores the caller's token, so a cancelled request still releases its
            // locks. Exceptions of other types are not caught here and leave the transaction
            // uncommitted.
            await tx.RollbackAsync(CancellationToken.None);
            return new(false, rejected.Code, rejected.Message);
        }
    }

    /// <summary>
    /// Runs the change, then reloads the attendance by ID on a new connection after the commit. A
    /// failed change returns no attendance. The reload takes no lock, so it can already include a
    /// later change made by another terminal.
    /// </summary>
    private async Task<TableAttendanceOperationResult> WithAttendanceAsync(Task<TableOperationResult> change, string attendanceId,
        CancellationToken cancellationToken)
    {
        var result = await change;
        if (!result.Success) return new(false, result.Code, result.Message, null!);
        await using var c = await connectionFactory.OpenAsync(cancellationToken);
        return new(true, result.Code, result.Message, (await ReadAsync(c, null, "a.attendance_id=@key", attendanceId, cancellationToken))!);
    }

    /// <summary>
    /// Inserts each item under a new GUID and queues its production print jobs right after it. A
    /// null destination list is stored as an empty JSON array.
    /// </summary>
    private static async Task AddAsync(Change change, IReadOnlyList<NewTableItem> items, CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            await using var insert = new MySqlCommand("""
                INSERT INTO table_attendance_items(item_id,attendance_id,product_id,product_sync_uuid,barcode,name,unit,quantity,unit_price,discount,
                    notes,waiter_id,waiter_name,production_destinations,composition_json,created_at)
                VALUES(@item,@attendance,@product,@uuid,@barcode,@name,@unit,@quantity,@price,@discount,@notes,@waiter,@waiterName,@destinations,@composition,UTC_TIMESTAMP(6))
                """, change.Connection, change.Transaction);
            insert.Parameters.AddWithValue("@item", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("@attendance", change.Attendance.Id);
            insert.Parameters.AddWithValue("@product", item.ProductId);
            insert.Parameters.AddWithValue("@uuid", item.ProductSyncUuid);
            insert.Parameters.AddWithValue("@barcode", item.Barcode ?? "");
            insert.Parameters.AddWithValue("@name", item.Name);
            insert.Parameters.AddWithValue("@unit", item.Unit);
            insert.Parameters.AddWithValue("@quantity", item.Quantity);
            insert.Parameters.AddWithValue("@price", item.UnitPrice);
            insert.Parameters.AddWithValue("@discount", item.Discount);
            insert.Parameters.AddWithValue("@notes", item.Notes);
            insert.Parameters.AddWithValue("@waiter", item.WaiterId);
            insert.Parameters.AddWithValue("@waiterName", item.WaiterName);
            insert.Parameters.AddWithValue("@destinations", JsonSerializer.Serialize(item.ProductionDestinations ?? []));
            insert.Parameters.AddWithValue("@composition", item.CompositionJson);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            await PrintJobsAsync(change, "ORDER", item.Name, item.Unit, item.Quantity, item.Notes, item.ProductionDestinations, cancellationToken);
        }
        // The last item with a non-blank waiter name sets last_waiter_name. For example, items
        // launched by X, then Y, then one with no name leave Y. If no item has a name, the field
        // is left as it was.
        if (items.LastOrDefault(item => !string.IsNullOrWhiteSpace(item.WaiterName)) is { } waiter)
            await ExecuteAsync(change, "UPDATE table_attendances SET last_waiter_name=@value WHERE attendance_id=@id", waiter.WaiterName!, cancellationToken);
    }

    /// <summary>
    /// Each cancellation must name an item that is active in the locked snapshot, with IDs compared
    /// ignoring case. The UPDATE is guarded by cancelled=0 and must hit exactly one row. The
    /// snapshot is not updated as items are cancelled, so an item listed twice passes the first
    /// check but hits zero rows the second time, raising STALE_ATTENDANCE and rolling back the
    /// whole change.
    /// </summary>
    private static async Task CancelItemsAsync(Change change, IReadOnlyList<TableItemCancellation> items, CancellationToken cancellationToken)
    {
        foreach (var cancellation in items)
        {
            var item = change.Attendance.Items.FirstOrDefault(entry => !entry.Cancelled && entry.Id.Equals(cancellation.ItemId, StringComparison.OrdinalIgnoreCase))
                ?? throw new Rejected("STALE_ATTENDANCE", "O item não está mais ativo na mesa. Confira os itens e tente de novo.");
            await using var update = new MySqlCommand(
                "UPDATE table_attendance_items SET cancelled=1,cancel_reason=@reason,cancelled_at=UTC_TIMESTAMP(6) WHERE item_id=@item AND cancelled=0",
                change.Connection, change.Transaction);
            update.Parameters.AddWithValue("@reason", cancellation.Reason);
            update.Parameters.AddWithValue("@item", item.Id);
            if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new Rejected("STALE_ATTENDANCE", "O item não está mais ativo na mesa. Confira os itens e tente de novo.");
            // The cancellation print job carries no notes.
            await PrintJobsAsync(change, "CANCELLATION", item.Name, item.Unit, item.Quantity, null, item.ProductionDestinations, cancellationToken);
        }
    }

    /// <summary>Um pedido de produção por destino lógico do item, lido pela fila de impressão.</summary>
    private static async Task PrintJobsAsync(Change change, string type, string name, string unit, decimal quantity, string? notes,
        IReadOnlyList<string>? destinations, CancellationToken cancellationToken)
    {
        // Null or empty destinations queue nothing and skip the sector query.
        foreach (var destination in destinations ?? [])
        {
            // The sector is read at most once per Change and reused for every job in it.
            change.Sector ??= await SectorAsync(change, cancellationToken);
            // The payload time comes from this process's local clock, while created_at comes from
            // the database server.
            var payload = new TableProductionPrintPayload(type, change.Attendance.TableNumber, change.Sector, change.Actor.OperatorName,
                name, unit, quantity, notes, destination, DateTimeOffset.Now);
            await using var insert = new MySqlCommand(
                "INSERT INTO table_print_jobs(attendance_id,job_type,logical_destination,payload_json,state,created_at) VALUES(@attendance,@type,@destination,@payload,'PENDING',CURRENT_TIMESTAMP(6))",
                change.Connection, change.Transaction);
            insert.Parameters.AddWithValue("@attendance", change.Attendance.Id);
            insert.Parameters.AddWithValue("@type", type);
            insert.Parameters.AddWithValue("@destination", destination);
            insert.Parameters.AddWithValue("@payload", JsonSerializer.Serialize(payload));
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns an empty string when the table has no sector.
    /// </summary>
    private static async Task<string> SectorAsync(Change change, CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(
            "SELECT COALESCE(s.name,'') FROM tables t LEFT JOIN table_sectors s ON s.sector_id=t.sector_id WHERE t.table_id=@table",
            change.Connection, change.Transaction);
        cmd.Parameters.AddWithValue("@table", change.Attendance.TableId);
        return MariaDbValueConverter.Text(await cmd.ExecuteScalarAsync(cancellationToken));
    }

    private static async Task ExecuteAsync(Change change, string sql, object value, CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(sql, change.Connection, change.Transaction);
        cmd.Parameters.AddWithValue("@value", value);
        cmd.Parameters.AddWithValue("@id", change.Attendance.Id);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false only on a duplicate key, meaning this operationId was already recorded. Other
    /// database errors propagate.
    /// </summary>
    private static async Task<bool> OperationAsync(MySqlConnection c, MySqlTransaction tx, string operationId, string attendanceId, string type,
        TableOperationActor actor, CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand("""
            INSERT INTO table_operations(operation_uuid,attendance_id,operation_type,operator_id,operator_name,terminal_id)
            VALUES(@operation,@attendance,@type,@operator,@operatorName,@terminal)
            """, c, tx);
        cmd.Parameters.AddWithValue("@operation", operationId);
        cmd.Parameters.AddWithValue("@attendance", attendanceId);
        cmd.Parameters.AddWithValue("@type", type);
        cmd.Parameters.AddWithValue("@operator", actor.OperatorId);
        cmd.Parameters.AddWithValue("@operatorName", actor.OperatorName);
        cmd.Parameters.AddWithValue("@terminal", actor.TerminalId);
        try { await cmd.ExecuteNonQueryAsync(cancellationToken); return true; }
        catch (MySqlException exception) when (exception.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { return false; }
    }

    private static async Task<TableAttendance?> ReadAsync(MySqlConnection c, MySqlTransaction? tx, string where, object key,
        CancellationToken cancellationToken, bool forUpdate = false)
    {
        string id; long tableId; string number; TableStatus status; decimal percentage; bool removed;
        await using (var cmd = new MySqlCommand(
            "SELECT a.attendance_id,a.table_id,t.number,a.status,a.service_charge_percentage,a.service_charge_removed FROM table_attendances a " +
            "JOIN tables t ON t.table_id=a.table_id WHERE " + where + (forUpdate ? " FOR UPDATE" : ""), c, tx))
        {
            cmd.Parameters.AddWithValue("@key", key);
            await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
            // When no attendance matches, null is returned before any items are read.
            if (!await r.ReadAsync(cancellationToken)) return null;
            id = MariaDbValueConverter.Text(r.GetValue(0)); tableId = r.GetInt64(1); number = r.GetString(2);
            status = Enum.Parse<TableStatus>(r.GetString(3), true); percentage = r.GetDecimal(4); removed = r.GetBoolean(5);
        }
        var items = new List<TableAttendanceItem>();
        // Items come in insertion order, with ties broken by ID. Cancelled items are included and
        // flagged.
        await using (var cmd = new MySqlCommand(
            "SELECT item_id,product_id,name,unit,quantity,unit_price,discount,cancelled,production_destinations,composition_json " +
            "FROM table_attendance_items WHERE attendance_id=@id ORDER BY created_at,item_id" + (forUpdate ? " FOR UPDATE" : ""), c, tx))
        {
            cmd.Parameters.AddWithValue("@id", id);
            await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await r.ReadAsync(cancellationToken))
                items.Add(new TableAttendanceItem(MariaDbValueConverter.Text(r.GetValue(0)), r.GetInt32(1), r.GetString(2), r.GetString(3),
                    r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6), r.GetBoolean(7),
                    JsonSerializer.Deserialize<List<string>>(r.GetString(8)), r.IsDBNull(9) ? null : r.GetString(9)));
        }
        // The service charge is computed from active items only. For example, 2 × 10.00 and 1 ×
        // 5.00 with discounts of 1.00 and 0 give Calculate(25.00, 1.00, percentage, removed).
        var active = items.Where(item => !item.Cancelled).ToList();
        return new TableAttendance(id, tableId, number, status, items,
            ServiceChargePolicy.Calculate(active.Sum(item => item.Quantity * item.UnitPrice), active.Sum(item => item.Discount), percentage, removed));
    }

    /// <summary>
    /// Locks the closing row for the rest of the transaction. Returns null when the closing ID is
    /// unknown.
    /// </summary>
    private static async Task<ClosingRow?> ReadClosingAsync(MySqlConnection c, MySqlTransaction tx, string closingId, CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(
            "SELECT attendance_id,owner_terminal_id,previous_status,state,sale_id FROM table_closings WHERE closing_id=@closing FOR UPDATE", c, tx);
        cmd.Parameters.AddWithValue("@closing", closingId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken)
            ? new ClosingRow(MariaDbValueConverter.Text(r.GetValue(0)), r.GetString(1), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4))
            : null;
    }

    /// <summary>
    /// Ranks closing states for the already-done check in ClosingAsync. CANCELLED and any unknown
    /// state rank -1.
    /// </summary>
    private static int Step(string state) => state switch { "RESERVED" => 0, "SALE_ATTACHED" => 1, "CONFIRMED" => 2, _ => -1 };

    /// <summary>
    /// The total shown and stored is the charge's Base plus its Amount.
    /// </summary>
    private static decimal Total(TableServiceCharge charge) => charge.Base + charge.Amount;

    /// <summary>
    /// Sets Kind to UTC without shifting the value, which gives an offset of zero.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Context handed to each work delegate in ChangeAsync. Sector is a cache that PrintJobsAsync
    /// fills on first use.
    /// </summary>
    private sealed class Change(MySqlConnection connection, MySqlTransaction transaction, TableAttendance attendance, TableOperationActor actor)
    {
        public MySqlConnection Connection { get; } = connection;
        public MySqlTransaction Transaction { get; } = transaction;
        public TableAttendance Attendance { get; } = attendance;
        public TableOperationActor Actor { get; } = actor;
        public string? Sector { get; set; }
    }

    /// <summary>
    /// One row of table_closings. SaleId stays null until a sale is attached.
    /// </summary>
    private sealed record ClosingRow(string AttendanceId, string OwnerTerminalId, string PreviousStatus, string State, string? SaleId);

    /// <summary>
    /// Carries a result code. ChangeAsync catches it, rolls back and turns it into a failed result.
    /// </summary>
    private sealed class Rejected(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
