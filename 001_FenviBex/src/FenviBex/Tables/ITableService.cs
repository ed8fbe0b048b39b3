/*
 * Service entry point for the table map and for opening and loading an attendance. The waiter,
 * terminal and request IDs are optional and default to null or empty.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

public interface ITableService
{
    Task<IReadOnlyList<TableSummary>> ListMapAsync(CancellationToken cancellationToken = default);

    Task<TableOpenResult> OpenAsync(long tableId, long operatorId, string operatorName, long? waiterId = null,
        string terminalId = "", string requestId = "", CancellationToken cancellationToken = default);

    Task<TableAttendance?> LoadAsync(long tableId, CancellationToken cancellationToken = default);
}
