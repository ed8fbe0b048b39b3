/*
 * Validates table attendance operations and forwards them to the repository: printing a
 * conference, reopening, transferring and cancelling. Conference printing first starts the
 * conference in the repository and prints only when that succeeds and returns attendance data.
 * Reopen and cancel take a caller-supplied authorization flag; without it they return a
 * PERMISSION_REQUIRED result instead of throwing. The shared checks here cover only the GUID
 * format of the ids and a non-null actor, lighter than the operator checks in TableItemService.
 */
using FenviBex.Hardware;
using FenviBex.Models;

namespace FenviBex.Tables;

public sealed class TableOperationsService
{
    private readonly ITableRepository repository;
    private readonly IPrinterService printer;

    public TableOperationsService(ITableRepository repository, IPrinterService printer)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        this.printer = printer ?? throw new ArgumentNullException(nameof(printer));
    }

    public async Task<TableAttendanceOperationResult> PrintConferenceAsync(
        string attendanceId,
        string operationId,
        TableOperationActor actor,
        TableConferencePrintOptions options,
        CancellationToken cancellationToken = default)
    {
        Validate(attendanceId, operationId, actor);
        var result = await repository.StartConferenceAsync(
            attendanceId, Guid.Parse(operationId).ToString(), actor, cancellationToken);
        // The conference is started before printing, so a printer exception leaves it started and
        // propagates to the caller; a failed start prints nothing and returns the repository
        // result unchanged.
        if (result.Success && result.Attendance is not null)
        {
            // The ticket text is built by TableConferenceFormatter from the attendance returned by
            // StartConferenceAsync.
            await printer.ImprimirConferenciaMesaAsync(
                TableConferenceFormatter.Format(result.Attendance, options),
                options.PrinterName,
                options.PaperWidth,
                options.LogoDataUrl,
                cancellationToken);
        }

        return result;
    }

    public Task<TableAttendanceOperationResult> ReopenAsync(
        string attendanceId,
        bool authorized,
        string reason,
        string operationId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        Validate(attendanceId, operationId, actor);
        // Validation runs before the authorization check, so malformed ids throw even when the
        // caller is not authorized.
        if (!authorized)
        {
            return Task.FromResult(new TableAttendanceOperationResult(
                false,
                "PERMISSION_REQUIRED",
                "Autorização necessária.",
                null));
        }

        // Unlike item removal, an empty reason is accepted here; only a reason longer than 500
        // characters after trimming throws.
        reason = (reason ?? "").Trim();
        if (reason.Length > 500)
        {
            throw new ArgumentException("O motivo da reabertura deve ter até 500 caracteres.",
                nameof(reason));
        }

        return repository.ReopenAsync(
            attendanceId,
            reason,
            Guid.Parse(operationId).ToString(),
            actor,
            cancellationToken);
    }

    public Task<TableAttendanceOperationResult> TransferAsync(
        string attendanceId,
        string destinationNumber,
        string operationId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        Validate(attendanceId, operationId, actor);
        // The destination number is trimmed and must be 1 to 32 characters long; whether that
        // table exists is left to the repository.
        destinationNumber = (destinationNumber ?? "").Trim();
        if (destinationNumber.Length is < 1 or > 32)
        {
            throw new ArgumentException("Informe a mesa de destino.", nameof(destinationNumber));
        }

        return repository.TransferAsync(
            attendanceId,
            destinationNumber,
            Guid.Parse(operationId).ToString(),
            actor,
            cancellationToken);
    }

    public Task<TableOperationResult> CancelAsync(
        string attendanceId,
        bool authorized,
        string operationId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        Validate(attendanceId, operationId, actor);
        // A refused cancellation returns an already completed task carrying a failed result, so
        // callers check its code rather than catch an exception.
        if (!authorized)
        {
            return Task.FromResult(new TableOperationResult(
                false, "PERMISSION_REQUIRED", "Autorização necessária."));
        }

        return repository.CancelAttendanceAsync(
            attendanceId, Guid.Parse(operationId).ToString(), actor, cancellationToken);
    }

    private static void Validate(string attendanceId, string operationId, TableOperationActor actor)
    {
        if (!Guid.TryParse(attendanceId, out _))
        {
            throw new ArgumentException("Atendimento inválido.", nameof(attendanceId));
        }

        if (!Guid.TryParse(operationId, out _))
        {
            throw new ArgumentException("Operação inválida.", nameof(operationId));
        }

        ArgumentNullException.ThrowIfNull(actor);
    }
}
