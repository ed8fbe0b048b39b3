/*
 * Links AutoFood weighing tickets to the sale screen. A code typed at the counter is looked up and
 * added to the cart or explained by a notice. Tickets of removed cart items are cancelled in the
 * background, and a ticket's status can be changed from the list. Its photo can also be shown.
 * Database failures are written to AppErrorLog and shown through AutoFoodNotice instead of being
 * thrown. The AutoFoodImage fields are shared between opening and closing the photo window.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Runtime.InteropServices;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Services;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main
{
    private async Task AddAutoFoodByCodeAsync(string code)
    {
        if (!AutoFoodAvailable)
        {
            AutoFoodNotice("Ative o AutoFood em Configurações > Balanças.");
            await FocusSearch();
            return;
        }
        // Normalized before the lookup so the query and every later notice use the same form of
        // the code.
        code = AutoFoodTicketRules.NormalizeCode(code);
        IReadOnlyList<AutoFoodTicket> found;
        try
        {
            found = await AutoFoodDatabase.FindByCodeAsync(Settings.AutoFood, code);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "AutoFood: buscar comanda " + code);
            AutoFoodNotice("Não foi possível ler o AutoFood: " + ex.Message);
            await FocusSearch();
            return;
        }

        // Only tickets with status "A" count as open. One open ticket is added at once. Several
        // open the selection list filtered by this code. Matches with no open ticket are reported
        // using the first match's status.
        var open = found.Where(ticket => ticket.Status == "A").ToList();
        if (open.Count == 1)
        {
            await AddAutoFoodTicketAsync(open[0]);
            return;
        }
        else if (open.Count > 1)
        {
            await OpenAutoFoodAsync(code);
            AutoFoodNotice($"Há {open.Count} pesagens abertas com a comanda {code}. Selecione o prato.");
            return;
        }
        else if (found.Count > 0)
        {
            AutoFoodNotice($"Comanda {code} já está {AutoFoodStatus.Label(found[0].Status).ToLowerInvariant()} no AutoFood.");
        }
        else
        {
            // When there are several scales and ShortCodeOf returns null for the code, the notice
            // also shows the prefixed format.
            if (Settings.AutoFood.Scales.Count > 1 && AutoFoodTicketRules.ShortCodeOf(code, Settings.AutoFood.Scales.Count) is null)
                AutoFoodNotice("Comanda " + code + " não encontrada. Com mais de uma balança, digite K + ID da balança + número (ex.: K0112).");
            else
                AutoFoodNotice("Comanda " + code + " não encontrada no AutoFood.");
        }
        // Reached only on paths that added nothing, so the cashier can type again.
        await FocusSearch();
    }

    private Product? FindAutoFoodProduct(string productCode) =>
        ProductBarcodeResolver.Resolve(Products, productCode)?.Product;

    private void CancelAutoFoodTickets(IEnumerable<CartItem> items)
    {
        // OfType drops cart items that have no linked ticket.
        var tickets = items.Select(item => item.AutoFoodTicket).OfType<AutoFoodTicket>().ToList();
        if (tickets.Count == 0) return;
        // Read once here, so the background loop uses the settings object that was current when
        // cancelling started.
        var settings = Settings.AutoFood;
        // Not awaited, so the caller goes on at once. Each ticket has its own try, so one failure
        // does not stop the rest. "F" sits in the argument that the status change below fills with
        // the ticket's current status.
        _ = Task.Run(async () =>
        {
            foreach (var ticket in tickets)
            {
                try
                {
                    await AutoFoodDatabase.ChangeStatusAsync(settings, ticket, "C", "F");
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write(ex, "AutoFood: cancelar comanda " + ticket.Code);
                    AutoFoodNotice("Não foi possível marcar a comanda " + ticket.Code + " como cancelada no AutoFood. Ajuste pela tela de pesagens.");
                }
            }
        });
    }
    private async Task ChangeAutoFoodStatusAsync((AutoFoodTicket Ticket, string Status) change)
    {
        var (ticket, status) = change;
        if (ticket.Status == status) return;
        // Tickets are matched by scale and row rather than by code, since the same code can be
        // open on more than one scale.
        if (Cart.Any(item => item.AutoFoodTicket is { } linked && linked.ScaleId == ticket.ScaleId && linked.RowId == ticket.RowId))
        {
            AutoFoodNotice("A comanda " + ticket.Code + " está na venda atual. Cancele o item para liberá-la.");
            return;
        }
        try
        {
            // False means the row no longer had the expected status, which is reported as a change
            // made at another register.
            var changed = await AutoFoodDatabase.ChangeStatusAsync(Settings.AutoFood, ticket, status, ticket.Status);
            AutoFoodNotice(changed
                ? $"Comanda {ticket.Code} marcada como {AutoFoodStatus.Label(status).ToLowerInvariant()}."
                : "A comanda " + ticket.Code + " foi alterada por outro caixa. Lista atualizada.");
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "AutoFood: ajustar status da comanda " + ticket.Code);
            AutoFoodNotice("Não foi possível alterar o status no AutoFood: " + ex.Message);
        }
        // Runs after success, conflict or error alike, but not after the early returns above.
        await LoadAutoFoodAsync(true);
    }
    private async Task ShowAutoFoodImageAsync(AutoFoodTicket ticket)
    {
        AutoFoodImageTicket = ticket;
        AutoFoodImageBusy = true;
        AutoFoodImageUrl = null;
        AutoFoodImageMessage = "";
        // Renders the busy state before the lookup starts.
        await InvokeAsync(StateHasChanged);
        try
        {
            var image = await AutoFoodImageDatabase.FindAsync(Settings.AutoFood, ticket.Code);
            // If the window was closed or another ticket was opened meanwhile, the result is
            // dropped. The render below is skipped too.
            if (AutoFoodImageTicket != ticket) return;
            AutoFoodImageUrl = image?.DataUrl;
            if (image is null)
                AutoFoodImageMessage = "Nenhuma foto encontrada para a comanda " + ticket.Code + ".";
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "AutoFood: exibir foto da comanda " + ticket.Code);
            if (AutoFoodImageTicket == ticket)
                AutoFoodImageMessage = "Não foi possível buscar a foto: " + ex.Message;
        }
        finally
        {
            // The check keeps a newer request's busy flag from being cleared by this older one.
            if (AutoFoodImageTicket == ticket)
                AutoFoodImageBusy = false;
        }
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>Libera a janela sem voltar este ticket ao AutoFood; fechar a janela é apenas visualização.</summary>
    private void CloseAutoFoodImage()
    {
        // Clearing the ticket also makes a pending photo lookup discard its result. This method
        // does not trigger a render itself.
        AutoFoodImageTicket = null;
        AutoFoodImageBusy = false;
        AutoFoodImageUrl = null;
        AutoFoodImageMessage = "";
    }
}
