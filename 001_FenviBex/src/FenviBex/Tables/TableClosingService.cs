/*
 * Coordinates closing a table between the remote table repository and a local closing journal in
 * the store. The expected order is reserve, save the sale locally and attach it, then confirm, or
 * cancel before any effects. Local journal writes before a remote call leave a record that
 * survives a failed call, and journal updates after a remote call happen only on success.
 * Reconciliation replays entries whose sale was saved locally but never confirmed.
 */
using FenviBex.Data;
using FenviBex.Models;

namespace FenviBex.Tables;

public sealed class TableClosingCoordinator
{
    private readonly ITableRepository repository;
    private readonly PdvStore localStore;

    public TableClosingCoordinator(ITableRepository repository, PdvStore localStore)
    {
        this.repository = repository;
        this.localStore = localStore;
    }

    public async Task<TableClosingReservation> ReserveAsync(
        string attendanceId,
        string closingId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        // The intent is written before the remote reservation, so a local record of the closing
        // exists even if the reservation never completes.
        await localStore.CreateTableClosingIntentAsync(closingId, attendanceId);

        try
        {
            var reservation = await repository.ReserveClosingAsync(attendanceId, closingId, actor, cancellationToken);
            if (!reservation.Success)
            {
                await localStore.CancelTableClosingIntentAsync(closingId);
            }

            return reservation;
        }
        catch
        {
            // Any exception from the repository, including cancellation, removes the local intent
            // and is then rethrown unchanged.
            await localStore.CancelTableClosingIntentAsync(closingId);
            throw;
        }
    }

    public async Task<TableOperationResult> AttachLocalSaleAsync(
        string closingId,
        string saleId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        // The sale is marked saved locally whatever the remote attach returns, so ReconcileAsync
        // can retry the attach and confirm later.
        await localStore.MarkTableClosingSaleSavedAsync(closingId, saleId);
        return await repository.AttachLocalSaleAsync(closingId, saleId, actor, cancellationToken);
    }

    public async Task<TableOperationResult> ConfirmAsync(
        string closingId,
        string saleId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        var result = await repository.ConfirmClosingAsync(closingId, saleId, actor, cancellationToken);
        if (result.Success)
        {
            // A failed confirmation leaves the journal entry in its previous state, so a SaleSaved
            // entry is picked up again by ReconcileAsync.
            await localStore.MarkTableClosingConfirmedAsync(closingId);
        }

        return result;
    }

    public async Task<TableOperationResult> CancelBeforeEffectsAsync(
        string closingId,
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        var result = await repository.CancelClosingBeforeEffectsAsync(closingId, actor, cancellationToken);
        if (result.Success)
        {
            // The local intent is dropped only after the repository accepts the cancellation.
            await localStore.CancelTableClosingIntentAsync(closingId);
        }

        return result;
    }

    public async Task<IReadOnlyList<TableClosingJournal>> ReconcileAsync(
        TableOperationActor actor,
        CancellationToken cancellationToken = default)
    {
        var pending = await localStore.ReadPendingTableClosingsAsync();
        // Only SaleSaved entries with a non-empty sale id are replayed; entries in other states
        // are left as they are.
        foreach (var item in pending.Where(item => item.State == TableClosingJournalState.SaleSaved
                                                   && item.SaleId.Length > 0))
        {
            var attached = await repository.AttachLocalSaleAsync(item.ClosingId, item.SaleId, actor, cancellationToken);
            if (attached.Success)
            {
                // The confirm result is not checked here; entries it fails to confirm show up in
                // the list returned below. An exception from either call stops the loop.
                await ConfirmAsync(item.ClosingId, item.SaleId, actor, cancellationToken);
            }
        }

        // The store is read again so the caller gets what is still pending after the replay, not
        // the list taken before it.
        return await localStore.ReadPendingTableClosingsAsync();
    }
}
