/*
 * Runs table service at the point of sale and answers calls from the "App Pedido na Mesa" tablets,
 * as part of the Main component. Picking a table on the map opens its attendance and copies its
 * items into the cart. Saving diffs the cart against the attendance, writes the changes, reloads
 * the table and sends pending production tickets to the printer. Printing the conference locks the
 * table, and reopening it needs a permission check. The methods share component state such as
 * TableSaleContext, SelectedTableAttendance, TableMap, MapOperationAttendance and TableBusy.
 * Repositories and services are built fresh from Settings.Tables on every call.
 */
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using System.Text.Json;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IDisposable, Tables.IWaiterBackend
{
    /// <summary>
    /// Prints the bill a tablet asked for. If that table is the one loaded at the register, it goes
    /// through PrintTableConferenceAsync so unsaved cart edits are written first. Otherwise it
    /// loads the table from the database. The call is marked resolved only when the print succeeds.
    /// </summary>
    private async Task PrintTabletBillAsync(TableAppCall call)
    {
        // TabletPulling blocks re-entry, so a second click while a print is running does nothing.
        if (TabletPulling) return;
        // StateHasChanged runs before any await so the busy state shows right away.
        TabletPulling = true; TabletAlertMessage = ""; StateHasChanged();
        try
        {
            // Returning inside the try still runs the finally, which clears TabletPulling; the
            // call stays open.
            if (CurrentUser is null) { TabletNotice("Entre com um operador para imprimir a conta."); return; }
            var number = call.TableNumber.Trim();
            // Table numbers are trimmed and compared ignoring case, so " 5 " matches "5".
            if (TableSaleContext == SaleContextKind.Table && SelectedTableAttendance is not null && SelectedTableAttendance.TableNumber.Trim().Equals(number, StringComparison.OrdinalIgnoreCase))
            {
                await PrintTableConferenceAsync();
                // On success, PrintTableConferenceAsync ends by clearing the table context. If the
                // table is still selected in table context, the conference did not finish, so the
                // call is left unresolved.
                if (SelectedTableAttendance is not null && TableSaleContext == SaleContextKind.Table) return;
            }
            else
            {
                // Forces a quiet map refresh so the lookup below sees the current tables.
                await RefreshTableMapAsync(true);
                var selected = TableMap.FirstOrDefault(item => item.Number.Trim().Equals(number, StringComparison.OrdinalIgnoreCase));
                if (selected is null) { TabletNotice("A mesa " + number + " não existe no mapa de mesas."); return; }
                var attendance = await CreateTableService().LoadAsync(selected.TableId, SyncCancellation.Token);
                // All() is true for an empty list, so a table with no items is refused the same
                // way as one where every item is cancelled.
                if (attendance is null || attendance.Items.All(item => item.Cancelled)) { TabletNotice("A mesa " + number + " não tem consumo lançado para imprimir a conta."); return; }
                var options = new TableConferencePrintOptions(CurrentUser.Name ?? "", DateTimeOffset.Now, ReceiptPaperWidth(), Settings.Receipt.Footer, Settings.Receipt.LogoDataUrl, Settings.Receipt.PrinterName);
                // A table already in conference only gets the formatted text reprinted, with no
                // change of state. Any other status goes through PrintConferenceAsync, which moves
                // the table into conference.
                if (attendance.Status == TableStatus.InConference)
                    await Printer.ImprimirConferenciaMesaAsync(TableConferenceFormatter.Format(attendance, options), options.PrinterName, options.PaperWidth, options.LogoDataUrl, SyncCancellation.Token);
                else
                {
                    // Each attempt sends a new GUID string as the operation id.
                    var result = await new Tables.TableOperationsService(CreateTableRepository(), Printer).PrintConferenceAsync(attendance.Id, Guid.NewGuid().ToString(), TableActor(), options, SyncCancellation.Token);
                    if (!result.Success) { TabletNotice("Conta da mesa " + number + " não impressa: " + result.Message); return; }
                }
                await RefreshTableMapAsync(true);
                await ShowToast("Conta da mesa " + number + " impressa.", 1800);
            }
            // The call is credited to the operator's name, or "PDV" when there is none.
            await TabletStore().ResolveCallAsync(call.CallId, CurrentUser?.Name ?? "PDV", SyncCancellation.Token);
            await RefreshTabletAlertsAsync();
        }
        catch (Exception exception) { AppErrorLog.Write(exception, "App Pedido na Mesa - imprimir conta"); TabletNotice("Não foi possível imprimir a conta: " + exception.Message); }
        finally { TabletPulling = false; StateHasChanged(); }
    }

    /// <summary>
    /// Marks a tablet call handled without printing anything. A failure is only shown as a toast,
    /// not logged.
    /// </summary>
    private async Task ResolveTabletCallAsync(TableAppCall call)
    {
        try
        {
            await TabletStore().ResolveCallAsync(call.CallId, CurrentUser?.Name ?? "PDV", SyncCancellation.Token);
            await RefreshTabletAlertsAsync();
        }
        catch (Exception exception) { await ShowToast("Não foi possível marcar o chamado: " + exception.Message, 1800); }
    }

    /// <summary>
    /// Runs only when the settings are verified and the tablet app is active. TabletBackupPending
    /// ends false after a successful upload and true after a failure.
    /// </summary>
    private async Task PushTabletBackupAsync()
    {
        if (!Settings.Verified || !TabletAppActive) return;
        try
        {
            var backup = await TabletStore().ExportBackupAsync(SyncCancellation.Token);
            using var client = new PdvSyncClient(Settings);
            await client.SaveTableAppBackupAsync(backup, SyncCancellation.Token);
            TabletBackupPending = false;
        }
        catch (Exception exception) { TabletBackupPending = true; AppErrorLog.Write(exception, "App Pedido na Mesa - cópia na retaguarda"); }
    }

    /// <summary>
    /// Pulls the tablets' backup from the back office. The store gets to decide whether to apply
    /// it, and the toast appears only when it reports that it did.
    /// </summary>
    private async Task RestoreTabletBackupAsync()
    {
        if (!Settings.Verified) return;
        try
        {
            // Linked token: either the 8-second limit or SyncCancellation cancels the download.
            // The restore itself uses SyncCancellation only.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(SyncCancellation.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var client = new PdvSyncClient(Settings);
            var backup = await client.GetTableAppBackupAsync(timeout.Token);
            if (backup is not null && await TabletStore().RestoreBackupIfEmptyAsync(backup, SyncCancellation.Token))
                await ShowToast("App Pedido na Mesa: tablets recuperados da retaguarda.", 1800);
        }
        catch (Exception exception) { AppErrorLog.Write(exception, "App Pedido na Mesa - recuperar cópia da retaguarda"); }
    }

    /// <summary>
    /// Builds a new repository from the saved Settings.Tables on every call. The unsaved
    /// SettingsDraft is never used here.
    /// </summary>
    private Tables.ITableRepository CreateTableRepository() => new Tables.MariaDbTableRepository(new Tables.TableDatabaseConnectionFactory(Settings.Tables));
    private Tables.ITableService CreateTableService() => new Tables.TableService(CreateTableRepository(), Settings.Tables.ServiceChargePercentage);
    /// <summary>
    /// Throws when no operator is logged in, so every table operation that builds an actor fails
    /// inside its own try.
    /// </summary>
    private TableOperationActor TableActor() => new((CurrentUser ?? throw new InvalidOperationException("Operador não autenticado.")).Id, CurrentUser.Name, Settings.TerminalId);

    /// <summary>
    /// Tests the unsaved draft by applying the schema migrations, so a successful test can also
    /// upgrade the database. It reports the version the schema ends at.
    /// </summary>
    private async Task TestTableSettingsAsync()
    {
        TableBusy = true;
        try { SettingsDraft.Tables.Validate(); var status = await new Tables.TableSchemaMigrator(new Tables.TableDatabaseConnectionFactory(SettingsDraft.Tables)).ApplyAsync(SyncCancellation.Token); TableSettingsStatus = $"Conectado · estrutura v{status.CurrentVersion}"; SettingsMessage = TableSettingsStatus; }
        catch (Exception exception) { TableSettingsStatus = "Falha: " + exception.Message; SettingsMessage = TableSettingsStatus; }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// Installs and sets up the table server from the draft settings. The provisioner comes from
    /// dependency injection, and a missing one becomes an exception that is shown in the status
    /// text.
    /// </summary>
    private async Task InstallTableServerAsync()
    {
        TableBusy = true;
        try
        {
            var installer = Services.GetService<Platforms.Windows.Tables.IMariaDbProvisioner>() ?? throw new InvalidOperationException("Instalador indisponível.");
            var plan = await installer.InstallAsync(SettingsDraft.Tables.Port, SyncCancellation.Token);
            if (!plan.ServerAvailable) throw new InvalidOperationException(plan.Status);
            // An existing password is kept; one is generated only when the field is blank.
            SettingsDraft.Tables.Password = string.IsNullOrWhiteSpace(SettingsDraft.Tables.Password) ? Platforms.Windows.Tables.MariaDbServerInitializer.GeneratePassword() : SettingsDraft.Tables.Password;
            await Platforms.Windows.Tables.MariaDbServerInitializer.InitializeAsync(SettingsDraft.Tables, SyncCancellation.Token);
            // The draft is saved before the migration, so the server credentials persist even if
            // the migration below throws.
            await SettingsStorage.SaveAsync(SettingsDraft);
            var status = await new Tables.TableSchemaMigrator(new Tables.TableDatabaseConnectionFactory(SettingsDraft.Tables)).ApplyAsync(SyncCancellation.Token);
            TableSettingsStatus = $"Servidor configurado · estrutura v{status.CurrentVersion}";
            SettingsMessage = TableSettingsStatus + ". Usuário e senha foram criados e armazenados com segurança.";
        }
        catch (Exception exception) { TableSettingsStatus = "Falha: " + exception.Message; SettingsMessage = TableSettingsStatus; }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// Switching to counter sale works only with an empty cart, so items never move between a table
    /// and a counter sale.
    /// </summary>
    private async Task SelectCounterSaleAsync()
    {
        if (Cart.Count > 0) return;
        TableSaleContext = SaleContextKind.Counter;
        SelectedTableAttendance = null;
        LoadedTableQuantities.Clear();
        await FocusSearch(false);
    }

    /// <summary>
    /// Also needs an empty cart. With no cached map it does a foreground load that shows the
    /// loading message. With a cached map it shows that map at once and refreshes it in the
    /// background through InvokeAsync.
    /// </summary>
    private async Task OpenTableMapAsync()
    {
        if (Cart.Count > 0) return;
        TableMapOpen = true;
        StartTableMapRefresh();
        if (TableMap.Count == 0) await RefreshTableMapAsync();
        else _ = InvokeAsync(() => RefreshTableMapAsync(true));
    }

    /// <summary>
    /// Stops the live subscription. The source is set to null after Dispose so that
    /// StartTableMapRefresh never calls Cancel on a disposed source.
    /// </summary>
    private Task CloseTableMapAsync()
    {
        TableMapOpen = false;
        TableMapOperations = null;
        MapOperationAttendance = null;
        TableMapRefreshCancellation?.Cancel();
        TableMapRefreshCancellation?.Dispose();
        TableMapRefreshCancellation = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels any earlier subscription before replacing its source. It then listens on the thread
    /// pool for table notices.
    /// </summary>
    private void StartTableMapRefresh()
    {
        TableMapRefreshCancellation?.Cancel();
        TableMapRefreshCancellation = new CancellationTokenSource();
        var token = TableMapRefreshCancellation.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = new PdvSyncClient(Settings);
                // The notice content is ignored; each notice just triggers a quiet map refresh on
                // the component's render context. An error other than cancellation is logged and
                // ends the subscription.
                await foreach (var notice in client.SubscribeTablesAsync(token))
                    await InvokeAsync(async () => { await RefreshTableMapAsync(true); StateHasChanged(); });
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { AppErrorLog.Write(exception, "Mapa de mesas em tempo real"); }
        });
    }

    /// <summary>
    /// With background set to true, it skips the busy flag and the loading message. Schema
    /// migrations run before every listing. On failure, TablesAvailable goes false and the previous
    /// TableMap stays on screen.
    /// </summary>
    private async Task RefreshTableMapAsync(bool background = false)
    {
        if (!background) TableBusy = true;
        if (!background && TableMap.Count == 0) TableMessage = "Carregando mesas…";
        Tables.ITableService tables;
        try
        {
            await new Tables.TableSchemaMigrator(new Tables.TableDatabaseConnectionFactory(Settings.Tables)).ApplyAsync(SyncCancellation.Token);
            tables = CreateTableService();
            TableMap = await tables.ListMapAsync(SyncCancellation.Token);
            TablesAvailable = true;
            TableMessage = "";
            // Has its own try, so a failure loading the names is logged but does not mark the map
            // unavailable.
            try { TableNames = await new Tables.TableAttendanceNameStore(new Tables.TableDatabaseConnectionFactory(Settings.Tables)).ListActiveAsync(SyncCancellation.Token); }
            catch (Exception exception) { AppErrorLog.Write(exception, "Nomes das mesas"); }
        }
        catch (Exception exception) { TablesAvailable = false; TableMessage = "Servidor de mesas indisponível: " + exception.Message; }
        finally { if (!background) TableBusy = false; }
    }

    /// <summary>
    /// Always refreshes in foreground mode, with the busy flag and the loading message.
    /// </summary>
    private Task RefreshTableMapFromUiAsync() => RefreshTableMapAsync(false);

    /// <summary>
    /// Names or renames the table chosen on the map; a blank name clears it, as the toast wording
    /// shows.
    /// </summary>
    private async Task RenameMapTableAsync(string name)
    {
        if (MapOperationAttendance is null) return;
        TableBusy = true;
        try
        {
            var factory = new Tables.TableDatabaseConnectionFactory(Settings.Tables);
            await new Tables.TableAttendanceNameStore(factory).SetAsync(MapOperationAttendance.Id, name, SyncCancellation.Token);
            await RefreshTableMapAsync(true);
            // The refresh above logs name-loading errors and moves on. Loading the names again
            // here lets a failure reach the toast.
            TableNames = await new Tables.TableAttendanceNameStore(factory).ListActiveAsync(SyncCancellation.Token);
            CloseTableMapOperations();
            await ShowToast(string.IsNullOrWhiteSpace(name) ? "Nome da mesa removido." : "Mesa nomeada.", 1800);
        }
        catch (Exception exception) { await ShowToast("Não foi possível nomear a mesa: " + exception.Message, 1800); }
        finally { TableBusy = false; }
    }

    private void CloseTableMapOperations() { TableMapOperations = null; MapOperationAttendance = null; }
    /// <summary>
    /// Only opens the transfer dialog, and only when a map table is chosen.
    /// </summary>
    private Task BeginMapTransferAsync()
    {
        if (MapOperationAttendance is null) return Task.CompletedTask;
        TableTransferOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens or joins the table's attendance through the service using a new GUID. A failed result
    /// shows its Code in TableMessage. The cart must be empty first.
    /// </summary>
    private async Task SelectTableAsync(TableSummary table)
    {
        if (CurrentUser is null || Cart.Count > 0) return;
        TableBusy = true;
        try
        {
            var result = await CreateTableService().OpenAsync(table.TableId, CurrentUser.Id, CurrentUser.Name, null, Settings.TerminalId, Guid.NewGuid().ToString(), SyncCancellation.Token);
            if (!result.Success || result.Attendance is null) { TableMessage = result.Code; return; }
            LoadTableIntoCart(result.Attendance);
            SelectedTableAttendance = result.Attendance;
            TableSaleContext = SaleContextKind.Table;
            TableMapOpen = false;
        }
        catch (Exception exception) { TableMessage = exception.Message; }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// Rebuilds the cart from the attendance's items that are not cancelled. It replaces the
    /// current sale and the sale discount.
    /// </summary>
    private void LoadTableIntoCart(TableAttendance attendance)
    {
        ResetCurrentSale(false);
        LoadedTableQuantities.Clear();
        decimal fixedDiscount = 0;
        foreach (var item in attendance.Items.Where(item => !item.Cancelled))
        {
            // A product missing from the catalog is built from the item's own name, unit and
            // price, with stock 0.
            var product = Products.FirstOrDefault(product => product.Id == item.ProductId) ?? new Product { Id = item.ProductId, Name = item.Name, Ean = "", Unit = item.Unit, Price = item.UnitPrice, Stock = 0 };
            TableItemCompositionSnapshot? composition = null;
            if (!string.IsNullOrWhiteSpace(item.CompositionJson))
                try { composition = JsonSerializer.Deserialize<TableItemCompositionSnapshot>(item.CompositionJson); } catch (JsonException) { composition = null; }
            var rawSelection = item.RawSelectionsJson is null ? null : JsonSerializer.Deserialize<RawSelectionSnapshot>(item.RawSelectionsJson);
            // A combo line keeps its unit price on the product and carries ComboDiscount. Its
            // Discount is not added to the sale discount.
            var isCombo = !string.IsNullOrEmpty(composition?.ComboInstanceId);
            Cart.Add(new CartItem
            {
                Product = isCombo ? ProductWithChosenPrice(product, item.UnitPrice) : product,
                Quantity = item.Quantity,
                TableItemId = item.Id,
                CompositionIdentity = composition?.Identity ?? "",
                Complements = composition?.Complements ?? [],
                Inputs = composition?.Inputs ?? [],
                RawComplements = rawSelection?.Complements ?? [],
                RawInputs = rawSelection?.Inputs ?? [],
                ComboInstanceId = composition?.ComboInstanceId ?? "",
                ComboProductId = composition?.ComboProductId ?? 0,
                ComboName = composition?.ComboName ?? "",
                ComboDiscount = composition?.ComboDiscount ?? 0
            });
            // Sums quantities per product: lines of product 7 with quantities 2 and 1 give 3.
            LoadedTableQuantities[item.ProductId] = LoadedTableQuantities.GetValueOrDefault(item.ProductId) + item.Quantity;
            if (!isCombo) fixedDiscount += item.Discount;
        }
        // Discounts of 1.50 and 2.00 give mode "value" and 3.50. A total of 0 leaves the mode
        // null.
        SaleDiscountMode = fixedDiscount > 0 ? "value" : null;
        SaleDiscountValue = fixedDiscount;
    }

    /// <summary>
    /// Decides whether products may be added. It allows this when tables are off, at the counter,
    /// or for an occupied table. It blocks any other table status. Any other context falls back to
    /// counter and allows it.
    /// </summary>
    private Task<bool> EnsureSaleContextAsync()
    {
        if (!Settings.Tables.Enabled || TableSaleContext == SaleContextKind.Counter) return Task.FromResult(true);
        if (TableSaleContext == SaleContextKind.Table && SelectedTableAttendance?.Status == TableStatus.Occupied) return Task.FromResult(true);
        if (TableSaleContext == SaleContextKind.Table) { TableMessage = "Mesa em conferência: reabra antes de lançar produtos."; return Task.FromResult(false); }
        TableSaleContext = SaleContextKind.Counter;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Returns true when nothing changed or the save worked, and false with the cart left as it is
    /// when the save failed.
    /// </summary>
    private async Task<bool> SaveTableItemsAsync()
    {
        if (SelectedTableAttendance is null) return false;
        // The planner compares the attendance's stored items with the cart to find lines to add
        // and remove.
        var plan = Tables.TableEditPlanner.Plan(SelectedTableAttendance.Items, Cart, id => Products.FirstOrDefault(product => product.Id == id));
        if (plan.AddedItems.Count == 0 && plan.RemovedItems.Count == 0) return true;
        TableBusy = true;
        try
        {
            // The ids of the items that were active when the table was loaded are sent along with
            // the edit.
            var activeIds = SelectedTableAttendance.Items.Where(item => !item.Cancelled).Select(item => item.Id).ToList();
            var result = await CreateTableRepository().ApplyItemEditAsync(SelectedTableAttendance.Id, activeIds, plan.AddedItems, plan.RemovedItems, Guid.NewGuid().ToString(), TableActor(), SyncCancellation.Token);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            var attendance = await CreateTableService().LoadAsync(SelectedTableAttendance.TableId, SyncCancellation.Token) ?? throw new InvalidOperationException("Mesa não encontrada após gravação.");
            // LoadTableIntoCart overwrites the discount. The operator's values are kept and put
            // back in the finally, even if the reload throws.
            var discountMode = SaleDiscountMode;
            var discountValue = SaleDiscountValue;
            try { LoadTableIntoCart(attendance); }
            finally { SaleDiscountMode = discountMode; SaleDiscountValue = discountValue; }
            SelectedTableAttendance = attendance;
            await AcceptTabletOrderInCartAsync(attendance);
            return true;
        }
        catch (Exception exception)
        {
            await ShowToast("Mesa preservada na tela: " + exception.Message, 1800);
            return false;
        }
        finally { TableBusy = false; }
    }

    private async Task PrintPendingProductionAsync()
        => await new Tables.TableProductionPrintOutbox(new Tables.TableDatabaseConnectionFactory(Settings.Tables), Printer, Settings.Tables, Settings.TerminalId, ReceiptPaperWidth()).ProcessPendingAsync(SyncCancellation.Token);

    /// <summary>
    /// A print failure still returns true, because the items are already saved. The longer 7000 ms
    /// toast marks that production is still pending.
    /// </summary>
    private async Task<bool> SaveTableItemsAndPrintProductionAsync()
    {
        if (!await SaveTableItemsAsync()) return false;
        try
        {
            await PrintPendingProductionAsync();
            return true;
        }
        catch (Exception exception)
        {
            await ShowToast("Itens gravados na mesa; impressão de produção pendente: " + exception.Message, 7000);
            return true;
        }
    }

    /// <summary>
    /// Clears the sale and the table context after a successful save, whether or not production
    /// printing worked.
    /// </summary>
    private async Task SendTableAndClearAsync()
    {
        if (SelectedTableAttendance is null || !await SaveTableItemsAsync()) return;
        var message = "Itens enviados para a mesa.";
        var failed = false;
        try { await PrintPendingProductionAsync(); }
        catch (Exception exception) { message = "Itens gravados na mesa; impressão de produção pendente: " + exception.Message; failed = true; }
        ResetCurrentSale(false);
        ClearTableContext();
        await ShowToast(message, failed ? 7000 : 1800);
        await FocusSearch(false);
    }

    /// <summary>
    /// Saves the cart and prints production first, so the conference covers the latest items. On
    /// failure, the selected table is reloaded before the error toast.
    /// </summary>
    private async Task PrintTableConferenceAsync()
    {
        if (SelectedTableAttendance is null) return;
        if (!await SaveTableItemsAndPrintProductionAsync()) return;
        TableBusy = true;
        try
        {
            var result = await new Tables.TableOperationsService(CreateTableRepository(), Printer).PrintConferenceAsync(SelectedTableAttendance.Id, Guid.NewGuid().ToString(), TableActor(), new TableConferencePrintOptions(CurrentUser?.Name ?? "", DateTimeOffset.Now, ReceiptPaperWidth(), Settings.Receipt.Footer, Settings.Receipt.LogoDataUrl, Settings.Receipt.PrinterName), SyncCancellation.Token);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            SelectedTableAttendance = result.Attendance;
            ResetCurrentSale(false);
            ClearTableContext();
            await ShowToast("Conferência impressa; mesa bloqueada para lançamentos.", 1800);
        }
        catch (Exception exception) { await ReloadSelectedTableAfterFailureAsync(); await ShowToast(exception.Message, 1800); }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// Both reopen paths ask for the "pdv.mesas.reabrir" permission. This one passes an empty
    /// reason.
    /// </summary>
    private Task RequestReopenTableAsync() => RequestPermissionAsync("pdv.mesas.reabrir", "Reabrir mesa em conferência", () => ReopenTableAuthorizedAsync(""));
    private Task RequestMapReopenAsync() => RequestPermissionAsync("pdv.mesas.reabrir", "Reabrir mesa em conferência", ReopenMapTableAuthorizedAsync);

    /// <summary>
    /// The returned attendance replaces the selection. The cart is not reloaded here.
    /// </summary>
    private async Task ReopenTableAuthorizedAsync(string reason)
    {
        if (SelectedTableAttendance is null) return;
        TableBusy = true;
        try
        {
            var result = await new Tables.TableOperationsService(CreateTableRepository(), Printer).ReopenAsync(SelectedTableAttendance.Id, true, reason, Guid.NewGuid().ToString(), TableActor(), SyncCancellation.Token);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            SelectedTableAttendance = result.Attendance;
            await ShowToast("Mesa reaberta para lançamentos.", 1800);
        }
        catch (Exception exception) { await ReloadSelectedTableAfterFailureAsync(); await ShowToast(exception.Message, 1800); }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// Reopens the table chosen on the map, then refreshes the map and closes the operations panel.
    /// </summary>
    private async Task ReopenMapTableAuthorizedAsync()
    {
        if (MapOperationAttendance is null) return;
        TableBusy = true;
        try
        {
            var result = await new Tables.TableOperationsService(CreateTableRepository(), Printer).ReopenAsync(MapOperationAttendance.Id, true, "", Guid.NewGuid().ToString(), TableActor(), SyncCancellation.Token);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            await RefreshTableMapAsync(true);
            CloseTableMapOperations();
            await ShowToast("Mesa reaberta para lançamentos.", 1800);
        }
        catch (Exception exception) { await ShowToast(exception.Message, 1800); }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// A table already in conference is reprinted from the attendance held since it was picked on
    /// the map, with no change of state. Any other table moves into conference through the service.
    /// </summary>
    private async Task PrintMapConferenceAsync()
    {
        if (MapOperationAttendance is null) return;
        TableBusy = true;
        try
        {
            var options = new TableConferencePrintOptions(CurrentUser?.Name ?? "", DateTimeOffset.Now, ReceiptPaperWidth(), Settings.Receipt.Footer, Settings.Receipt.LogoDataUrl, Settings.Receipt.PrinterName);
            if (MapOperationAttendance.Status == TableStatus.InConference)
            {
                await Printer.ImprimirConferenciaMesaAsync(TableConferenceFormatter.Format(MapOperationAttendance, options), options.PrinterName, options.PaperWidth, options.LogoDataUrl, SyncCancellation.Token);
                CloseTableMapOperations();
                await ShowToast("Conferência reimpressa.", 1800);
                return;
            }
            var result = await new Tables.TableOperationsService(CreateTableRepository(), Printer).PrintConferenceAsync(MapOperationAttendance.Id, Guid.NewGuid().ToString(), TableActor(), options, SyncCancellation.Token);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            await RefreshTableMapAsync(true);
            CloseTableMapOperations();
            await ShowToast("Conferência impressa.", 1800);
        }
        catch (Exception exception) { await ShowToast(exception.Message, 1800); }
        finally { TableBusy = false; }
    }

    /// <summary>
    /// Removes the service charge from the table chosen on the map by setting the removed flag to
    /// true. None of these methods adds the charge back.
    /// </summary>
    private async Task RemoveMapServiceAsync()
    {
        if (MapOperationAttendance is null) return;
        TableBusy = true;
        try
        {
            var result = await new Tables.TableItemService(CreateTableRepository()).SetServiceChargeRemovedAsync(MapOperationAttendance.Id, true, Guid.NewGuid().ToString(), TableActor(), SyncCancellation.Token);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            await RefreshTableMapAsync(true);
            CloseTableMapOperations();
            await ShowToast("Taxa de serviço removida.", 1800);
        }
        catch (Exception exception) { await ShowToast(exception.Message, 1800); }
        finally { TableBusy = false; }
    }
}
