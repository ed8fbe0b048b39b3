/*
 * Implements the waiter app's backend on the main POS component: adding items to a table,
 * cancelling an item with a supervisor PIN, printing a pre-bill and closing a table. Each
 * operation finds the table with WaiterFindTableAsync, loads its attendance through a table
 * service and changes it through a table repository. Product and user lists are read through
 * WaiterReadOnUiAsync, and store writes and printing run through WaiterOnUiAsync. Adding and
 * cancelling start production printing without waiting for it, then reload the attendance to
 * return a current bill. Closing is deduplicated by close id, first in WaiterClosedResults and
 * then against stored sales, and is guarded by the WaiterClosing and SaleSaving flags.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

/// <summary>
/// Regras da comanda do garçom.
/// </summary>
public partial class Main : IWaiterBackend
{
    /// <summary>
    /// A null attendance gives a "free" bill with zero minutes, zero total and no lines. Otherwise
    /// cancelled items are left out of both the lines and the total. The total is SaleMoney.Total
    /// of the gross sum and the discount sum. For example, items of 10.00 x 2 and 5.00 x 1 with a
    /// 1.00 discount pass 25.00 and 1.00. Each line's option list and its two trailing strings are
    /// left empty.
    /// </summary>
    private static WaiterBill WaiterBillOf(int number, TableSummary summary, TableAttendance? attendance)
    {
        if (attendance is null)
        {
            return new WaiterBill(number, "free", 0, 0m, Array.Empty<WaiterBillItem>());
        }

        // Materialised once so the lines and the total are built from the same filtered set.
        var visible = attendance.Items.Where(item => !item.Cancelled).ToList();
        var lines = visible.Select(item => new WaiterBillItem(
            item.Id, item.ProductId, item.Name, item.Quantity, WaiterLineTotal(item),
            Array.Empty<string>(), "", "")).ToList();
        var totalAmount = SaleMoney.Total(visible.Sum(item => item.UnitPrice * item.Quantity),
            visible.Sum(item => item.Discount));
        return new WaiterBill(number, WaiterStatus(attendance.Status), WaiterMinutes(summary.OpenedAt), totalAmount, lines);
    }

    async Task<WaiterBill> IWaiterBackend.LaunchAsync(
        WaiterSeller seller, string deviceId, int number, string launchId,
        IReadOnlyList<WaiterLaunchLine> lines, CancellationToken cancellationToken)
    {
        // The launch id becomes the repository operation id, so a resent launch reaches the edit
        // with the same id it had the first time.
        if (!Guid.TryParse(launchId, out var operation))
        {
            throw new WaiterRequestException(400, "Lançamento sem identificador. Atualize o app.");
        }

        // Every line is validated before the table is touched, so a rejected line never opens a
        // free table.
        var items = await WaiterReadOnUiAsync(() => BuildWaiterItems(seller, lines));
        var summary = await WaiterFindTableAsync(number, cancellationToken);
        var service = CreateTableService();
        var actor = WaiterActor(seller);
        // A free table is not loaded; it is opened with a fresh request id. A failed open, or one
        // that returns no attendance, becomes a 409 that carries the result code.
        var attendance = summary.Status == TableStatus.Free
            ? null
            : await service.LoadAsync(summary.TableId, cancellationToken);
        if (attendance is null)
        {
            var opened = await service.OpenAsync(
                summary.TableId, actor.OperatorId, actor.OperatorName, terminalId: actor.TerminalId, requestId: Guid.NewGuid().ToString(),
                cancellationToken: cancellationToken);
            if (!opened.Success || opened.Attendance is null)
            {
                throw new WaiterRequestException(409, $"Não foi possível abrir a mesa {number} ({opened.Code}).");
            }

            attendance = opened.Attendance;
        }

        var repository = CreateTableRepository();
        var attempt = 0;
        // The loop allows two reloads on STALE_ATTENDANCE (attempt 0 and 1), so the edit is tried
        // at most three times. A third stale result, or any other failure code, throws with the
        // repository message.
        while (true)
        {
            // Conservador em todas as escolhas possíveis: acrescentar a uma conta em fechamento
            // silenciosamente a deixaria divergente da que o caixa está pagando.
            if (attendance.Status != TableStatus.Occupied)
            {
                throw new WaiterRequestException(409, attendance.Status == TableStatus.InConference
                    ? $"A mesa {number} está com a conta pedida. Reabra a mesa no PDV para lançar mais itens."
                    : $"A mesa {number} está em fechamento no PDV.");
            }

            // The ids of the active items, as last loaded, are passed along with the new items and
            // an empty cancellation list.
            var edit = await repository.ApplyItemEditAsync(
                attendance.Id, attendance.Items.Where(item => !item.Cancelled).Select(item => item.Id).ToList(),
                items, Array.Empty<TableItemCancellation>(), operation.ToString(), actor,
                cancellationToken);
            // OPERATION_CONFLICT is handled like success, so the method still prints and returns
            // the current bill instead of failing.
            if (edit.Success || edit.Code == "OPERATION_CONFLICT")
            {
                break;
            }

            if (edit.Code == "STALE_ATTENDANCE" && attempt < 2)
            {
                // A reload that returns null means the table no longer has an attendance.
                attendance = await service.LoadAsync(summary.TableId, cancellationToken)
                    ?? throw new WaiterRequestException(409, $"A mesa {number} foi fechada no PDV.");
            }
            else
            {
                throw new WaiterRequestException(409, edit.Message);
            }

            attempt++;
        }

        // Printing runs on the component dispatcher and is not awaited, so printer errors cannot
        // fail the request. PrintWaiterProductionAsync logs and reports them.
        _ = InvokeAsync(PrintWaiterProductionAsync);
        // The variable now only carries the table number. The summary read before the edit
        // supplies OpenedAt for the minutes.
        attempt = number;
        var previous = summary;
        // Reloaded after the edit so the bill shows the stored state. A null result produces the
        // free bill.
        var current = await service.LoadAsync(summary.TableId, cancellationToken);
        return WaiterBillOf(attempt, previous, current);
    }

    /// <summary>
    /// Turns launch lines into new table items, checked against the current product list. When
    /// product ids repeat, the first product wins. Any failing line throws and no items are
    /// returned.
    /// </summary>
    private List<NewTableItem> BuildWaiterItems(WaiterSeller seller, IReadOnlyList<WaiterLaunchLine> lines)
    {
        var byId = Products.GroupBy(product => product.Id).ToDictionary(group => group.Key, group => group.First());
        var snapshot = byId.Values.ToList();
        var items = new List<NewTableItem>();
        foreach (var line in lines)
        {
            if (!byId.TryGetValue(line.ProductId, out var product) || !WaiterCatalog.IsEligible(product))
            {
                throw new WaiterRequestException(409, "Um dos produtos não está mais disponível. Atualize o cardápio e tente de novo.");
            }

            // Only whole quantities from 1 to 99 are accepted. For example, 2 passes, while 0, 2.5
            // or 100 return 400. Unknown products or options return 409 instead, meaning the
            // device's menu is out of date.
            if (line.Quantity < 1m || line.Quantity > 99m || line.Quantity != decimal.Truncate(line.Quantity))
            {
                throw new WaiterRequestException(400, "Quantidade inválida.");
            }

            var groups = ComplementGroupPolicy.Resolve(product, byId);
            var allowed = groups.SelectMany(group => group.Options).Select(option => option.Id).ToHashSet();
            // Repeated option ids collapse into one choice.
            var chosen = line.Options.ToHashSet();
            if (chosen.Any(id => !allowed.Contains(id)))
            {
                // Cardápio desatualizado no aparelho: não estoura, pede atualização.
                throw new WaiterRequestException(409,
                    $"Complemento indisponível em \"{product.Name.Trim()}\". Atualize o cardápio.");
            }

            // A non-empty string from Validate is the rule violation, and it is sent to the app
            // prefixed with the product name.
            var violation = ComplementGroupPolicy.Validate(groups, chosen);
            if (violation.Length > 0)
            {
                throw new WaiterRequestException(400, $"{product.Name.Trim()}: {violation}");
            }

            var composed = ProductCompositionPolicy.Compose(product, chosen, snapshot);
            // Notes are cut to 140 characters, and empty notes are stored as null.
            var notes = line.Notes.Length > 140 ? line.Notes[..140] : line.Notes;
            // The composition identity stays empty when no option was chosen. The snapshot is
            // stored on the item as JSON.
            var composition = new TableItemCompositionSnapshot(
                chosen.Count == 0 ? "" : composed.Identity, composed.Complements, composed.Inputs,
                "", 0, "", 0m);
            // Name and price come from the composed product, so chosen complements are reflected.
            // The discount is zero and the seller's name is recorded on the item.
            items.Add(new NewTableItem(product.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                product.Id, product.Ean, composed.Product.Name.Trim(), product.Unit, line.Quantity,
                composed.Product.Price, 0m, notes.Length == 0 ? null : notes, null,
                seller.Name, TableEditPlanner.DestinationsOf(product),
                JsonSerializer.Serialize(composition)));
        }

        return items;
    }

    /// <summary>
    /// Catches every exception, logs it, and shows a seven-second toast saying the items were saved
    /// but production printing is pending.
    /// </summary>
    private async Task PrintWaiterProductionAsync()
    {
        try
        {
            await PrintPendingProductionAsync();
        }
        catch (Exception error)
        {
            AppErrorLog.Write(error, "Comanda - impressão de produção");
            await ShowToast("Comanda: itens gravados na mesa; impressão de produção pendente: " + error.Message, 7000);
        }
    }

    async Task<WaiterBill> IWaiterBackend.CancelItemAsync(
        WaiterSeller seller, string deviceId, int number, string itemId, string supervisorPin, CancellationToken cancellationToken)
    {
        // Only the format is checked here. The item is looked up by id later.
        if (!Guid.TryParse(itemId, out _))
        {
            throw new WaiterRequestException(400, "Item inválido.");
        }

        supervisorPin = supervisorPin.Trim();
        var supervisors = await WaiterReadOnUiAsync(() => PdvUsers
            .Where(user => user.Can(ItemCancelPermission)).ToList());
        // PIN hashes are compared on the thread pool, and only against users holding
        // ItemCancelPermission. A PIN in an invalid format skips matching and gets the same 403.
        var authorizer = WaiterPinFormat(supervisorPin)
            ? await Task.Run(() => supervisors.FirstOrDefault(user => WaiterPinMatches(supervisorPin, user.PinHash)),
                cancellationToken)
            : null;
        if (authorizer is null)
        {
            throw new WaiterRequestException(403, "Senha de supervisor inválida ou sem permissão para cancelar item.");
        }

        var summary = await WaiterFindTableAsync(number, cancellationToken);
        var service = CreateTableService();
        var attendance = summary.Status == TableStatus.Free
            ? null
            : await service.LoadAsync(summary.TableId, cancellationToken);
        if (attendance is null)
        {
            throw new WaiterRequestException(409, $"A mesa {number} não tem consumo aberto.");
        }

        // Ids are compared case-insensitively.
        var item = attendance.Items.FirstOrDefault(entry => entry.Id.Equals(itemId, StringComparison.OrdinalIgnoreCase));
        if (item is null || item.Cancelled)
        {
            // Duplicado (perda de rede antes da resposta) sai idempotente na conta atual.
            return WaiterBillOf(number, summary, attendance);
        }

        // Unlike a launch, a cancel is also allowed while the bill is in conference.
        if (attendance.Status is not (TableStatus.Occupied or TableStatus.InConference))
        {
            throw new WaiterRequestException(409, $"A mesa {number} está em fechamento no PDV.");
        }

        // The permission grant is stored, and the pending count refreshed, before the table edit
        // runs. A failing edit therefore leaves the grant recorded.
        await WaiterOnUiAsync(async () =>
        {
            if (Store is null)
            {
                throw new WaiterRequestException(409, "O PDV não está pronto.");
            }

            await Store.SavePermissionGrantAsync(new PermissionGrantRecord
            {
                Permission = ItemCancelPermission,
                Content = $"Comanda · mesa {number} · cancelar item: {item.Name}",
                OperatorId = seller.Id,
                OperatorName = seller.Name,
                AuthorizerId = authorizer.Id,
                AuthorizerName = authorizer.Name,
                Terminal = Settings.TerminalId
            });
            PendingCount = await Store.PendingCountAsync();
            return true;
        });
        // The reason is capped at 500 characters.
        var reason = ("Cancelado na comanda por " + seller.Name + "; autorizado por " + authorizer.Name);
        if (reason.Length > 500)
        {
            reason = reason[..500];
        }

        var repository = CreateTableRepository();
        var actor = WaiterActor(seller);
        // An occupied table cancels through the item edit, with a one-entry cancellation list. A
        // table in conference removes the item through RemoveItemAsync. Each call uses a fresh
        // request id.
        var edit = attendance.Status == TableStatus.Occupied
            ? await repository.ApplyItemEditAsync(
                attendance.Id, attendance.Items.Where(entry => !entry.Cancelled).Select(entry => entry.Id).ToList(),
                Array.Empty<NewTableItem>(), [new TableItemCancellation(item.Id, reason)], Guid.NewGuid().ToString(),
                actor, cancellationToken)
            : await repository.RemoveItemAsync(
                attendance.Id, item.Id, reason, Guid.NewGuid().ToString(), actor, cancellationToken);

        if (!edit.Success)
        {
            throw new WaiterRequestException(409, edit.Message);
        }

        _ = InvokeAsync(PrintWaiterProductionAsync);
        var result = number;
        var source = summary;
        var current = await service.LoadAsync(summary.TableId, cancellationToken);
        return WaiterBillOf(result, source, current);
    }

    /// <summary>
    /// Refuses a free table, and a table whose items are all cancelled or absent, because All is
    /// true on an empty list. A table in conference only reprints its conference. An occupied table
    /// goes through PrintConferenceAsync, whose failure becomes a 409. Any other status is refused.
    /// Afterwards an open table map is refreshed and the component re-rendered.
    /// </summary>
    async Task IWaiterBackend.PreBillAsync(WaiterSeller seller, string deviceId, int number, CancellationToken cancellationToken)
    {
        var summary = await WaiterFindTableAsync(number, cancellationToken);
        var attendance = summary.Status == TableStatus.Free ? null
            : await CreateTableService().LoadAsync(summary.TableId, cancellationToken);
        if (attendance is null || attendance.Items.All(item => item.Cancelled))
        {
            throw new WaiterRequestException(409, $"A mesa {number} não tem consumo para a pré-conta.");
        }

        await WaiterOnUiAsync(async () =>
        {
            var receipt = new TableConferencePrintOptions(seller.Name, DateTimeOffset.Now,
                ReceiptPaperWidth(), Settings.Receipt.Footer, Settings.Receipt.LogoDataUrl,
                Settings.Receipt.PrinterName);
            if (attendance.Status == TableStatus.InConference)
            {
                await Printer.ImprimirConferenciaMesaAsync(
                    TableConferenceFormatter.Format(attendance, receipt), receipt.PrinterName,
                    receipt.PaperWidth, receipt.LogoDataUrl, SyncCancellation.Token);
            }
            else if (attendance.Status == TableStatus.Occupied)
            {
                var result = await new TableOperationsService(CreateTableRepository(), Printer)
                    .PrintConferenceAsync(
                        attendance.Id, Guid.NewGuid().ToString(),
                        WaiterActor(seller), receipt, SyncCancellation.Token);
                if (!result.Success)
                {
                    throw new WaiterRequestException(409, result.Message);
                }
            }
            else
            {
                throw new WaiterRequestException(409, $"A mesa {number} está em fechamento no PDV.");
            }

            if (TableMapOpen)
            {
                await RefreshTableMapAsync(true);
            }

            StateHasChanged();
            return true;
        });
    }

    async Task<WaiterCloseResult> IWaiterBackend.CloseAsync(
        WaiterSeller seller, string deviceId, int number, WaiterCloseRequest request, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(request.CloseId, out var closeGuid))
        {
            throw new WaiterRequestException(400, "Fechamento sem identificador. Atualize o app.");
        }

        // Normalising through Guid gives the same cache key for differently formatted copies of
        // one id.
        var key = closeGuid.ToString();
        // Reenvio do mesmo fechamento devolve o resultado já gerado.
        if (WaiterClosedResults.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The rest runs on the UI thread with the normalised id.
        return await WaiterOnUiAsync(() => CloseWaiterTableAsync(seller, number, request with { CloseId = key }));
    }

    private async Task<WaiterCloseResult> CloseWaiterTableAsync(
        WaiterSeller seller, int number, WaiterCloseRequest request)
    {
        // Checked again on the UI thread, since a request with the same id may have finished after
        // the first check.
        if (WaiterClosedResults.TryGetValue(request.CloseId, out var cached))
        {
            return cached;
        }

        if (Store is null || !Settings.Verified)
        {
            throw new WaiterRequestException(409, "O PDV ainda não está pronto para vender (configuração pendente).");
        }

        // Durável: sobrevive a reinício do PDV desktop e do servidor.
        if ((await Store.ReadSalesAsync()).FirstOrDefault(sale => sale.TableClosingId.Equals(
                request.CloseId, StringComparison.OrdinalIgnoreCase)) is { } done)
        {
            // A stored sale carrying this closing id is turned into a result using the request's
            // print flag, then cached.
            var finished = await WaiterCloseResultOfAsync(done, request.Print, "");
            return WaiterRemember(request.CloseId, finished);
        }

        // There is no await between this check and setting both flags, so two closes on the UI
        // thread cannot both pass it.
        if (WaiterClosing || SaleSaving)
        {
            throw new WaiterRequestException(409, "O caixa está finalizando outra venda. Tente de novo em instantes.");
        }

        WaiterClosing = true;
        SaleSaving = true;
        try
        {
            var commandExecuted = request.CloseId;
            var finished = await CloseWaiterTableCoreAsync(seller, number, request);
            // Only a successful close is remembered. A close that throws is not cached, so a retry
            // runs it again.
            return WaiterRemember(commandExecuted, finished);
        }
        finally
        {
            // Clears both flags and re-renders even when closing throws, so the till is never left
            // blocked.
            SaleSaving = false;
            WaiterClosing = false;
            StateHasChanged();
        }
    }
}
