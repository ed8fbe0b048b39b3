/*
 * Immutable records describe closing a table: who acted, the service charge, a snapshot of items
 * and total for an attendance and closing id, and results pairing a success flag, code and message
 * with an attendance or closing reservation.
 */
namespace FenviBex.Models;

public sealed record TableOperationActor(
    long OperatorId,
    string OperatorName,
    string TerminalId);

public sealed record TableServiceCharge(
    decimal Percentage,
    decimal Base,
    decimal Amount,
    bool Removed);

public sealed record TableCloseSnapshot
{
    public TableCloseSnapshot(
        string attendanceId,
        string closingId,
        IReadOnlyList<TableAttendanceItem> items,
        TableServiceCharge serviceCharge,
        decimal total)
    {
        AttendanceId = attendanceId;
        ClosingId = closingId;
        // Copies into a new read-only array, so later edits to the caller's list leave the
        // snapshot unchanged; a null list makes ToArray throw, and record equality compares this
        // wrapper by reference.
        Items = Array.AsReadOnly(items.ToArray());
        ServiceCharge = serviceCharge;
        Total = total;
    }

    public string AttendanceId { get; }

    public string ClosingId { get; }

    public IReadOnlyList<TableAttendanceItem> Items { get; }

    public TableServiceCharge ServiceCharge { get; }

    public decimal Total { get; }
}

public sealed record TableOperationResult(
    bool Success,
    string Code,
    string Message);

public sealed record TableAttendanceOperationResult(
    bool Success,
    string Code,
    string Message,
    TableAttendance Attendance);

public sealed record TableClosingReservation(
    bool Success,
    string Code,
    string Message,
    string ClosingId,
    string AttendanceId,
    string OwnerTerminalId,
    TableCloseSnapshot Snapshot);
