/*
 * Works out what a cash-register session should hold for each payment method, builds plain-text
 * receipts and session documents, and sends them to the receipt printer.
 * BuildCashExpectedTotalsAsync reads sales, cash operations, receivable payments and exchange
 * refunds from Store. It also sets CashCreditSalesTotal and CashReceivablesTotal as side effects,
 * and PrintCashSummaryAsync reads these next to CashExpectedTotals. The text builders lay out
 * 36-column text split by lines of dashes, and PrintCashTextAsync uses those separator lines to
 * choose each line's alignment and emphasis. Viewing or reprinting a stored operation receipt
 * first goes through RequestPermissionAsync.
 */
#pragma warning disable CS0169,CS0414,CS1998,CS0108
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Microsoft.Maui.Controls;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Tables;
namespace FenviBex.Components;
public partial class Main
{
    /// <summary>
    /// Returns an empty list when Store or session is null, and in that case leaves
    /// CashCreditSalesTotal and CashReceivablesTotal unchanged.
    /// </summary>
    private async Task<List<CashPaymentTotal>> BuildCashExpectedTotalsAsync(CashSession session)
    {
        if (Store is null || session is null)
        {
            return [];
        }

        // Sales with status "cancelada" are dropped here, so no later sum counts them.
        var sales = (await Store.ReadSalesAsync()).Where(x =>
            x.CashSessionId == session.Id && x.Status != "cancelada").ToList();
        var operations = await Store.ReadCashOperationsAsync(session.Id);
        // Credit-sale payments are totalled separately and kept out of the per-method rows; the
        // total is zero when no credit method is set.
        long? creditSaleId = CreditSaleMethodId;
        CashCreditSalesTotal = creditSaleId is null
            ? 0m
            : sales.SelectMany(x => x.Payments)
                .Where(x => x.MethodId == creditSaleId)
                .Sum(x => x.Amount);
        var receivablePayments = await Store.ReadSessionReceivablePaymentsAsync(session.Id);
        CashReceivablesTotal = receivablePayments.Sum(x => x.Amount);
        // Joins the configured methods with the methods seen in sales and receivables, so a method
        // used in the session still gets a row if it is no longer offered. Configured methods come
        // first, so GroupBy plus First keeps their name and fiscal code for a shared Id.
        var paymentMethods = AvailablePaymentMethods.Select(method =>
                new { method.Id, method.Name, method.FiscalCode })
            .Concat(sales.SelectMany(x => x.Payments)
                .Select(payment => new { Id = payment.MethodId, payment.Name, payment.FiscalCode }))
            .Concat(receivablePayments
                .Select(payment => new { Id = payment.MethodId, payment.Name, payment.FiscalCode }))
            .Where(x => x.Id != creditSaleId)
            .GroupBy(x => x.Id)
            .Select(x => x.First())
            .ToList();
        // Expected starts from sale payments only; receivable payments are added in the loop
        // below.
        var totals = paymentMethods.Select(method => new CashPaymentTotal
        {
            MethodId = method.Id,
            Name = method.Name,
            FiscalCode = method.FiscalCode,
            Expected = sales.SelectMany(x => x.Payments).Where(payment =>
                    payment.MethodId == method.Id)
                .Sum(x => x.Amount)
        }).ToList();
        // Fiscal code "01" marks the cash row. If no method has it, a row with MethodId 0 is put
        // first, so the float and movement adjustments below always have a row to land on.
        var cash = totals.FirstOrDefault(x => x.FiscalCode == "01");
        if (cash is null)
        {
            cash = new() { MethodId = 0, Name = "Dinheiro", FiscalCode = "01" };
            totals.Insert(0, cash);
        }

        foreach (var payment in receivablePayments)
        {
            // A receivable is matched by method id, or falls back to the cash row when its fiscal
            // code is "01", which covers the made-up row with id 0. Any other unmatched method is
            // added at the end of the list.
            var total = totals.FirstOrDefault(x => x.MethodId == payment.MethodId) ??
                        (payment.FiscalCode == "01" ? cash : null);
            if (total is null)
            {
                total = new()
                {
                    MethodId = payment.MethodId,
                    Name = payment.Name,
                    FiscalCode = payment.FiscalCode
                };
                totals.Add(total);
            }

            total.Expected += payment.Amount;
        }

        // Only the cash row takes the opening float, change given, supplies and withdrawals.
        // Example: 200 cash sales plus 20 cash receivables, float 100, change 15, supply 50,
        // withdrawal 30 gives 220 + 100 - 15 + 50 - 30 = 325.
        cash.Expected += session.OpeningFloat - sales.Sum(x => x.Change) +
                         operations.Where(x => x.Type == "supply")
                             .Sum(x => x.Amount) -
                         operations.Where(x => x.Type == "withdrawal")
                             .Sum(x => x.Amount);
        // Exchange refunds for the session are subtracted from the cash row only; a refund of 10
        // turns 325 into 315.
        cash.Expected -= await Store.ReadExchangeCashRefundsAsync(session.Id);
        return totals;
    }

