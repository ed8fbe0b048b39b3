/*
 * Runs four operator flows of the main sale component: opening a table's operations panel,
 * choosing a price option from the keyboard, adding a weighed scale ticket to a counter sale, and
 * pulling a tablet order into the cart. Each flow reads and writes component state shared with the
 * rest of the partial class, such as Cart, TableMap, the table sale context and the busy flags.
 * The AutoFood and tablet flows each set a busy flag and return early while it is set, so a second
 * pull cannot start before the first one finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    // Abre a mesa escolhida: atualiza o mapa, carrega o atendimento da mesa e
    // monta o contexto de operação com a contagem de itens não cancelados.
    public async Task OpenTableOperationsAsync(TableSummary selected)
    {
        await RefreshTableMapAsync();
        // If the refreshed map no longer lists the table, the summary passed in is used instead.
        var summary = TableMap.FirstOrDefault(entry => entry.TableId == selected.TableId) ?? selected;

        MapOperationAttendance = await CreateTableService().LoadAsync(summary.TableId, SyncCancellation.Token);

        // The item count excludes cancelled items, and it is 0 when LoadAsync returns no
        // attendance.
        TableMapOperations = new TableMapOperationContext(
            summary,
            MapOperationAttendance,
            MapOperationAttendance?.Items.Count(item => !item.Cancelled) ?? 0,
            null);
    }

    // Teclado da escolha de preço da mesa: setas navegam, Enter confirma, Esc cancela
    // e um dígito escolhe a opção depois de uma pausa curta. Teclas em rajada
    // (leitor de código de barras) não confirmam nada.
    private async Task OnPriceChoiceKeyDown(KeyboardEventArgs e)
    {
        var count = PriceChoiceOptions.Count;
        // With no options there is nothing to move to or confirm, and the key timestamp and
        // sequence are left unchanged.
        if (count == 0)
            return;

        var now = DateTime.UtcNow;
        // A burst is a key that arrives within PriceChoiceBurst of the previous key. The timestamp
        // is updated on every key, so a long fast run of keys stays a burst from start to end.
        var burst = now - _priceChoiceLastKey < PriceChoiceBurst;
        _priceChoiceLastKey = now;
        // Each key raises the sequence number, which lets the digit branch notice that another key
        // came after it.
        var sequence = ++_priceChoiceKeySequence;

        switch (e.Key)
        {
            case "Escape":
                await CancelPriceChoiceAsync();
                break;
            case "ArrowUp":
            case "ArrowLeft":
                // The index wraps backwards. With 3 options, index 0 becomes (0 - 1 + 3) % 3 = 2,
                // and when nothing is selected (-1) the selection jumps to the last option.
                PriceChoiceIndex = PriceChoiceIndex >= 0 ? (PriceChoiceIndex - 1 + count) % count : count - 1;
                break;
            case "ArrowDown":
            case "ArrowRight":
                // The index wraps forwards. With 3 options, index 2 becomes 0, and when nothing is
                // selected the selection starts at the first option.
                PriceChoiceIndex = PriceChoiceIndex >= 0 ? (PriceChoiceIndex + 1) % count : 0;
                break;
            case "Enter":
                // An Enter that is part of a burst does not confirm anything.
                if (PriceChoiceIndex >= 0 && !burst)
                    await ConfirmPriceChoiceAsync(PriceChoiceIndex);
                break;
            default:
                if (burst || e.Key?.Length != 1)
                    break;
                var digit = e.Key[0];
                // Digits 1 to 9 map to zero-based options. With 4 options, '5' gives 4, which is
                // not below 4, so the key is ignored.
                if (digit < '1' || digit > '9' || digit - '1' >= count)
                    break;
                var option = digit - '1';
                // After waiting out the burst window, the digit confirms only if no other key
                // arrived in the meantime. Any later key changes the sequence and drops this
                // choice.
                await Task.Delay(PriceChoiceBurst);
                if (sequence == _priceChoiceKeySequence)
                    await ConfirmPriceChoiceAsync(option);
                break;
        }
    }

    // Lança na venda balcão uma comanda pesada da balança: fecha a comanda no
    // sistema da balança e adiciona a linha com peso e valor dela ao carrinho.
    private async Task<bool> AddAutoFoodTicketAsync(AutoFoodTicket ticket)
    {
        // A second ticket is rejected while another ticket is still being closed.
        if (AutoFoodPulling)
            return false;
        // When no sale context can be set up, the reason left in TableMessage is shown.
        if (!await EnsureSaleContextAsync())
        {
            AutoFoodNotice(TableMessage);
            return false;
        }
        if (TableSaleContext == SaleContextKind.Table)
        {
            AutoFoodNotice("Pesagens do AutoFood são lançadas na venda balcão.");
            return false;
        }
        // Duplicates are detected by ticket Code among the cart lines that already carry a ticket.
        if (Cart.Any(item => item.AutoFoodTicket?.Code == ticket.Code))
        {
            AutoFoodNotice("A comanda " + ticket.Code + " já está nesta venda.");
            return false;
        }
        var product = FindAutoFoodProduct(ticket.ProductCode);
        if (product == null)
        {
            AutoFoodNotice($"Produto {ticket.ProductCode} ({ticket.ProductName}) do AutoFood não está cadastrado no PDV.");
            return false;
        }
        if (product.IsCombo || product.IsInput || product.IsComplement)
        {
            AutoFoodNotice("O produto " + product.Name + " não pode ser lançado pelo AutoFood (combo, insumo ou complemento).");
            return false;
        }
        if (ticket.Value <= 0m)
        {
            AutoFoodNotice("A comanda " + ticket.Code + " está sem valor no AutoFood.");
            return false;
        }

        // The busy flag covers only the remote status change. The finally block clears it on every
        // path, including the early returns inside the try.
        AutoFoodPulling = true;
        try
        {
            try
            {
                // A false result means the ticket was not in the state the call expected, so
                // nothing is added. An exception is logged and shown, and the cart is left
                // unchanged.
                if (!await AutoFoodDatabase.ChangeStatusAsync(Settings.AutoFood, ticket, "F", "A"))
                {
                    AutoFoodNotice("A comanda " + ticket.Code + " não está mais aberta (já foi puxada ou alterada).");
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppErrorLog.Write(ex, "AutoFood: fechar comanda " + ticket.Code);
                AutoFoodNotice("Não foi possível fechar a comanda no AutoFood: " + ex.Message);
                return false;
            }
        }
        finally
        {
            AutoFoodPulling = false;
        }

        // The line's quantity and unit price are derived from the ticket's weight and value.
        var line = AutoFoodTicketRules.SaleLineFor(ticket.Weight, ticket.Value);
        // The cart line keeps a copy of the ticket with Status "F", matching the status just
        // written to the scale system. Its Code is what the duplicate check compares.
        Cart.Add(new CartItem
        {
            Product = ProductWithChosenPrice(product, line.UnitPrice, false),
            Quantity = line.Quantity,
            AutoFoodTicket = ticket with { Status = "F" }
        });
        // Entry state is reset so that the next product starts from quantity 1 and page 1 with an
        // empty search.
        NextQuantity = 1m;
        SearchText = "";
        CurrentPage = 1;
        await InvokeAsync(StateHasChanged);
        await JS.InvokeVoidAsync("pdv.scrollCartEnd", "cartList");
        await FocusSearch(false);
        return true;
    }

    // Puxa para o carrinho um pedido feito no tablet da mesa: abre a mesa do pedido
    // e lança os itens para o operador conferir e enviar.
    private async Task PullTabletOrderAsync(TableAppOrder order)
    {
        // This flag blocks re-entry, and the finally block clears it whatever the outcome.
        if (TabletPulling)
            return;
        TabletPulling = true;
        TabletAlertMessage = "";
        StateHasChanged();
        try
        {
            if (CurrentUser == null)
            {
                TabletNotice("Entre com um operador para puxar o pedido.");
                return;
            }
            // A non-empty cart is never mixed with the order. The order is parked in
            // TabletPullBlocked and the alerts panel is expanded instead.
            if (Cart.Count > 0)
            {
                TabletPullBlocked = order;
                TabletAlertMessage = "";
                TabletAlertsCollapsed = false;
                return;
            }
            // Once the cart is empty, any earlier block is cleared.
            TabletPullBlocked = null;
            if (!Settings.Tables.Enabled)
            {
                TabletNotice("Ative o controle de mesas para receber pedidos do tablet.");
                return;
            }

            await RefreshTableMapAsync();
            // The order is matched to a table by its Number, not by TableId.
            var table = TableMap.FirstOrDefault(entry => entry.Number == order.TableNumber);
            if (table is null)
            {
                TabletNotice("A mesa " + order.TableNumber + " não existe no mapa de mesas. Cadastre a mesa ou corrija o número no tablet (ou recuse o pedido).");
                return;
            }

            await SelectTableAsync(table);
            // SelectTableAsync reports failure through state rather than a return value, so the
            // code checks that this exact table was selected and that the context is Table.
            if (SelectedTableAttendance?.TableId != table.TableId || TableSaleContext != SaleContextKind.Table)
            {
                TabletNotice("Não foi possível abrir a mesa " + order.TableNumber + (TableMessage.Length > 0 ? ": " + TableMessage : "."));
                return;
            }
            // A table that is not Occupied is backed out of: the sale and the table context just
            // opened are reset before the notice is shown.
            if (SelectedTableAttendance.Status != TableStatus.Occupied)
            {
                ResetCurrentSale(false);
                ClearTableContext();
                TabletNotice("A mesa " + order.TableNumber + " está em conferência. Reabra a mesa e puxe o pedido de novo.");
                return;
            }

            foreach (var item in order.Items)
            {
                // A product missing from the catalog is built from the order's own id, name, unit
                // and price, with zero stock.
                var product = Products.FirstOrDefault(candidate => candidate.Id == item.ProductId) ?? new Product
                {
                    Id = item.ProductId,
                    Name = item.Name,
                    Ean = "",
                    Unit = item.Unit,
                    Price = item.UnitPrice,
                    Stock = 0m
                };
                Cart.Add(new CartItem { Product = product, Quantity = item.Quantity, Notes = item.Notes });
            }
            // The order id is recorded for the cart that now holds its items.
            TabletOrderInCart = order.OrderId;
            TabletOrderDetail = null;
            await ShowToast("Pedido da mesa " + order.TableNumber + " no carrinho. Confira e envie para a mesa.", 1800);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown, and the finally block then rerenders with the busy
            // flag cleared.
            AppErrorLog.Write(ex, "App Pedido na Mesa - puxar pedido");
            TabletNotice("Não foi possível puxar o pedido: " + ex.Message);
        }
        finally
        {
            TabletPulling = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Each enum below has None as its first member, so a field of these types that is never
    /// assigned holds None.
    /// </summary>
    private enum AuthActionType
    {
        None,
        CancelItem,
        CancelSale,
    }

    private enum FocusTarget
    {
        None,
        Consult,
        Customer,
        Payment,
        Discount,
        Qty,
    }

    private enum KeyboardTarget
    {
        None,
        Search,
        Consult,
        CustomerDoc,
        CustomerName,
        CustomerPhone,
        CustomerIe,
        CustomerCep,
        CustomerStreet,
        CustomerNumber,
        CustomerDistrict,
        CustomerCity,
        CustomerComplement,
    }
}
