/*
 * Immutable records and enums describing table service: sectors, per-table summaries, the
 * attendance open at a table with its items and service charge, and a journal entry for closing a
 * table. TableMapOperationContext bundles a summary with its optional attendance and counts.
 */
namespace FenviBex.Models;

public sealed record TableSector(long SectorId, string Name, int RangeStart, int RangeEnd, int TableCount);

public sealed record TableSummary(
    long TableId,
    string Number,
    string Name,
    string Sector,
    TableStatus Status,
    decimal Total,
    DateTimeOffset? OpenedAt,
    string? LastWaiterName,
    DateTimeOffset? LastMovementAt);

public sealed record TableMapOperationContext(
    TableSummary Summary,
    TableAttendance? Attendance,
    int ItemCount,
    int? GuestCount);

/// <summary>
/// Record equality compares Items by reference, and each constructor call makes a new collection,
/// so two separately built attendances are never equal even with identical items.
/// </summary>
public sealed record TableAttendance
{
    public TableAttendance(
        string id,
        long tableId,
        string tableNumber,
        TableStatus status,
        IReadOnlyList<TableAttendanceItem> items,
        TableServiceCharge serviceCharge)
    {
        Id = id;
        TableId = tableId;
        TableNumber = tableNumber;
        Status = status;
        // Copying into a fresh read-only array means later changes to the caller's list never show
        // here; a null items list throws.
        Items = Array.AsReadOnly(items.ToArray());
        ServiceCharge = serviceCharge;
    }

    public string Id { get; }
    public long TableId { get; }
    public string TableNumber { get; }
    public TableStatus Status { get; }
    public IReadOnlyList<TableAttendanceItem> Items { get; }
    public TableServiceCharge ServiceCharge { get; }
}

public sealed record TableClosingJournal(
    string ClosingId,
    string AttendanceId,
    string? SaleId,
    TableClosingJournalState State,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public enum TableStatus
{
    Free,
    Occupied,
    InConference,
    AwaitingPayment,
    ConferenceRequested,
    PrintingConference,
    Unavailable
}

public enum TableClosingJournalState
{
    IntentCreated,
    SaleSaved,
    Confirmed
}

public enum TableConnectionState
{
    Unknown,
    Connected,
    Unavailable
}

public enum SaleContextKind
{
    None,
    Counter,
    Table
}