    /// <summary>
    /// Builds the text for one cash operation. A given sequence replaces the formatted session
    /// number, and preview adds a not-yet-confirmed banner. The dash lines are the separators that
    /// PrintCashTextAsync looks for.
    /// </summary>
    private string BuildCashReceipt(CashOperationRecord operation, CashSession session,
        string sequence = null, bool preview = false)
    {
        // Any type not listed prints the generic operation label.
        var label = operation.Type switch
        {
            "open" => "ABERTURA DE CAIXA",
            "withdrawal" => "SANGRIA DE CAIXA",
            "supply" => "SUPRIMENTO DE CAIXA",
            "close" => "FECHAMENTO DE CAIXA",
            "check" => "CONFERÊNCIA DE CAIXA",
            "reopen" => "REABERTURA DE CAIXA",
            _ => "OPERAÇÃO DE CAIXA"
        };
        var receipt = new StringBuilder();
        receipt.AppendLine(Settings.Company.TradeName);
        receipt.AppendLine(Settings.Company.LegalName);
        receipt.AppendLine("CNPJ: " + Settings.BranchDocument);
        // This first separator ends the centred header zone. PrintCashTextAsync prints the next
        // line bold at double height, so the label must come straight after it.
        receipt.AppendLine(new string('-', 36));
        receipt.AppendLine(label);
        if (preview)
        {
            // The banner starts with "PRÉVIA", which PrintCashTextAsync matches to print it
            // centred and bold.
            receipt.AppendLine("PRÉVIA - AINDA NÃO CONFIRMADA");
        }

        // A session sequence of 42 prints as "000042".
        receipt.AppendLine("SESSÃO: " + (sequence ?? session.Sequence.ToString("000000")));
        receipt.AppendLine("TERMINAL: " + Settings.TerminalNumber);
        receipt.AppendLine("DATA: " + operation.OccurredAt.ToString("dd/MM/yyyy HH:mm:ss"));
        receipt.AppendLine("OPERADOR: " + operation.OperatorName);
        receipt.AppendLine(new string('-', 36));
        if (operation.Type == "check")
        {
            receipt.AppendLine("CAIXA DE: " + session.OpenedByName);
        }

        if (operation.Type == "open")
        {
            receipt.AppendLine(ReceiptMoneyLine("FUNDO DE TROCO", operation.Amount));
        }

        if (operation.Type is "withdrawal" or "supply")
        {
            receipt.AppendLine(ReceiptMoneyLine(
                operation.Type == "withdrawal"
                    ? "VALOR RETIRADO"
                    : "VALOR SUPRIDO", operation.Amount));
        }

        // The totals block prints only when the operation has totals. AutomaticClose is checked
        // before blind, so an automatic close shows expected values even when blind closing is
        // set. Blind shows counted values only, and the normal case shows expected, counted and
        // difference.
        if (operation.Totals.Count > 0)
        {
            var blind = operation.BlindClosing;
            if (operation.AutomaticClose)
            {
                receipt.AppendLine("FECHAMENTO AUTOMÁTICO · CONTAGEM NÃO INFORMADA");
            }

            foreach (var total in operation.Totals)
            {
                if (operation.AutomaticClose)
                {
                    receipt.AppendLine(ReceiptMoneyLine(
                        total.Name.ToUpperInvariant() + " (ESPERADO)", total.Expected));
                }
                else if (blind)
                {
                    receipt.AppendLine(ReceiptMoneyLine(total.Name.ToUpperInvariant(),
                        total.Counted));
                }
                else
                {
                    receipt.AppendLine(total.Name.ToUpperInvariant());
                    receipt.AppendLine(ReceiptMoneyLine("  ESPERADO", total.Expected));
                    receipt.AppendLine(ReceiptMoneyLine("  INFORMADO", total.Counted));
                    receipt.AppendLine(ReceiptMoneyLine("  DIFERENÇA", total.Difference));
                }
            }

            if (operation.AutomaticClose)
            {
                receipt.AppendLine(ReceiptMoneyLine("TOTAL ESPERADO",
                    operation.Totals.Sum(x => x.Expected)));
            }
            else if (blind)
            {
                receipt.AppendLine(ReceiptMoneyLine("TOTAL INFORMADO",
                    operation.Totals.Sum(x => x.Counted)));
            }
            else
            {
                receipt.AppendLine(ReceiptMoneyLine("DIFERENÇA TOTAL",
                    operation.Totals.Sum(x => x.Difference)));
            }

            // Credit lines are added only to closing receipts; review channel lines are added only
            // to check receipts, and only when channels exist.
            if (operation.Type == "close")
            {
                AppendCreditLines(receipt, blind);
            }

            if (operation.Type == "check" && CashReviewChannels.Count > 0)
            {
                AppendCashChannelLines(receipt, CashReviewChannels);
            }
        }

        // An empty reason leaves out the whole observation block.
        if (operation.Reason.Length > 0)
        {
            receipt.AppendLine("MOTIVO/OBSERVAÇÃO:");
            receipt.AppendLine(operation.Reason);
        }

        // The last separator starts the footer zone, which PrintCashTextAsync centres.
        receipt.AppendLine(new string('-', 36));
        receipt.AppendLine("Registro salvo localmente no PDV.");
        receipt.AppendLine(Settings.Receipt.Footer);
        return receipt.ToString();
    }

