/*
 * Validates and normalizes inputs for table openings, table records and waiter records, then hands
 * each call to an injected repository that does all storage work. The service keeps only that
 * repository and a service-charge percentage, both fixed in the constructor. The percentage is
 * forwarded with every table opening. Listing the map passes straight through without checks,
 * while the other methods throw argument exceptions before any repository call when input is out
 * of range.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

public sealed class TableService : ITableService
{
    private readonly ITableRepository repository;
    /// <summary>
    /// Checked to lie between 0 and 100 inclusive, so values such as 0, 0.5 and 100 are all
    /// accepted.
    /// </summary>
    private readonly decimal serviceChargePercentage;

    public TableService(ITableRepository repository, decimal serviceChargePercentage)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        if (serviceChargePercentage is < 0m or > 100m) throw new ArgumentOutOfRangeException(nameof(serviceChargePercentage));
        this.serviceChargePercentage = serviceChargePercentage;
    }

    public Task<IReadOnlyList<TableSummary>> ListMapAsync(CancellationToken cancellationToken = default) =>
        repository.ListMapAsync(cancellationToken);

    public Task<TableOpenResult> OpenAsync(long tableId, long operatorId, string operatorName, long? waiterId, string terminalId, string operationId, CancellationToken cancellationToken = default)
    {
        if (tableId <= 0) throw new ArgumentOutOfRangeException(nameof(tableId));
        if (operatorId <= 0) throw new ArgumentOutOfRangeException(nameof(operatorId));
        // Null becomes empty and surrounding spaces are dropped before the length check, so "  abc
        // " counts as 3 characters and a null name fails as empty.
        operatorName = (operatorName ?? "").Trim();
        if (operatorName.Length is < 1 or > 160)
            throw new ArgumentException("Informe o nome do operador (até 160 caracteres).", nameof(operatorName));
        // A null waiterId skips this check; only a supplied id of zero or less is rejected.
        if (waiterId is <= 0) throw new ArgumentOutOfRangeException(nameof(waiterId));
        if (string.IsNullOrWhiteSpace(terminalId) || terminalId.Length > 100) throw new ArgumentException("Informe um terminal válido.", nameof(terminalId));
        // Any parseable GUID is accepted, but the lowercase hyphenated form from ToString is what
        // gets forwarded, so braced or uppercase keys reach the repository in one shape.
        if (!Guid.TryParse(operationId, out var operation)) throw new ArgumentException("Informe uma chave de operação UUID válida.", nameof(operationId));
        return repository.OpenAsync(tableId, operatorId, operatorName, waiterId, terminalId, operation.ToString(), serviceChargePercentage, cancellationToken);
    }

    public Task<TableAttendance> LoadAsync(long tableId, CancellationToken cancellationToken = default)
    {
        if (tableId <= 0) throw new ArgumentOutOfRangeException(nameof(tableId));
        return repository.LoadAsync(tableId, cancellationToken);
    }

    public Task<long> SaveTableAsync(long? tableId, string number, string name, long? sectorId, bool isActive, CancellationToken cancellationToken = default)
    {
        // A null tableId passes and is forwarded unchanged; only a supplied id of zero or less
        // fails.
        if (tableId is <= 0) throw new ArgumentOutOfRangeException(nameof(tableId));
        if (sectorId is <= 0) throw new ArgumentOutOfRangeException(nameof(sectorId));
        number = (number ?? "").Trim();
        name = (name ?? "").Trim();
        // Limits apply after trimming, so padded input passes when its trimmed text is 1 to 32
        // characters.
        if (number.Length is < 1 or > 32) throw new ArgumentException("Informe o número da mesa (até 32 caracteres).", nameof(number));
        if (name.Length is < 1 or > 120) throw new ArgumentException("Informe o nome da mesa (até 120 caracteres).", nameof(name));
        return repository.SaveTableAsync(tableId, number, name, sectorId, isActive, cancellationToken);
    }

    public Task<long> SaveWaiterAsync(long? waiterId, string name, bool isActive, CancellationToken cancellationToken = default)
    {
        if (waiterId is <= 0) throw new ArgumentOutOfRangeException(nameof(waiterId));
        name = (name ?? "").Trim();
        // Trimmed before measuring, like the operator name, with the same 1 to 160 limit.
        if (name.Length is < 1 or > 160) throw new ArgumentException("Informe o nome do garçom (até 160 caracteres).", nameof(name));
        return repository.SaveWaiterAsync(waiterId, name, isActive, cancellationToken);
    }
}
