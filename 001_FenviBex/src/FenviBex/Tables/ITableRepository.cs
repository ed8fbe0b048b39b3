/*
 * Storage contract for table service: the floor map, opening and loading attendances, registering
 * tables and waiters, item and status changes, and the closing handshake with a sale. Change
 * methods take an operationId and a TableOperationActor. In MariaDbTableRepository a repeated
 * operationId is refused, and each change runs in one transaction with the attendance locked.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

/// <summary>Mesas, atendimentos, itens e fechamentos no banco compartilhado.</summary>
public interface ITableRepository
{
    Task<IReadOnlyList<TableSummary>> ListMapAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Opening a table that already has an active attendance returns that attendance instead of a
    /// new one.
    /// </summary>
    Task<TableOpenResult> OpenAsync(long tableId, long operatorId, string operatorName, long? waiterId, string terminalId,
        string operationId, decimal serviceChargePercentage, CancellationToken cancellationToken);

    Task<TableAttendance?> LoadAsync(long tableId, CancellationToken cancellationToken);

    /// <summary>
    /// A null tableId inserts a new table, otherwise the existing one is updated. The table ID is
    /// returned either way.
    /// </summary>
    Task<long> SaveTableAsync(long? tableId, string number, string name, long? sectorId, bool isActive, CancellationToken cancellationToken);

    Task<long> SaveWaiterAsync(long? waiterId, string name, bool isActive, CancellationToken cancellationToken);

    Task<TableOperationResult> AddItemsAsync(string attendanceId, IReadOnlyList<NewTableItem> items, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    Task<TableOperationResult> RemoveItemAsync(string attendanceId, string itemId, string reason, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    Task<TableOperationResult> SetServiceChargeRemovedAsync(string attendanceId, bool removed, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    /// <summary>
    /// expectedActiveItemIds is the set of active items the caller saw. If the current set differs,
    /// the whole edit is refused.
    /// </summary>
    Task<TableOperationResult> ApplyItemEditAsync(string attendanceId, IReadOnlyList<string> expectedActiveItemIds,
        IReadOnlyList<NewTableItem> addedItems, IReadOnlyList<TableItemCancellation> removedItems, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    Task<TableAttendanceOperationResult> StartConferenceAsync(string attendanceId, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    Task<TableAttendanceOperationResult> ReopenAsync(string attendanceId, string reason, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    Task<TableAttendanceOperationResult> TransferAsync(string attendanceId, string destinationNumber, string operationId,
        TableOperationActor actor, CancellationToken cancellationToken);

    Task<TableOperationResult> CancelAttendanceAsync(string attendanceId, string operationId, TableOperationActor actor,
        CancellationToken cancellationToken);

    /// <summary>
    /// A closing runs ReserveClosingAsync, then AttachLocalSaleAsync and ConfirmClosingAsync with
    /// the same closingId and saleId. Repeating a step already done is reported as success.
    /// </summary>
    Task<TableClosingReservation> ReserveClosingAsync(string attendanceId, string closingId, TableOperationActor actor,
        CancellationToken cancellationToken);

    Task<TableOperationResult> AttachLocalSaleAsync(string closingId, string saleId, TableOperationActor actor,
        CancellationToken cancellationToken);

    Task<TableOperationResult> ConfirmClosingAsync(string closingId, string saleId, TableOperationActor actor,
        CancellationToken cancellationToken);

    /// <summary>
    /// Only a reservation that has no sale attached yet can be undone here. The attendance gets
    /// back the status it had before the reservation.
    /// </summary>
    Task<TableOperationResult> CancelClosingBeforeEffectsAsync(string closingId, TableOperationActor actor,
        CancellationToken cancellationToken);
}