    /// <summary>
    /// Needs the "pdv.caixa.reimprimir" permission and shows the stored ReceiptText rather than
    /// rebuilding it.
    /// </summary>
    private Task RequestCashReceiptAsync(CashOperationRecord operation)
    {
        return RequestPermissionAsync("pdv.caixa.reimprimir",
            "Visualização e reimpressão de operação de caixa", () =>
            {
                ViewCashReceipt(operation);
                return Task.CompletedTask;
            });
    }

    private void ViewCashReceipt(CashOperationRecord operation)
    {
        // Clearing this flag marks the viewer as opened from the history, not straight after an
        // operation.
        CashReceiptFromOperation = false;
        var title = operation.Type switch
        {
            "open" => "abertura",
            "withdrawal" => "sangria",
            "supply" => "suprimento",
            "close" => "fechamento",
            "check" => "conferência",
            "reopen" => "reabertura",
            _ => "caixa"
        };
        CashReceiptTitle = "Comprovante de " + title;
        CashReceiptText = operation.ReceiptText;
        CashReceiptOpen = true;
    }

    private Task PrintCashReceiptAsync()
    {
        return PrintCashTextAsync(CashReceiptText);
    }

    /// <summary>
    /// Does nothing while a cash operation is busy. If printing fails, the error is logged and the
    /// receipt stays open for another try. Only a successful print closes the receipt and the cash
    /// operations panel.
    /// </summary>
    private async Task PrintAndExitCashReceiptAsync()
    {
        if (CashOperationBusy)
        {
            return;
        }

        try
        {
            await PrintCashReceiptAsync();
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Impressão do comprovante de caixa");
            await ShowToast("Não foi possível imprimir: " + ex.Message, 1800);
            return;
        }

        CloseCashReceipt();
        CashReceiptFromOperation = false;
        await CloseCashOperationsAsync();
    }

    /// <summary>
    /// "---" counts as a separator, while "--", an empty line or a line mixing dashes and text does
    /// not.
    /// </summary>
    private static bool IsLaneLine(string line) => line.Length >= 3 && line.All(c => c == '-');

