/*
 * Keeps the cart and the cash drawer in step with what the operator sees and prints in the sale
 * screen. Items removed from a counter sale are remembered with their on-screen position, so the
 * list can keep showing them as canceled where they were. Cancellation receipts are printed for
 * saved and current sales, and a quick search lets the operator pick a cart item to cancel. A
 * cents-based mask takes the cash received and works out the change. The cash-session code warns
 * about drawers opened on an earlier day, closes forgotten drawers on a timer, and reloads only
 * the sessions and operations owned by the logged-in operator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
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
    /// <summary>
    /// Records where each removed item sat in the displayed list, which already includes earlier
    /// canceled lines. It must run while the items are still in Cart: an item not found as an
    /// active line is skipped without error. Table sales and empty input record nothing.
    /// </summary>
    private void RememberCanceledCartLines(IReadOnlyCollection<CartItem> items)
    {
        if (TableSaleContext == SaleContextKind.Table || items.Count == 0) return;
        var displayLines = CartDisplayLines();
        foreach (var item in items)
        {
            var position = -1;
            for (var i = 0; i < displayLines.Count; i++)
            {
                // Matching by reference tells apart two cart lines of the same product, and
                // skipping canceled entries stops a line from matching its own earlier
                // cancellation.
                if (!displayLines[i].Canceled && ReferenceEquals(displayLines[i].Item, item))
                {
                    position = i;
                    break;
                }
            }
            if (position >= 0)
                CanceledCartLines.Add(new CanceledCartLine(item, position, SaleNumber));
        }
    }

    private void ClearCanceledCartLines() => CanceledCartLines.Clear();
    /// <summary>
    /// Interleaves active cart items with this sale's canceled lines. A canceled line is emitted
    /// once the lines already emitted reach its recorded position, or once the active items run
    /// out. Example: Cart [A, C] with B canceled at position 1. At count 0, 1 &lt;= 0 fails, so A
    /// is emitted. At count 1, B is emitted as canceled, then C follows. Display numbers run 1..3
    /// and count canceled lines too.
    /// </summary>
    private IReadOnlyList<CartDisplayLine> CartDisplayLines()
    {
        // Filtering by SaleNumber hides entries left over from earlier sales until
        // ClearCanceledCartLines runs.
        var canceledLines = TableSaleContext == SaleContextKind.Table
            ? new List<CanceledCartLine>()
            : CanceledCartLines.Where(line => line.SaleNumber == SaleNumber).OrderBy(line => line.Position).ToList();
        var lines = new List<CartDisplayLine>(Cart.Count + canceledLines.Count);
        var activeIndex = 0;
        var canceledIndex = 0;
        while (activeIndex < Cart.Count || canceledIndex < canceledLines.Count)
        {
            if (canceledIndex < canceledLines.Count &&
                (canceledLines[canceledIndex].Position <= lines.Count || activeIndex >= Cart.Count))
                lines.Add(new CartDisplayLine(canceledLines[canceledIndex++].Item, true, lines.Count + 1));
            else
                lines.Add(new CartDisplayLine(Cart[activeIndex++], false, lines.Count + 1));
        }
        return lines;
    }

    private async Task PrintSaleCancellationReceiptAsync(SaleSnapshot sale, FiscalDocument? document, PdvUser authorizer,
        string reason, string protocolLabel, string protocol)
    {
        var documentLabel = "";
        var accessKey = "";
        var fiscalWarning = "";
        // Without a fiscal document the label, key and warning stay empty, and the receipt shows
        // only the sale data.
        if (document is not null)
        {
            var label = document.DocumentType == "nfe" ? "NF-e" : "NFC-e";
            documentLabel = label + " série " + document.Series + " nº " + document.Number;
            // Keeps only the digits of the access key, so spaces or other separators in the stored
            // value do not reach the receipt.
            accessKey = new string((document.AccessKey ?? "").Where(char.IsDigit).ToArray());
            // An empty protocol means no SEFAZ cancellation was obtained here. The warning
            // explains why: the document was already canceled, its number was already voided, or
            // it was never authorized.
            if (protocol.Length == 0)
                fiscalWarning = document.Status == "cancelada"
                    ? "Documento fiscal já cancelado na SEFAZ."
                    : document.Status == "inutilizada"
                        ? "Numeração fiscal já inutilizada na SEFAZ."
                        : "Documento fiscal não autorizado; venda cancelada somente no PDV.";
        }

        var receipt = new SaleCancellationReceipt(sale.SaleNumber, sale.Date, sale.Total, sale.Items.Count,
            CurrentUser?.Name ?? "", authorizer.Name, Settings.TerminalName ?? "", DateTimeOffset.Now,
            CurrentSale: false, reason, documentLabel, accessKey, protocolLabel, protocol ?? "", fiscalWarning);
        // Printing failures are logged and appended to FiscalSalesMessage instead of thrown, so
        // the cancellation itself still stands. Both outcomes append text, so the caller sets the
        // message first.
        try
        {
            await Printer.ImprimirConferenciaMesaAsync(
                FiscalReceiptFormatter.BuildCancellationStyled(Settings, receipt),
                Settings.Receipt.PrinterName, ReceiptPaperWidth(),
                Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
            FiscalSalesMessage += " Comprovante de cancelamento impresso.";
        }
        catch (Exception error)
        {
            AppErrorLog.Write(error, "Comprovante de cancelamento da venda #" + sale.SaleNumber.ToString("000000"));
            FiscalSalesMessage += " Não foi possível imprimir o comprovante de cancelamento: " + error.Message;
        }
    }

    /// <summary>
    /// The receipt text is built right away, so it captures Total and Cart.Count before the cart is
    /// cleared. Printing then runs fire-and-forget through InvokeAsync, and a failure only shows a
    /// toast.
    /// </summary>
    private void PrintCurrentSaleCancellationReceipt(PdvUser authorizer)
    {
        // The current sale has no date or fiscal document yet, so those fields are null or empty.
        var receipt = new SaleCancellationReceipt(SaleNumber, null, Total, Cart.Count, CurrentUser?.Name ?? "",
            authorizer.Name, Settings.TerminalName ?? "", DateTimeOffset.Now, CurrentSale: true, "", "", "", "", "", "");
        var text = FiscalReceiptFormatter.BuildCancellationStyled(Settings, receipt);
        _ = InvokeAsync(async () =>
        {
            try
            {
                await Printer.ImprimirConferenciaMesaAsync(text,
                    Settings.Receipt.PrinterName, ReceiptPaperWidth(), Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
            }
            catch (Exception error)
            {
                AppErrorLog.Write(error, "Comprovante de cancelamento do cupom #" + receipt.SaleNumber.ToString("000000"));
                await ShowToast("Cupom cancelado. Não foi possível imprimir o comprovante: " + error.Message, 1800);
            }
        });
    }

    // ------------------------------------------------------------------------
    // Pesquisa rápida para cancelar um item lançado na venda.
    // ------------------------------------------------------------------------
    private async Task OpenCartItemSearchAsync()
    {
        // With an empty cart there is nothing to cancel, so only a toast appears.
        if (Cart.Count == 0)
        {
            await ShowToast("Não há itens na venda para cancelar.", 1800);
            return;
        }
        CloseFloatingPanels();
        CartItemSearchText = "";
        CartItemSearchIndex = 0;
        CartItemSearchOpen = true;
        // The flag is consumed by ApplyCartItemSearchFocusAsync, which focuses the input once the
        // panel exists.
        CartItemSearchFocusPending = true;
    }

    private async Task CloseCartItemSearchAsync()
    {
        CartItemSearchOpen = false;
        await FocusSearch();
    }

    /// <summary>
    /// Recomputed on each read. Positions are 1-based indexes into Cart and exclude canceled
    /// display lines, so they can differ from the numbers in the cart list.
    /// </summary>
    private List<(int Position, CartItem Item)> CartItemSearchResults
    {
        get
        {
            var term = CartItemSearchText.Trim();
            var lines = Cart.Select((item, index) => (Position: index + 1, Item: item));
            if (term.Length == 0) return lines.ToList();
            return lines.Where(line => CartItemMatches(line.Item, term)).ToList();
        }
    }

    /// <summary>
    /// Names and combo names match as case-insensitive substrings. EAN, internal code and
    /// alternative barcodes must match the trimmed term exactly. An all-digit term also matches
    /// part of the EAN or internal code: "789" finds EAN "7891234567890".
    /// </summary>
    private static bool CartItemMatches(CartItem item, string term)
    {
        var product = item.Product;
        if (product.Name.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(item.ComboName) && item.ComboName.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(product.Ean?.Trim(), term, StringComparison.Ordinal)) return true;
        if (string.Equals(product.EffectiveFiscal.InternalCode?.Trim(), term, StringComparison.Ordinal)) return true;
        if (product.AlternativeBarcodes.Any(barcode => string.Equals(barcode.Code?.Trim(), term, StringComparison.Ordinal))) return true;
        return term.All(char.IsDigit) && (
            product.Ean?.Contains(term, StringComparison.Ordinal) == true ||
            product.EffectiveFiscal.InternalCode?.Contains(term, StringComparison.Ordinal) == true);
    }

    private void CartItemSearchChanged(ChangeEventArgs args)
    {
        CartItemSearchText = args.Value?.ToString() ?? "";
        // The list changes with each keystroke, so the selection goes back to the first result.
        CartItemSearchIndex = 0;
    }

    /// <summary>
    /// Arrow keys move the highlight within the bounds of the current results. Enter cancels the
    /// highlighted item, and the index is clamped again because the results may have shrunk since
    /// it was set.
    /// </summary>
    private async Task CartItemSearchKeyDown(KeyboardEventArgs e)
    {
        var results = CartItemSearchResults;
        if (e.Key == "ArrowDown")
        {
            if (results.Count > 0) CartItemSearchIndex = Math.Min(CartItemSearchIndex + 1, results.Count - 1);
        }
        else if (e.Key == "ArrowUp")
        {
            CartItemSearchIndex = Math.Max(CartItemSearchIndex - 1, 0);
        }
        else if (e.Key == "Enter")
        {
            if (results.Count == 0)
            {
                await ShowToast("Nenhum item da venda com esse código ou nome.", 1800);
                return;
            }
            await CancelCartItemFromSearchAsync(results[Math.Clamp(CartItemSearchIndex, 0, results.Count - 1)].Item);
        }
    }

    private async Task CancelCartItemFromSearchAsync(CartItem item)
    {
        // The search panel closes before the cancel request starts.
        CartItemSearchOpen = false;
        await RequestItemCancel(item);
    }

    private async Task ApplyCartItemSearchFocusAsync()
    {
        // Runs at most once per opening of the panel. Focus errors from JS interop are swallowed,
        // so a missing element does not break the page.
        if (!CartItemSearchOpen || !CartItemSearchFocusPending) return;
        CartItemSearchFocusPending = false;
        try
        {
            await JS.InvokeVoidAsync("pdv.focus", CartItemSearchRef, false);
        }
        catch (Exception)
        {
        }
    }
    // ------------------------------------------------------------------------
    // Troco para pagamento em dinheiro.
    // ------------------------------------------------------------------------
    /// <summary>Valor informado pelo operador, em reais.</summary>
    private decimal CashChangeReceived => CashChangeDigits.Length == 0
        ? 0m : decimal.Parse(CashChangeDigits) / 100m;

    /// <summary>Troco a devolver ao cliente; zero quando o recebido não cobre o total.</summary>
    private decimal CashChangeValue => Math.Max(0m, CashChangeReceived - Total);

    /// <summary>
    /// The last change is shown only while the cart is empty, and it disappears as soon as a new
    /// item is added.
    /// </summary>
    private bool LastSaleChangeVisible => LastSaleChange is not null && Cart.Count == 0;

    /// <summary>
    /// StateHasChanged renders the dialog first. The 50 ms timeout then gives the input time to
    /// exist before focusing it.
    /// </summary>
    private async Task OpenCashChangeAsync(string method, int methodId)
    {
        CashChangeMethod = method;
        CashChangeMethodId = methodId;
        CashChangeDigits = "";
        CashChangeError = "";
        CashChangeOpen = true;
        StateHasChanged();
        try { await JS.InvokeVoidAsync("eval", "setTimeout(()=>document.getElementById('cash-change-input')?.focus(),50)"); }
        catch { }
    }

    private async Task CloseCashChangeAsync()
    {
        // While a sale is being saved the dialog cannot close, so the payment cannot be dropped
        // halfway.
        if (SaleSaving) return;
        CashChangeOpen = false;
        CashChangeDigits = "";
        CashChangeError = "";
        await FocusSearch();
    }

    /// <summary>
    /// Digits are kept as a string of cents: "1050" is read as 10.50.
    /// </summary>
    private async Task CashChangeKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await CashChangeEnterAsync();
            return;
        }
        // Atalhos do PDV não devem digitar na máscara do dinheiro.
        if (e.CtrlKey || e.AltKey || e.MetaKey) return;
        if (e.Key == "Backspace")
        {
            if (CashChangeDigits.Length > 0)
                CashChangeDigits = CashChangeDigits[..^1];
        }
        else if (e.Key == "Delete")
        {
            CashChangeDigits = "";
        }
        else if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0]))
        {
            if (CashChangeDigits.Length >= CashChangeMaxDigits) return;
            // Stripping leading zeros keeps them from using up CashChangeMaxDigits. Typing 0 then
            // 5 yields "" then "5", which is 0.05.
            CashChangeDigits = (CashChangeDigits + e.Key).TrimStart('0');
        }
        else return;
        CashChangeError = "";
        // Forces a render so the masked value updates; without it the key press might not show.
        _skipNextRender = false; // esta entrada precisa refletir na tela
    }

    private async Task CashChangeEnterAsync()
    {
        if (SaleSaving) return; // enter chegando no meio de uma conclusão: some, não enfileira
        // Pressing Enter on an empty field means the exact amount: a total of 37.90 becomes
        // "3790", so the change is zero.
        if (CashChangeDigits.Length == 0)
            CashChangeDigits = Math.Round(Total * 100m).ToString("0"); // valor exato
        if (CashChangeReceived < Total)
        {
            CashChangeError = "O valor recebido é menor que o total da venda (" + Money(Total) + ").";
            return;
        }
        CashChangeError = "";
        // Method and amount are copied before the dialog state is cleared, because clearing
        // empties CashChangeDigits and CashChangeReceived would then read 0.
        var method = CashChangeMethod!;
        var methodId = CashChangeMethodId;
        var received = CashChangeReceived;
        CashChangeOpen = false;
        CashChangeDigits = "";
        PaymentEntries.Clear(); // venda em dinhero so pode ter um pagamento
        await StartReceipt(method, received, methodId);
    }
    // ------------------------------------------------------------------------
    // Caixa.
    // ------------------------------------------------------------------------
    private void AppendCreditLines(System.Text.StringBuilder output, bool blind = false)
    {
        // In blind closing the receivables are treated as zero, so they add no line. The section
        // is skipped when both amounts are zero or less.
        var receivables = blind ? 0m : CashReceivablesTotal; // oculto no fechamento cego
        if (CashCreditSalesTotal <= 0m && receivables <= 0m) return;
        output.AppendLine(new string('-', 36));
        if (CashCreditSalesTotal > 0m)
            output.AppendLine(ReceiptMoneyLine("VENDAS A CRÉDITO (FORA DA GAVETA)", CashCreditSalesTotal));
        if (receivables > 0m)
            output.AppendLine(ReceiptMoneyLine("RECEBIMENTOS DE CONTAS (INCLUSOS)", CashReceivablesTotal));
    }

    /// <summary>Avisa uma vez por dia quando o caixa aberto começou em outra data;
    /// o fechamento receberá as vendas até 05h para contabilizar no dia anterior.</summary>
    private async Task WarnCashFromPreviousDayAsync()
    {
        // The key combines the session id with today's date. The warning therefore appears once
        // per day for each open session, even if the method runs repeatedly.
        var session = CurrentCashSession; // chega cedo sem caixa: não roda o restante
        if (session is null) return;
        var openedLocal = session.OpenedAt.ToLocalTime();
        if (openedLocal.Date >= DateTime.Today) return;
        var key = session.Id + "|" + DateTime.Today.ToString("yyyy-MM-dd");
        if (_cashDayWarning == key) return;
        _cashDayWarning = key;
        await ShowToast(
            $"Caixa aberto em {openedLocal:dd/MM HH:mm}. As vendas até 05:00 contam nesse dia; feche o caixa. Às 05:00 ele fecha automaticamente.",
            7000);
    }

    /// <summary>Fechamento automático do dia: 5h da manhã seguinte à abertura.</summary>
    private static DateTime CashAutoCloseAt(CashSession session) =>
        session.OpenedAt.ToLocalTime().Date.AddDays(1).AddHours(CashAutoCloseHour);

    /// <summary>
    /// Closes a drawer left open past CashAutoCloseAt. A session opened 14/03 at 22:10 falls due on
    /// 15/03 at CashAutoCloseHour. It does nothing during a sale, a save or another cash operation,
    /// and _cashAutoClosing blocks re-entry while the awaits run.
    /// </summary>
    private async Task AutoCloseForgottenCashAsync()
    {
        if (Store is null || _cashAutoClosing || CashOperationBusy || SaleSaving || Cart.Count > 0) return;
        _cashAutoClosing = true;
        try
        {
            // Reads the session again from the store instead of using CurrentCashSession, so it
            // also covers a drawer opened by someone other than the logged-in user.
            var session = await Store.ReadOpenCashSessionAsync(Settings.TerminalId);
            if (session is null || DateTime.Now < CashAutoCloseAt(session)) return;
            if (Cart.Count > 0 || SaleSaving || CashOperationBusy) return; // estado mudou enquanto rodava
            // Counted is set equal to Expected, so the automatic close records no shortage or
            // surplus.
            var totals = await BuildCashExpectedTotalsAsync(session);
            foreach (var total in totals)
                total.Counted = total.Expected;
            var closedAt = DateTimeOffset.Now;
            var note = $"Operador não fechou o caixa. Caixa fechado automaticamente às {closedAt:dd/MM/yyyy HH:mm} (limite 05:00).";
            session.Status = "fechado";
            session.ClosedById = session.OpenedById;
            session.ClosedByName = session.OpenedByName;
            session.ClosedAt = closedAt;
            session.ClosingNote = note;
            session.AutomaticClose = true;
            session.BlindClosing = false;
            session.ClosingTotals = totals;
            var operation = new CashOperationRecord
            {
                Type = "close",
                Amount = 0m,
                Reason = note,
                TerminalId = Settings.TerminalId,
                TerminalNumber = Settings.TerminalNumber,
                OperatorId = session.OpenedById,
                OperatorName = session.OpenedByName,
                SessionId = session.Id,
                SessionSequence = session.Sequence,
                OccurredAt = closedAt,
                BlindClosing = false,
                AutomaticClose = true,
                Totals = totals
            };
            // The receipt text is built after the session fields are filled in, and it is saved
            // with the operation.
            operation.ReceiptText = BuildCashReceipt(operation, session);
            await Store.SaveCashOperationAsync(session, operation);
            // Both cached sessions are cleared before the refresh, so sales stop until a new
            // drawer is opened.
            CurrentCashSession = null;
            TerminalCashSession = null;
            await RefreshCashOperationsAsync();
            if (CurrentUser is not null)
            {
                await OpenCashOperationsAsync();
                CashOperationMessage = $"O caixa #{session.Sequence:000000} não foi fechado e fechou automaticamente às 05:00. Abra um novo caixa para continuar vendendo.";
            }
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the finally block always resets the re-entry flag so
            // later attempts can run.
            AppErrorLog.Write(ex, "Fechamento automático do caixa");
        }
        finally
        {
            _cashAutoClosing = false;
        }
    }

    /// <summary>Lê o caixa aberto do terminal e o histórico que o operador
    /// logado pode consultar.</summary>
    private async Task RefreshCashOperationsAsync()
    {
        if (Store == null) return;
        TerminalCashSession = await Store.ReadOpenCashSessionAsync(Settings.TerminalId);
        // The terminal's open drawer counts as the operator's own only when that operator opened
        // it. Otherwise CurrentCashSession stays null even though the terminal has a drawer open.
        CurrentCashSession = CurrentUser != null && TerminalCashSession?.OpenedById == CurrentUser.Id
            ? TerminalCashSession : null;
        var sessions = await Store.ReadCashSessionsAsync(Settings.TerminalId, 100);
        CashSessions = CurrentUser == null
            ? []
            : sessions.Where(x => x.OpenedById == CurrentUser.Id).ToList();
        // History is capped at 100 sessions and 500 terminal operations, then filtered to the
        // operator's sessions. Operations from sessions beyond that cap drop out.
        var ownedSessionIds = CashSessions.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var terminalOperations = await Store.ReadCashOperationsByTerminalAsync(Settings.TerminalId, 500);
        CashOperations = terminalOperations.Where(x => ownedSessionIds.Contains(x.SessionId)).ToList();
        CashExpectedTotals = await BuildCashExpectedTotalsAsync(CurrentCashSession);
        PendingCount = await Store.PendingCountAsync();
    }

    /// <summary>
    /// Reloads the data before the panel opens, so it never shows stale totals.
    /// </summary>
    private async Task OpenCashOperationsAsync()
    {
        await RefreshCashOperationsAsync();
        CashOperationMessage = "";
        CashActionMode = "";
        CashOperationsOpen = true;
    }

    private Task RequestOpenCashOperationsAsync() =>
        RequestPermissionAsync("pdv.caixa.operacoes", "Operações do caixa", OpenCashOperationsAsync);

    /// <summary>
    /// Whether the operator has their own open drawer decides whether the shortcut asks for the
    /// close permission or the open permission.
    /// </summary>
    private Task RequestCashClosingShortcutAsync()
    {
        if (CurrentCashSession is not null)
            return RequestPermissionAsync("pdv.caixa.fechar", "Fechamento de caixa", async () =>
            {
                await OpenCashOperationsAsync();
                await OpenCashActionCoreAsync("close");
            });
        return RequestPermissionAsync("pdv.caixa.abrir", "Abertura de caixa", async () =>
        {
            await OpenCashOperationsAsync();
            await OpenCashActionCoreAsync("open");
        });
    }

    /// <summary>
    /// Clears the action mode and the review state so the next opening starts fresh, then returns
    /// focus to product search.
    /// </summary>
    private async Task CloseCashOperationsAsync()
    {
        CashOperationsOpen = false;
        CashActionMode = "";
        ClearCashReview();
        await FocusSearch();
    }
}
