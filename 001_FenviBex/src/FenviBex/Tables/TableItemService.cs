/*
 * Checks item-related table commands before passing them to the table repository: adding items,
 * removing one item with a reason, and toggling the service charge. Each command runs the same
 * attendance, operation and operator checks first. The operation id is passed on in Guid.ToString
 * form. Invalid input throws ArgumentException or ArgumentNullException before any repository call
 * is made.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

public sealed class TableItemService
{
    private readonly ITableRepository repository;

    public TableItemService(ITableRepository repository)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public Task<TableOperationResult> AddItemsAsync(
        string attendanceId,
        IReadOnlyList<NewTableItem> items,
        string operationId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        ValidateCommon(attendanceId, operationId, actor);
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0) throw new ArgumentException("Informe ao menos um item.", nameof(items));
        // Every item is checked before the call, so one bad item rejects the whole batch and
        // nothing is sent.
        foreach (var item in items) ValidateItem(item);

        // The already validated operation id is parsed and reformatted into one form; a braced
        // upper-case GUID, for example, is passed on lower-case with hyphens and no braces.
        return repository.AddItemsAsync(
            attendanceId, items, Guid.Parse(operationId).ToString(), actor, cancellationToken);
    }

    public Task<TableOperationResult> RemoveItemAsync(
        string attendanceId,
        string itemId,
        string reason,
        string operationId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        ValidateCommon(attendanceId, operationId, actor);
        if (!Guid.TryParse(itemId, out _)) throw new ArgumentException("Item inválido.", nameof(itemId));
        // A null reason becomes empty and surrounding spaces are trimmed, so a reason of only
        // spaces fails the 1 to 500 length check.
        reason = (reason ?? "").Trim();
        if (reason.Length is < 1 or > 500)
        {
            throw new ArgumentException("Informe o motivo da remoção.", nameof(reason));
        }

        return repository.RemoveItemAsync(
            attendanceId, itemId, reason, Guid.Parse(operationId).ToString(), actor, cancellationToken);
    }

    public Task<TableOperationResult> SetServiceChargeRemovedAsync(
        string attendanceId,
        bool removed,
        string operationId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        ValidateCommon(attendanceId, operationId, actor);
        return repository.SetServiceChargeRemovedAsync(
            attendanceId, removed, Guid.Parse(operationId).ToString(), actor, cancellationToken);
    }

    private static void ValidateCommon(
        string attendanceId,
        string operationId,
        TableOperationActor actor)
    {
        if (!Guid.TryParse(attendanceId, out _)) throw new ArgumentException("Atendimento inválido.", nameof(attendanceId));
        if (!Guid.TryParse(operationId, out _)) throw new ArgumentException("Operação inválida.", nameof(operationId));
        ArgumentNullException.ThrowIfNull(actor);
        // The operator id must be positive and the name non-blank and at most 160 characters; the
        // terminal id below allows up to 100.
        if (actor.OperatorId <= 0 || string.IsNullOrWhiteSpace(actor.OperatorName)
            || actor.OperatorName.Length > 160)
        {
            throw new ArgumentException("Operador inválido.", nameof(actor));
        }

        if (string.IsNullOrWhiteSpace(actor.TerminalId) || actor.TerminalId.Length > 100)
        {
            throw new ArgumentException("Terminal inválido.", nameof(actor));
        }
    }

    private static void ValidateItem(NewTableItem item)
    {
        if (item.ProductId <= 0 || string.IsNullOrWhiteSpace(item.ProductSyncUuid))
            throw new ArgumentException("Produto inválido.");
        if (string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Unit))
            throw new ArgumentException("Descrição e unidade são obrigatórias.");
        // A zero quantity is rejected, while a zero unit price or discount is allowed.
        if (item.Quantity <= 0 || item.UnitPrice < 0 || item.Discount < 0)
            throw new ArgumentException("Quantidade ou valores inválidos.");
        // The discount is compared with the item's gross value: for 3 units at 2.50 the limit is
        // 7.50, and a discount equal to it passes.
        if (item.Discount > item.Quantity * item.UnitPrice)
            throw new ArgumentException("Desconto superior ao valor do item.");
    }
}