    /// <summary>
    /// Turns plain receipt text into printer-tagged lines. It removes carriage returns, trims the
    /// ends of lines and drops trailing blank lines, then tags each line by its zone: header,
    /// title, body or footer.
    /// </summary>
    private async Task PrintCashTextAsync(string plain)
    {
        var paperWidth = ReceiptPaperWidth();
        // A 58 mm paper width gives 32 columns; any other width gives 48.
        int cols = paperWidth == 58 ? 32 : 48;
        string lane = new('-', cols);
        var lines = plain.Replace("\r", "").Split('\n').Select(x => x.TrimEnd()).ToList();
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        // Lines after the last separator are the centred footer. With no separator at all this is
        // -1, preLane never turns true, and every line is printed as centred header.
        int lastLane = lines.FindLastIndex(IsLaneLine);
        // preLane turns true at the first separator, and mainTitled makes sure only one line gets
        // the title style.
        bool preLane = false, mainTitled = false;
        var tagged = new StringBuilder();
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            if (IsLaneLine(line))
            {
                // Separator lines are redrawn at the full width of the paper.
                tagged.AppendLine("[[NORMAL]][[LEFT]]" + lane);
                preLane = true;
            }
            else if (!preLane)
            {
                // HEADER ZONE (before the first '-' lane): centered, the
                // first line in bold.
                tagged.AppendLine("[[NORMAL]][[CENTER]]" + (i == 0 ? "[[BOLD]]" : "") + line);
            }
            else if (!mainTitled)
            {
                // The line right after the first lane is the operation
                // title - bolded, 2x height, centered.
                mainTitled = true;
                tagged.AppendLine("[[NORMAL]][[CENTER]][[BOLD]][[HEIGHT2]]" + line);
            }
            else if (line.StartsWith("PRÉVIA", StringComparison.OrdinalIgnoreCase))
            {
                // PRÉVIA (PREVIEW) banner gets its own bold CENTER tag.
                tagged.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]" + line);
            }
            else if (i > lastLane)
            {
                tagged.AppendLine("[[NORMAL]][[CENTER]]" + line);
            }
            else
            {
                tagged.AppendLine("[[NORMAL]][[LEFT]]" + line);
            }
        }

        // The tagged text goes to the configured receipt printer at the paper width, using the
        // sync cancellation token.
        await Printer.ImprimirConferenciaMesaAsync(tagged.ToString(),
            Settings.Receipt.PrinterName, ReceiptPaperWidth(), null,
            SyncCancellation.Token);
    }

    /// <summary>
    /// Shared header for session documents: the legal name is used when the trade name is blank,
    /// and the session line is left out when session is null. It ends with a separator, so the body
    /// falls in the left-aligned zone, and the title follows the first separator so it prints as
    /// the bold title.
    /// </summary>
    private string CashDocumentHeader(string title, CashSession session)
    {
        var receipt = new StringBuilder();
        receipt.AppendLine(string.IsNullOrWhiteSpace(Settings.Company.TradeName)
            ? Settings.Company.LegalName
            : Settings.Company.TradeName);
        receipt.AppendLine(new string('-', 36));
        receipt.AppendLine(title);
        if (session is not null)
        {
            receipt.AppendLine("SESSÃO: " + session.Sequence.ToString("000000"));
        }

        receipt.AppendLine("TERMINAL: " + Settings.TerminalNumber);
        // With no current user, the operator field prints empty.
        receipt.AppendLine("OPERADOR: " + (CurrentUser?.Name ?? "").ToUpperInvariant());
        receipt.AppendLine("IMPRESSO EM: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        receipt.AppendLine(new string('-', 36));
        return receipt.ToString();
    }

    private async Task PrintCashSummaryAsync()
    {
        var session = CurrentCashSession;
        if (session is null)
        {
            return;
        }

        try
        {
            var blind = Settings.CashOperations.BlindClosing;
            // Withdrawals and supplies come from the in-memory operation list, filtered to this
            // session.
            decimal withdrawals = CashOperations.Where(x => x.SessionId == session.Id &&
                                                            x.Type ==
                                                            "withdrawal")
                .Sum(x => x.Amount);
            decimal supplies = CashOperations.Where(x => x.SessionId == session.Id &&
                                                         x.Type == "supply")
                .Sum(x => x.Amount);
            // Sales are worked back from the expected total. With expected 315, float 100,
            // supplies 50, withdrawals 30 and receivables 20, this gives 315 - 100 - 50 + 30 - 20
            // = 175, already net of change and refunds. It depends on CashExpectedTotals and
            // CashReceivablesTotal having been computed for this same session.
            decimal sales = CashExpectedTotals.Sum(x => x.Expected) - session.OpeningFloat -
                supplies + withdrawals - CashReceivablesTotal;
            var receipt = new StringBuilder(CashDocumentHeader("RESUMO DA SESSÃO", session));
            receipt.AppendLine("ABERTURA: " + session.OpenedAt.ToString("dd/MM/yyyy HH:mm"));
            receipt.AppendLine(ReceiptMoneyLine("FUNDO INICIAL", session.OpeningFloat));
            // Blind closing hides sales and per-method values; only the opening data and credit
            // lines print.
            if (blind)
            {
                receipt.AppendLine("FECHAMENTO CEGO: VALORES EM EXIBIR VALORES.");
            }
            else
            {
                receipt.AppendLine(ReceiptMoneyLine("VENDAS", sales));
                receipt.AppendLine(ReceiptMoneyLine("SANGRIAS", withdrawals));
                receipt.AppendLine(ReceiptMoneyLine("SUPRIMENTOS", supplies));
                receipt.AppendLine(new string('-', 36));
                receipt.AppendLine("POR FORMA DE PAGAMENTO");
                foreach (var total in CashExpectedTotals)
                {
                    receipt.AppendLine(ReceiptMoneyLine("  " + total.Name.ToUpperInvariant(),
                        total.Expected));
                }
            }

            AppendCreditLines(receipt, blind);
            receipt.AppendLine(new string('-', 36));
            receipt.AppendLine("Documento de acompanhamento, sem valor fiscal.");
            await PrintCashTextAsync(receipt.ToString());
            await ShowToast("Resumo da sessão enviado para impressão.", 1800);
        }
        catch (Exception ex)
        {
            await ShowToast("Não foi possível imprimir o resumo: " + ex.Message, 1800);
        }
    }

    private async Task PrintCashHistoryAsync()
    {
        try
        {
            var receipt = new StringBuilder(
                CashDocumentHeader("HISTÓRICO DE OPERAÇÕES", null));
            // Prints at most the 40 newest operations, newest first, across every session held in
            // CashOperations.
            foreach (var operation in CashOperations.OrderByDescending(x => x.OccurredAt).Take(40))
            {
                var label = operation.Type switch
                {
                    "open" => "ABERTURA",
                    "withdrawal" => "SANGRIA",
                    "supply" => "SUPRIMENTO",
                    "close" => "FECHAMENTO",
                    "check" => "CONFERÊNCIA",
                    "reopen" => "REABERTURA",
                    _ => "OPERAÇÃO"
                };
                receipt.AppendLine(operation.OccurredAt.ToString("dd/MM HH:mm") + " " +
                                   label + " " +
                                   "S" + operation.SessionSequence.ToString("000000"));
                // The amount is shown only when it is positive; otherwise only the operator name
                // prints.
                receipt.AppendLine(operation.Amount > 0
                    ? ReceiptMoneyLine("  " + operation.OperatorName.ToUpperInvariant(),
                        operation.Amount)
                    : "  " + operation.OperatorName.ToUpperInvariant());
            }

            receipt.AppendLine(new string('-', 36));
            receipt.AppendLine("Documento de acompanhamento, sem valor fiscal.");
            await PrintCashTextAsync(receipt.ToString());
            await ShowToast("Histórico enviado para impressão.", 1800);
        }
        catch (Exception ex)
        {
            await ShowToast("Não foi possível imprimir o histórico: " + ex.Message, 1800);
        }
    }

    /// <summary>
    /// Needs the reprint permission. Print errors become a toast, and the error is not written to
    /// AppErrorLog.
    /// </summary>
    private Task RequestPrintCashOperationAsync(CashOperationRecord operation)
    {
        return RequestPermissionAsync("pdv.caixa.reimprimir",
            "Reimpressão de operação de caixa", async () =>
            {
                try
                {
                    await PrintCashTextAsync(operation.ReceiptText);
                    await ShowToast("Comprovante enviado para impressão.", 1800);
                }
                catch (Exception ex)
                {
                    await ShowToast("Não foi possível imprimir: " + ex.Message, 1800);
                }
            });
    }

    private void CloseCashReceipt()
    {
        CashReceiptOpen = false;
    }

    private string CatalogCountdownText => _catalogRefreshing ? "Sincronizando" : "Tempo real";

    private void StartCatalogRefreshTimer()
    {
    }

    private Task RefreshCatalogNow()
    {
        return SyncNowAsync(false);
    }

    private Task ForceFullSyncNow()
    {
        return SyncNowAsync(true);
    }

    /// <summary>
    /// Stops with a toast until the branch settings are verified. A full sync sets _forceFullSync
    /// before the request, and the resulting SyncStatus is shown once the request returns.
    /// </summary>
    private async Task SyncNowAsync(bool full)
    {
        if (!Settings.Verified)
        {
            await ShowToast(
                "A sincronização por token ainda não foi configurada. Abra a engrenagem para informar e testar os dados da filial.",
                1800);
            return;
        }

        if (full)
        {
            _forceFullSync = true;
        }

        await RequestSynchronizationAsync();
        await ShowToast(SyncStatus, 1800);
    }

    private Task RefreshCatalogInBackgroundAsync()
    {
        return RequestSynchronizationAsync();
    }

    private async Task<List<PendingEventDetail>> LoadPendingDetailsAsync()
    {
        // Returns an empty list when Store is null.
        return Store is null ? [] : await Store.ReadPendingDetailsAsync();
    }
}
