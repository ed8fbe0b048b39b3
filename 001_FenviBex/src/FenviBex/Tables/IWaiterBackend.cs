/*
 * Contract the waiter's order pad uses through TableAppServer: listing sellers and logging in with
 * a PIN, listing tables and reading a bill, launching items, cancelling an item with a supervisor
 * PIN, pre-bill and closing. Each call that changes a table takes the seller, the device ID and
 * the table number.
 */
namespace FenviBex.Tables;

/// <summary>Regras do PDV que a comanda do garçom usa pelo <see cref="TableAppServer"/>.</summary>
public interface IWaiterBackend
{
    WaiterCatalogSnapshot Catalog { get; }

    Task<IReadOnlyList<WaiterSeller>> SellersAsync(CancellationToken cancellationToken);

    Task<WaiterLoginResult> LoginAsync(string seller, long sellerId, string pin, CancellationToken cancellationToken);

    Task<WaiterTables> TablesAsync(CancellationToken cancellationToken);

    Task<WaiterBill> BillAsync(int table, CancellationToken cancellationToken);

    /// <summary>
    /// Launching takes a launchId alongside the lines and returns a WaiterBill.
    /// </summary>
    Task<WaiterBill> LaunchAsync(WaiterSeller seller, string deviceId, int number, string launchId,
        IReadOnlyList<WaiterLaunchLine> lines, CancellationToken cancellationToken);

    Task<WaiterBill> CancelItemAsync(WaiterSeller seller, string deviceId, int number, string itemId, string supervisorPin,
        CancellationToken cancellationToken);

    Task PreBillAsync(WaiterSeller seller, string deviceId, int number, CancellationToken cancellationToken);

    Task<WaiterCloseResult> CloseAsync(WaiterSeller seller, string deviceId, int number, WaiterCloseRequest request,
        CancellationToken cancellationToken);
}
