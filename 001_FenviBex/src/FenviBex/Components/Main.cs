/*
 * Runs the table (mesa) actions of the sale screen, the table-closing handshake around a sale, the
 * startup self-update check, and the IWaiterBackend members that the waiter (comanda) side calls.
 * Most table actions follow one pattern. They set TableBusy, call a service built over
 * CreateTableRepository() with a fresh Guid string and TableActor(), and turn an unsuccessful
 * result into an exception. A shared catch then reloads the selected table and shows a toast, and
 * finally clears TableBusy. Closing shares PendingTableClosingId and CurrentTableClosing across
 * reserve, attach-and-confirm and cancel. Waiter requests read component state through InvokeAsync
 * and report refusals as WaiterRequestException with codes 400, 403, 404 or 409.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Quotations;
using FenviBex.Services;
using FenviBex.Tables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    /// <summary>
    /// Negates the attendance's current ServiceCharge.Removed flag, so an applied charge is removed
    /// and a removed one is restored. After success the attendance is reloaded from the table
    /// service instead of being patched in memory, so the screen shows the stored result.
    /// </summary>
    private async Task ToggleTableServiceChargeAsync()
    {
        if (SelectedTableAttendance is null)
        {
            return;
        }

        TableBusy = true;

        try
        {
            bool shouldRemove = !SelectedTableAttendance.ServiceCharge.Removed;
            TableOperationResult result =
                await new TableItemService(CreateTableRepository()).SetServiceChargeRemovedAsync(
                    SelectedTableAttendance.Id,
                    shouldRemove,
                    Guid.NewGuid().ToString(),
                    TableActor(),
                    SyncCancellation.Token);

            // Service failures become exceptions so the single catch handles them like thrown
            // errors: reload the table, then show the message.
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Message);
            }

            SelectedTableAttendance = await CreateTableService().LoadAsync(
                SelectedTableAttendance.TableId,
                SyncCancellation.Token);
        }
        catch (Exception exception)
        {
            await ReloadSelectedTableAfterFailureAsync();
            await ShowToast(exception.Message, 1800);
        }
        finally
        {
            TableBusy = false;
        }
    }

    /// <summary>
    /// Works from the table open in the sale screen or, failing that, from the one picked on the
    /// table map. An open table first saves its new items and prints production. If that returns
    /// false, the method exits before TableBusy is set, so there is nothing to reset.
    /// </summary>
    private async Task TransferTableAsync(string destination)
    {
        TableAttendance? attendance =
            SelectedTableAttendance ?? MapOperationAttendance;

        if (attendance is null)
        {
            return;
        }

        if (SelectedTableAttendance is not null
            && !await SaveTableItemsAndPrintProductionAsync())
        {
            return;
        }

        TableBusy = true;

        try
        {
            TableAttendanceOperationResult result =
                await new TableOperationsService(CreateTableRepository(), Printer).TransferAsync(
                    attendance.Id,
                    destination,
                    Guid.NewGuid().ToString(),
                    TableActor(),
                    SyncCancellation.Token);

            if (!result.Success)
            {
                throw new InvalidOperationException(result.Message);
            }

            TableTransferOpen = false;

            // The cart and table context are cleared only when the transfer started from the sale
            // screen, because the moved attendance no longer belongs to it. A map-started transfer
            // leaves the current sale alone.
            if (SelectedTableAttendance is not null)
            {
                ResetCurrentSale(false);
                ClearTableContext();
            }

            await RefreshTableMapAsync(true);
            CloseTableMapOperations();
            await ShowToast("Mesa transferida.", 1800);
        }
        catch (Exception exception)
        {
            await ReloadSelectedTableAfterFailureAsync();
            await ShowToast($"Transferência não realizada: {exception.Message}", 1800);
        }
        finally
        {
            TableBusy = false;
        }
    }

    /// <summary>
    /// Only opens the confirmation when a table is selected; the cancellation itself runs through
    /// ConfirmCancelTableAsync.
    /// </summary>
    private Task RequestCancelTableAsync()
    {
        if (SelectedTableAttendance is not null)
        {
            TableCancelOpen = true;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the dialog before asking for the cancel permission. CancelTableAsync is passed as the
    /// action, so whether it runs is decided by RequestPermissionAsync.
    /// </summary>
    private async Task ConfirmCancelTableAsync()
    {
        TableCancelOpen = false;
        await RequestPermissionAsync(
            "pdv.cancelar_venda",
            $"Cancelar mesa {SelectedTableAttendance?.TableNumber}",
            CancelTableAsync);
    }

    private async Task CancelTableAsync()
    {
        if (SelectedTableAttendance is null)
        {
            return;
        }

        TableBusy = true;

        try
        {
            TableOperationResult result =
                await new TableOperationsService(CreateTableRepository(), Printer).CancelAsync(
                    SelectedTableAttendance.Id,
                    true,
                    Guid.NewGuid().ToString(),
                    TableActor(),
                    SyncCancellation.Token);

            if (!result.Success)
            {
                throw new InvalidOperationException(result.Message);
            }

            // The cancellation is already stored at this point, so a printing failure is caught
            // here and only reported. In the outer catch it would wrongly be shown as a
            // cancellation that did not happen.
            try
            {
                await PrintPendingProductionAsync();
            }
            catch (Exception exception)
            {
                await ShowToast($"Mesa cancelada; impressão de cancelamento pendente: {exception.Message}", 1800);
            }

            ResetCurrentSale(false);
            ClearTableContext();
            await RefreshTableMapAsync(true);
            await ShowToast("Mesa cancelada e liberada. O histórico foi preservado.", 1800);
            await FocusSearch(false);
        }
        catch (Exception exception)
        {
            await ReloadSelectedTableAfterFailureAsync();
            await ShowToast($"Cancelamento não realizado: {exception.Message}", 1800);
        }
        finally
        {
            TableBusy = false;
        }
    }

    /// <summary>
    /// Brings the screen back in line with storage after a failed operation. The stored attendance
    /// is loaded into the cart before it replaces SelectedTableAttendance. If loading fails, the
    /// error is logged and only TableMessage is set, so the cart keeps its items. It returns at
    /// once when nothing is selected, as in a map-started transfer.
    /// </summary>
    private async Task ReloadSelectedTableAfterFailureAsync()
    {
        if (SelectedTableAttendance is null)
        {
            return;
        }

        try
        {
            TableAttendance? attendance = await CreateTableService().LoadAsync(
                SelectedTableAttendance.TableId,
                SyncCancellation.Token);

            if (attendance is not null)
            {
                LoadTableIntoCart(attendance);
                SelectedTableAttendance = attendance;
            }
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Falha ao recarregar mesa; itens mantidos na tela.");
            TableMessage = "Não foi possível atualizar a mesa. Os itens continuam preservados na tela.";
        }
    }

    /// <summary>
    /// Resets all three pieces of table state together. LoadedTableQuantities is emptied so
    /// quantities loaded for one table are not compared against the next.
    /// </summary>
    private void ClearTableContext()
    {
        TableSaleContext = SaleContextKind.None;
        SelectedTableAttendance = null;
        LoadedTableQuantities.Clear();
    }

    private async Task ClearOperationContextAsync()
    {
        ResetCurrentSale(false);
        ClearTableContext();
        await FocusSearch(false);
    }

    /// <summary>
    /// Does nothing outside table context or without a Store. An occupied table must save its new
    /// items first; otherwise an exception reaches the caller and no closing is reserved. An
    /// existing PendingTableClosingId is reused, so a retried preparation sends the same closing id
    /// instead of a new one. A failed reservation throws with the coordinator's message and stays
    /// in CurrentTableClosing.
    /// </summary>
    private async Task PrepareTableClosingAsync()
    {
        if (TableSaleContext != SaleContextKind.Table
            || SelectedTableAttendance is null
            || Store is null)
        {
            return;
        }

        if (SelectedTableAttendance.Status == TableStatus.Occupied
            && !await SaveTableItemsAndPrintProductionAsync())
        {
            throw new InvalidOperationException("Não foi possível confirmar os itens novos da mesa.");
        }

        PendingTableClosingId = string.IsNullOrWhiteSpace(PendingTableClosingId)
            ? Guid.NewGuid().ToString()
            : PendingTableClosingId;
        CurrentTableClosing = await new TableClosingCoordinator(
                CreateTableRepository(),
                Store)
            .ReserveAsync(
                SelectedTableAttendance.Id,
                PendingTableClosingId,
                TableActor(),
                SyncCancellation.Token);

        if (!CurrentTableClosing.Success)
        {
            throw new InvalidOperationException(CurrentTableClosing.Message);
        }
    }

    /// <summary>
    /// Attaches the saved sale to the reserved closing, then confirms it; confirm runs only after a
    /// successful attach. On success the closing state is cleared and the pending list re-read. On
    /// any failure the pending list is still re-read, and the toast warns that the sale is saved
    /// and the table awaits reconciliation. Nothing is rethrown, and the closing id and
    /// CurrentTableClosing stay set.
    /// </summary>
    private async Task CompleteTableClosingAfterSaleAsync(SaleSnapshot sale)
    {
        if (CurrentTableClosing is null || Store is null)
        {
            return;
        }

        TableClosingCoordinator coordinator = new(CreateTableRepository(), Store);

        try
        {
            TableOperationResult attached = await coordinator.AttachLocalSaleAsync(
                CurrentTableClosing.ClosingId,
                sale.Id,
                TableActor(),
                SyncCancellation.Token);

            if (!attached.Success)
            {
                throw new InvalidOperationException(attached.Message);
            }

            TableOperationResult confirmed = await coordinator.ConfirmAsync(
                CurrentTableClosing.ClosingId,
                sale.Id,
                TableActor(),
                SyncCancellation.Token);

            if (!confirmed.Success)
            {
                throw new InvalidOperationException(confirmed.Message);
            }

            PendingTableClosingId = "";
            CurrentTableClosing = null;
            PendingTableClosings = await Store.ReadPendingTableClosingsAsync();
        }
        catch (Exception exception)
        {
            PendingTableClosings = await Store.ReadPendingTableClosingsAsync();
            await ShowToast(
                "Venda salva; mesa aguardando reconciliação. Não cobre novamente. "
                + exception.Message,
                1800);
        }
    }

    /// <summary>
    /// Clears the closing state and reloads the table only when the coordinator reports success. On
    /// failure the reservation state stays as it was.
    /// </summary>
    private async Task CancelPreparedTableClosingAsync()
    {
        if (CurrentTableClosing is null || Store is null)
        {
            return;
        }

        TableOperationResult result = await new TableClosingCoordinator(
                CreateTableRepository(),
                Store)
            .CancelBeforeEffectsAsync(
                CurrentTableClosing.ClosingId,
                TableActor(),
                SyncCancellation.Token);

        if (result.Success)
        {
            PendingTableClosingId = "";
            CurrentTableClosing = null;
            await ReloadSelectedTableAfterFailureAsync();
        }
    }

    /// <summary>
    /// Needs both a Store and a signed-in user. PendingTableClosings is replaced with the list the
    /// coordinator returns; on error it keeps its previous value.
    /// </summary>
    private async Task ReconcileTableClosingsAsync()
    {
        if (Store is null || CurrentUser is null)
        {
            return;
        }

        TableBusy = true;

        try
        {
            PendingTableClosings = await new TableClosingCoordinator(
                    CreateTableRepository(),
                    Store)
                .ReconcileAsync(TableActor(), SyncCancellation.Token);
        }
        catch (Exception exception)
        {
            await ShowToast($"Reconciliação pendente: {exception.Message}", 1800);
        }
        finally
        {
            TableBusy = false;
        }
    }

    /// <summary>
    /// Returns true only when an update was applied and a restart was requested; every other
    /// outcome returns false so startup continues. The progress callback writes each stage into
    /// StartupMessage and requests a re-render without awaiting it.
    /// </summary>
    private async Task<bool> TryApplyUpdateAsync()
    {
        try
        {
            StartupMessage = "Verificando atualização do sistema…";
            await InvokeAsync(StateHasChanged);

            Progress<string> progress = new(message =>
            {
                StartupMessage = message;
                _ = InvokeAsync(StateHasChanged);
            });

            PdvUpdater updater = new(LocalPaths.Root, LocalPaths.Data, UpdateHttp);
            PdvUpdateResult result = await updater.RunAsync(
                PdvUpdater.ResolveBaseUri(Settings.ApiUrl),
                progress,
                SyncCancellation.Token);

            if (!result.Applied)
            {
                return false;
            }

            StartupMessage = result.Message + " Reiniciando o PDV…";
            await InvokeAsync(StateHasChanged);
            // The 1.5-second pause keeps the restart message on screen before
            // App.RestartForReset().
            await Task.Delay(1500);
            App.RestartForReset();
            return true;
        }
        catch (OperationCanceledException) when (SyncCancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Atualização automática do PDV");
            return false;
        }
        finally
        {
            // Replaces a leftover progress-stage message with the local-data loading text. A
            // message that starts with none of these prefixes is left as is.
            if (StartupMessage.StartsWith("Verificando", StringComparison.Ordinal)
                || StartupMessage.StartsWith("Baixando", StringComparison.Ordinal)
                || StartupMessage.StartsWith("Instalando", StringComparison.Ordinal)
                || StartupMessage.StartsWith("Atualização encontrada", StringComparison.Ordinal))
            {
                StartupMessage = "Carregando dados locais…";
            }
        }
    }

    /// <summary>
    /// Exposes whatever WaiterMenu RebuildWaiterCatalogAsync last built.
    /// </summary>
    WaiterCatalogSnapshot IWaiterBackend.Catalog => WaiterMenu;

    /// <summary>
    /// Runs the work through InvokeAsync so it executes on the component's dispatcher, and captures
    /// its value in a closure. The null-forgiving return relies on the work having finished when
    /// InvokeAsync completes, and an exception from the work reaches the caller.
    /// </summary>
    private async Task<T> WaiterOnUiAsync<T>(Func<Task<T>> work)
    {
        T? result = default;
        await InvokeAsync(async () => result = await work());
        return result!;
    }

    /// <summary>
    /// Synchronous counterpart, used for reads of Settings and PdvUsers. A WaiterRequestException
    /// thrown inside the read reaches the waiter request unchanged.
    /// </summary>
    private async Task<T> WaiterReadOnUiAsync<T>(Func<T> read)
    {
        T? result = default;
        await InvokeAsync(() => result = read());
        return result!;
    }

    /// <summary>
    /// The detail is the trimmed name plus " · comanda", cut to 160 characters. For example, a
    /// 158-character name gives 168 characters, and the last 8 are dropped.
    /// </summary>
    private TableOperationActor WaiterActor(WaiterSeller seller)
    {
        string detail = seller.Name.Trim() + " · comanda";
        return new TableOperationActor(
            seller.Id,
            detail.Length > 160 ? detail[..160] : detail,
            Settings.TerminalId);
    }

    /// <summary>
    /// A blank hash returns false without calling BCrypt. A hash whose salt cannot be parsed
    /// returns false instead of throwing, so one bad stored hash does not break a login attempt
    /// over several candidates.
    /// </summary>
    private static bool WaiterPinMatches(string pin, string? hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
        {
            return false;
        }

        try
        {
            return BCrypt.Net.BCrypt.Verify(pin, hash, hashType: BCrypt.Net.HashType.SHA384);
        }
        catch (BCrypt.Net.SaltParseException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts exactly 4 or 6 characters that are all digits: "0042" passes, while "12345" and
    /// "12a4" fail. char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    private static bool WaiterPinFormat(string pin)
        => pin.Length is 4 or 6 && pin.All(char.IsDigit);

    /// <summary>
    /// Refuses with 409 when table control is off. On the dispatcher it keeps the quotation sellers
    /// that have a PIN hash. Names are then trimmed, blank names dropped, duplicate ids collapsed
    /// to their first entry, and the rest sorted by name ignoring case in the current culture.
    /// </summary>
    async Task<IReadOnlyList<WaiterSeller>> IWaiterBackend.SellersAsync(CancellationToken cancellationToken)
    {
        List<PdvUser> users = await WaiterReadOnUiAsync(() =>
        {
            if (!Settings.Tables.Enabled)
            {
                throw new WaiterRequestException(409, "O controle de mesas está desligado neste PDV.");
            }

            return QuotationSellerPolicy
                .Filter(PdvUsers)
                .Where(user => !string.IsNullOrWhiteSpace(user.PinHash))
                .ToList();
        });
        return users
            .Select(user => new WaiterSeller(user.Id, user.Name.Trim()))
            .Where(seller => seller.Name.Length > 0)
            .GroupBy(seller => seller.Id)
            .Select(group => group.First())
            .OrderBy(seller => seller.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Refuses with 400 only when both the name and the id are missing. The data gathered on the
    /// dispatcher includes the fee as a fraction, so a ServiceChargePercentage of 10 becomes 0.10,
    /// and a cash label that reads "Sem caixa aberto" when no session is open.
    /// </summary>
    async Task<WaiterLoginResult> IWaiterBackend.LoginAsync(string seller, long sellerId, string pin, CancellationToken cancellationToken)
    {
        if (seller.Length == 0 && sellerId <= 0)
        {
            throw new WaiterRequestException(400, "Informe o vendedor.");
        }

        (List<PdvUser> users, string cashSession, decimal fee, string documentName, List<WaiterPaymentMethod> methods) =
            await WaiterOnUiAsync(async () =>
            {
                if (!Settings.Tables.Enabled)
                {
                    throw new WaiterRequestException(409, "O controle de mesas está desligado neste PDV.");
                }

                CashSession? session = Store is null
                    ? null
                    : await Store.ReadOpenCashSessionAsync(Settings.TerminalId);
                string document = FiscalDocumentSelectionPolicy.SelectForSaleCompletion(
                    Settings.Fiscal.SaleDocumentType,
                    null,
                    false);
                return (
                    QuotationSellerPolicy.Filter(PdvUsers).ToList(),
                    session is null ? "Sem caixa aberto" : $"Caixa {session.TerminalNumber} · {session.OpenedByName}",
                    Settings.Tables.ServiceChargePercentage / 100m,
                    Settings.Fiscal.GetDocument(document).Name,
                    WaiterPaymentMethods().ToList());
            });

        string typed = seller.Trim();
        // A positive sellerId selects by id only. Otherwise the lookup tries the username,
        // ignoring case, then the trimmed display name, then the typed text read as an id. For
        // example, "17" with no such username or name matches the user with Id 17.
        // NumberStyles.None rejects signs and spaces.
        List<PdvUser> candidates = sellerId > 0
            ? users.Where(user => user.Id == sellerId).ToList()
            : users.Where(user => user.Username.Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sellerId <= 0 && candidates.Count == 0)
        {
            candidates = users.Where(user => user.Name.Trim().Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (sellerId <= 0 && candidates.Count == 0
            && long.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out long typedId))
        {
            candidates = users.Where(user => user.Id == typedId).ToList();
        }

        // The PIN format is checked before any bcrypt work, and the deliberately slow bcrypt
        // comparisons run off the dispatcher via Task.Run. The first candidate whose hash verifies
        // wins. A bad format, no candidates and a wrong PIN all give the same 403 message.
        pin = pin.Trim();
        PdvUser? match = WaiterPinFormat(pin)
            ? await Task.Run(() => candidates.FirstOrDefault(user => WaiterPinMatches(pin, user.PinHash)), cancellationToken)
            : null;
        if (match is null)
        {
            throw new WaiterRequestException(403, "Vendedor ou senha incorretos.");
        }

        return new WaiterLoginResult(new WaiterSeller(match.Id, match.Name.Trim()), cashSession, fee, documentName, methods);
    }

    /// <summary>
    /// Leaves out the credit-sale method and maps fiscal codes "01", "03", "04" and "17" to cash,
    /// credit, debit and pix; any other code becomes "other".
    /// </summary>
    private IEnumerable<WaiterPaymentMethod> WaiterPaymentMethods()
        => AvailablePaymentMethods
            .Where(method => method.Id != CreditSaleMethodId)
            .Select(method => new WaiterPaymentMethod(
                method.Id,
                method.Name,
                method.FiscalCode switch
                {
                    "01" => "cash",
                    "03" => "credit",
                    "04" => "debit",
                    "17" => "pix",
                    _ => "other",
                }));

    /// <summary>
    /// Products is copied to an array before Task.Run, so the background build reads a fixed
    /// snapshot. If the build fails, the error is logged and the previous WaiterMenu stays in use.
    /// </summary>
    private async Task RebuildWaiterCatalogAsync()
    {
        Product[] products = Products.ToArray();
        try
        {
            WaiterMenu = await Task.Run(() => WaiterCatalog.Build(products));
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Comanda - cardápio");
        }
    }

    /// <summary>
    /// The map is listed outside the dispatcher, and only the cash-session check runs on it.
    /// Unavailable tables and tables whose number is not a positive integer are skipped. Free
    /// tables report a total of 0 whatever the summary holds.
    /// </summary>
    async Task<WaiterTables> IWaiterBackend.TablesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<TableSummary> tables = await CreateTableService().ListMapAsync(cancellationToken);
        bool open = await WaiterOnUiAsync(async () =>
            Store is not null && await Store.ReadOpenCashSessionAsync(Settings.TerminalId) is not null);
        List<WaiterTable> result = [];
        foreach (TableSummary table in tables)
        {
            if (table.Status == TableStatus.Unavailable)
            {
                continue;
            }

            int? number = WaiterTableNumber(table);
            if (!number.HasValue)
            {
                continue;
            }

            result.Add(new WaiterTable(
                number.Value,
                WaiterStatus(table.Status),
                table.Status == TableStatus.Free ? 0 : table.Total,
                WaiterMinutes(table.OpenedAt)));
        }
        return new WaiterTables(open, result);
    }

    /// <summary>
    /// A free table loads no attendance, so WaiterBillOf receives null for it.
    /// </summary>
    async Task<WaiterBill> IWaiterBackend.BillAsync(int table, CancellationToken cancellationToken)
    {
        TableSummary summary = await WaiterFindTableAsync(table, cancellationToken);
        TableAttendance? attendance = summary.Status == TableStatus.Free
            ? null
            : await CreateTableService().LoadAsync(summary.TableId, cancellationToken);
        return WaiterBillOf(table, summary, attendance);
    }

    /// <summary>
    /// The number is trimmed and parsed without sign or spaces. " 12 " gives 12, while "A3", "0",
    /// "-1" and "" give null, which excludes those tables from waiter use.
    /// </summary>
    private static int? WaiterTableNumber(TableSummary table)
    {
        return int.TryParse(table.Number.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
            && number > 0
            ? number
            : null;
    }

    /// <summary>
    /// Two map entries that parse to the same number, such as "7" and "07", resolve to the first
    /// one listed. A missing table gives 404 and a disabled one gives 409.
    /// </summary>
    private async Task<TableSummary> WaiterFindTableAsync(int number, CancellationToken cancellationToken)
    {
        TableSummary? table = (await CreateTableService().ListMapAsync(cancellationToken))
            .FirstOrDefault(item => WaiterTableNumber(item) == number);
        if (table is null)
        {
            throw new WaiterRequestException(404, $"A mesa {number} não existe no mapa de mesas do PDV.");
        }

        if (table.Status == TableStatus.Unavailable)
        {
            throw new WaiterRequestException(409, $"A mesa {number} está desativada no PDV.");
        }

        return table;
    }

    /// <summary>
    /// Only Free and InConference get their own labels; Occupied and every other status report
    /// "busy".
    /// </summary>
    private static string WaiterStatus(TableStatus status)
        => status switch
        {
            TableStatus.Free => "free",
            TableStatus.InConference => "bill",
            _ => "busy",
        };

    /// <summary>
    /// Whole minutes since opening, never below 1 once a table is open; the cast truncates. Opened
    /// 10 seconds ago gives 1, and 150 seconds ago gives 2.5, which truncates to 2. No opening time
    /// gives 0.
    /// </summary>
    private static int WaiterMinutes(DateTimeOffset? openedAt)
        => openedAt.HasValue
            ? (int)Math.Max(
                1,
                (DateTimeOffset.UtcNow - openedAt.Value.ToUniversalTime()).TotalMinutes)
            : 0;

    /// <summary>
    /// Subtracts the discount after multiplying, then rounds to cents with midpoint away from zero.
    /// For example, 3 × 1.115 − 0 = 3.345, which gives 3.35.
    /// </summary>
    private static decimal WaiterLineTotal(TableAttendanceItem item)
        => decimal.Round(
            item.UnitPrice * item.Quantity - item.Discount,
            2,
            MidpointRounding.AwayFromZero);
}
