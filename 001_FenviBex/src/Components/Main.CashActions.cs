/*
 * Runs the point-of-sale cash session workflow: opening a session, withdrawals (sangria) and
 * supplies (suprimento), closing, a supervisor check of a closed session, reopening, and printing
 * a values report or a check preview. RequestCashActionAsync puts each action behind a permission
 * prompt. OpenCashActionCoreAsync refreshes the data and checks the session state before storing
 * the action in CashActionMode. SubmitCashOperationAsync then builds a CashOperationRecord with
 * receipt text, saves it through Store, and shows the receipt. For a check, OpenCashCheckAsync
 * first fills the CashReview* fields and CashExpectedTotals, which the submit and print paths read
 * later. A CashReviewAuthorizerId above zero marks that review as authorized, and
 * CashOperationBusy stops overlapping submits and prints.
 */
using Microsoft.AspNetCore.Components;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    /// <summary>
    /// Clears the selected action, the message and the review state, which cancels any pending
    /// check authorization. It does no async work and returns a completed task.
    /// </summary>
    private Task CancelCashActionAsync()
    {
        CashActionMode = "";
        CashOperationMessage = "";
        ClearCashReview();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A "check" uses the supervisor prompt, whose callback receives the authorizing PdvUser that
    /// OpenCashCheckAsync records. Every other action goes through RequestPermissionAsync with a
    /// per-action permission key and description. An unknown action falls back to
    /// "pdv.caixa.operacoes" and still reaches OpenCashActionCoreAsync with its original string.
    /// </summary>
    private Task RequestCashActionAsync(string action)
    {
        if (action == "check")
        {
            return RequestSupervisorPermissionAsync("pdv.caixa.conferir", "Exibição e conferência dos valores do caixa", OpenCashCheckAsync);
        }
        var permission = action switch
        {
            "open" => "pdv.caixa.abrir",
            "withdrawal" => "pdv.caixa.sangria",
            "supply" => "pdv.caixa.suprimento",
            "close" => "pdv.caixa.fechar",
            "check" => "pdv.caixa.conferir",
            "reopen" => "pdv.caixa.reabrir",
            _ => "pdv.caixa.operacoes"
        };
        var description = action switch
        {
            "open" => "Abertura de caixa",
            "withdrawal" => "Sangria de caixa",
            "supply" => "Suprimento de caixa",
            "close" => "Fechamento de caixa",
            "check" => "Conferência de caixa",
            "reopen" => "Reabertura de caixa",
            _ => "Operações do caixa"
        };
        return RequestPermissionAsync(permission, description, () => OpenCashActionCoreAsync(action));
    }

    /// <summary>
    /// Refreshes first so that each test reads current sessions. A failed test sets
    /// CashOperationMessage and returns without changing CashActionMode.
    /// </summary>
    private async Task OpenCashActionCoreAsync(string action)
    {
        await RefreshCashOperationsAsync();
        CashOperationMessage = "";
        // TerminalCashSession blocks opening even when another operator owns it. The message then
        // says which operator has to close it.
        if (action == "open" && TerminalCashSession is not null)
        {
            CashOperationMessage = CashOpeningRequirementMessage();
            return;
        }
        // Withdrawal, supply and close need this user's CurrentCashSession, not just any open
        // session on the terminal.
        if ((action is "withdrawal" or "supply" or "close") && CurrentCashSession is null)
        {
            CashOperationMessage = "Abra o caixa antes desta operação.";
            return;
        }
        if (action == "close" && Cart.Count > 0)
        {
            CashOperationMessage = "Finalize, suspenda ou cancele a venda antes de fechar.";
            return;
        }
        // A check needs at least one session with status "fechado" in the refreshed list.
        if (action == "check" && !CashSessions.Any(x => x.Status == "fechado"))
        {
            CashOperationMessage = "Não existe fechamento aguardando conferência.";
            return;
        }
        if (action == "reopen" && TerminalCashSession is not null)
        {
            CashOperationMessage = CashOpeningRequirementMessage();
            return;
        }
        CashActionMode = action;
    }

    /// <summary>
    /// Called by the supervisor prompt with the authorizer. Without a Store it returns silently and
    /// sets no message.
    /// </summary>
    private async Task OpenCashCheckAsync(PdvUser authorizer)
    {
        if (Store is null) return;
        await RefreshCashOperationsAsync();
        CashOperationMessage = "";
        var session = CashSessionSelection.ForValues(CurrentCashSession, CashSessions);
        if (session is null)
        {
            CashOperationMessage = "Não existe sessão aberta nem fechamento aguardando conferência.";
            return;
        }
        var allSales = await Store.ReadSalesAsync();
        // Only this session's sales count, and cancelled ("cancelada") sales are left out of every
        // review total below.
        var sales = allSales.Where(x => x.CashSessionId == session.Id && x.Status != "cancelada").ToList();
        var operations = await Store.ReadCashOperationsAsync(session.Id);
        CashReviewSessionId = session.Id;
        // These two fields are the authorization that the check submit and PrintCashReviewAsync
        // require later.
        CashReviewAuthorizerId = authorizer.Id;
        CashReviewAuthorizerName = authorizer.Name;
        CashReviewSales = sales.Sum(x => x.Total);
        CashReviewOpeningFloat = session.OpeningFloat;
        CashReviewWithdrawals = operations.Where(x => x.Type == "withdrawal").Sum(x => x.Amount);
        CashReviewSupplies = operations.Where(x => x.Type == "supply").Sum(x => x.Amount);
        // Example: two table sales of 10 and 15 plus one iFood sale of 30 give iFood (1, 30)
        // first, then Mesa (2, 25).
        CashReviewChannels = sales.GroupBy(SaleChannelName).Select(x => new CashChannelTotal { Name = x.Key, Count = x.Count(), Total = x.Sum(sale => sale.Total) })
            .OrderByDescending(x => x.Total).ToList();
        // An open session gets expected totals computed now. A closed one copies its saved
        // ClosingTotals, so changes to the review list's entries do not touch the session's own
        // objects.
        CashExpectedTotals = session.Status == "aberto"
            ? await BuildCashExpectedTotalsAsync(session)
            : session.ClosingTotals.Select(CloneCashTotal).ToList();
        // "values" means an open session that can only be reported. "check" means a closed session
        // awaiting the check.
        CashActionMode = session.Status == "aberto" ? "values" : "check";
    }

    /// <summary>
    /// The busy flag blocks double submission. Any exception, including the validation errors
    /// below, becomes CashOperationMessage, and the flag is always reset in finally.
    /// </summary>
    private async Task SubmitCashOperationAsync(CashOperationRequest request)
    {
        if (Store is null || CurrentUser is null || CashOperationBusy) return;
        CashOperationBusy = true;
        CashOperationMessage = "";
        try
        {
            if (request.Type == "open")
            {
                var session = new CashSession
                {
                    TerminalId = Settings.TerminalId,
                    TerminalNumber = Settings.TerminalNumber,
                    OpenedById = CurrentUser.Id,
                    OpenedByName = CurrentUser.Name,
                    OpeningFloat = request.Amount,
                    BlindClosing = Settings.CashOperations.BlindClosing
                };
                var operation = NewCashOperation("open", request.Amount, "Fundo de troco inicial");
                // The receipt is built before the store returns the created session, so the
                // literal "{{SESSION}}" token is passed where the other branches pass null.
                operation.ReceiptText = BuildCashReceipt(operation, session, "{{SESSION}}", false);
                // From here on, CurrentCashSession is the instance returned by the store, not the
                // local one.
                CurrentCashSession = await Store.CreateCashSessionAsync(session, operation);
                CashReceiptText = operation.ReceiptText;
                CashReceiptTitle = "Comprovante de abertura";
            }
            else if (request.Type is "withdrawal" or "supply")
            {
                // Throws unless the current user opened the session, so only its owner can move
                // money in or out.
                var session = RequireCurrentOperatorSession();
                // A zero or negative amount is rejected, and so is a blank reason, before anything
                // is saved.
                if (request.Amount <= 0) throw new InvalidOperationException("Informe um valor maior que zero.");
                if (string.IsNullOrWhiteSpace(request.Reason)) throw new InvalidOperationException("Informe o motivo da operação.");
                var operation = NewCashOperation(request.Type, request.Amount, request.Reason);
                operation.ReceiptText = BuildCashReceipt(operation, session, null, false);
                await Store.SaveCashOperationAsync(session, operation);
                CashReceiptText = operation.ReceiptText;
                CashReceiptTitle = request.Type == "withdrawal" ? "Comprovante de sangria" : "Comprovante de suprimento";
            }
            else if (request.Type == "close")
            {
                var session = RequireCurrentOperatorSession();
                var totals = await BuildCashExpectedTotalsAsync(session);
                // Counted amounts are matched by MethodId, and a method with no counted entry in
                // the request counts as 0. Example: expected cash of 100 with no entry gives
                // Counted 0.
                foreach (var total in totals) total.Counted = request.Totals.FirstOrDefault(x => x.MethodId == total.MethodId)?.Counted ?? 0;
                session.Status = "fechado";
                session.ClosedById = CurrentUser.Id;
                session.ClosedByName = CurrentUser.Name;
                session.ClosedAt = DateTimeOffset.Now;
                session.ClosingNote = request.Reason;
                session.BlindClosing = Settings.CashOperations.BlindClosing;
                session.ClosingTotals = totals;
                // The operation's amount is 0 because the per-method totals carry the values.
                var operation = NewCashOperation("close", 0, request.Reason);
                operation.BlindClosing = session.BlindClosing;
                operation.Totals = totals;
                operation.ReceiptText = BuildCashReceipt(operation, session, null, false);
                await Store.SaveCashOperationAsync(session, operation);
                CashReceiptText = operation.ReceiptText;
                CashReceiptTitle = "Comprovante de fechamento";
                // Both references are cleared so this terminal no longer reports an open session.
                CurrentCashSession = null;
                TerminalCashSession = null;
            }
            else if (request.Type == "check")
            {
                // ClearCashReview runs after every successful submit, so a second check needs a
                // new authorization.
                if (CashReviewAuthorizerId <= 0)
                    throw new InvalidOperationException("Autorize novamente a conferência com um administrador.");
                var session = CashSessions.FirstOrDefault(x => x.Id == CashReviewSessionId && x.Status == "fechado")
                    ?? throw new InvalidOperationException("Fechamento não encontrado.");
                // Any method with a nonzero Difference makes a justification note mandatory.
                if (session.ClosingTotals.Any(x => x.Difference != 0) && string.IsNullOrWhiteSpace(request.Reason))
                    throw new InvalidOperationException("Informe uma observação para justificar a diferença do caixa.");
                session.Status = "conferido";
                session.CheckedById = CashReviewAuthorizerId;
                session.CheckedByName = CashReviewAuthorizerName;
                session.CheckedAt = DateTimeOffset.Now;
                session.CheckNote = request.Reason;
                var operation = NewCashOperation("check", 0, request.Reason);
                operation.SessionId = session.Id;
                operation.SessionSequence = session.Sequence;
                operation.Totals = session.ClosingTotals;
                // The record is attributed to the authorizing administrator rather than the
                // logged-in operator that NewCashOperation filled in.
                operation.OperatorId = CashReviewAuthorizerId;
                operation.OperatorName = CashReviewAuthorizerName;
                operation.BlindClosing = false;
                operation.ReceiptText = BuildCashReceipt(operation, session, null, false);
                await Store.SaveCashOperationAsync(session, operation);
                CashReceiptText = operation.ReceiptText;
                CashReceiptTitle = "Comprovante de conferência";
            }
            else if (request.Type == "reopen")
            {
                // Reopening always needs a justification.
                if (string.IsNullOrWhiteSpace(request.Reason))
                    throw new InvalidOperationException("Informe a justificativa da reabertura.");
                // Takes the first closed or checked session in CashSessions order. Only Status and
                // ClosedAt are reset, and its closing totals and closer fields stay as they were.
                var session = CashSessions.FirstOrDefault(x => x.Status is "fechado" or "conferido")
                    ?? throw new InvalidOperationException("Sessão encerrada não encontrada.");
                session.Status = "aberto";
                session.ClosedAt = null;
                var operation = NewCashOperation("reopen", 0, request.Reason);
                operation.SessionId = session.Id;
                operation.SessionSequence = session.Sequence;
                operation.ReceiptText = BuildCashReceipt(operation, session, null, false);
                await Store.SaveCashOperationAsync(session, operation);
                // The reopened session becomes the current one for later withdrawals, supplies and
                // closing.
                CurrentCashSession = session;
                CashReceiptText = operation.ReceiptText;
                CashReceiptTitle = "Comprovante de reabertura";
            }
            // Reached only after a branch finished without throwing. It resets the mode, opens the
            // receipt and reloads the lists.
            CashActionMode = "";
            CashReceiptOpen = true;
            CashReceiptFromOperation = true;
            ClearCashReview();
            await RefreshCashOperationsAsync();
        }
        catch (Exception ex) { CashOperationMessage = ex.Message; }
        finally { CashOperationBusy = false; }
    }


    /// <summary>
    /// Returns with no message when busy or when no review is authorized. In "values" mode it
    /// prints the session report. Otherwise it prints a check preview with the same fields as the
    /// check submit, which is neither saved nor changes the session.
    /// </summary>
    private async Task PrintCashReviewAsync(string note)
    {
        if (CashOperationBusy || CashReviewAuthorizerId <= 0) return;
        CashOperationBusy = true;
        CashOperationMessage = "";
        try
        {
            if (CashActionMode == "values")
            {
                await PrintCashValuesReportAsync();
                return;
            }
            // The session must still be closed. If it was checked or reopened after the review
            // began, this throws and the error appears as the message.
            var session = CashSessions.FirstOrDefault(x => x.Id == CashReviewSessionId && x.Status == "fechado")
                ?? throw new InvalidOperationException("Fechamento não encontrado.");
            var preview = NewCashOperation("check", 0, note);
            preview.SessionId = session.Id;
            preview.SessionSequence = session.Sequence;
            preview.Totals = session.ClosingTotals;
            preview.OperatorId = CashReviewAuthorizerId;
            preview.OperatorName = CashReviewAuthorizerName;
            preview.BlindClosing = false;
            // The final true is the only difference from the saved check's receipt call.
            await PrintCashTextAsync(BuildCashReceipt(preview, session, null, true));
            await ShowToast("Prévia da conferência enviada para impressão.", 1800);
        }
        catch (Exception ex) { CashOperationMessage = $"Não foi possível imprimir a prévia: {ex.Message}"; }
        finally { CashOperationBusy = false; }
    }

    /// <summary>
    /// Throws unless the reviewed session is still CurrentCashSession. The money lines reuse the
    /// figures captured by OpenCashCheckAsync and do not reread them.
    /// </summary>
    private async Task PrintCashValuesReportAsync()
    {
        if (CurrentCashSession?.Id != CashReviewSessionId)
            throw new InvalidOperationException("Sessão aberta não encontrada.");
        var session = CurrentCashSession!;
        var output = new StringBuilder(CashDocumentHeader("RELATÓRIO DA SESSÃO", session));
        output.AppendLine("ABERTURA: " + session.OpenedAt.ToString("dd/MM/yyyy HH:mm"));
        output.AppendLine("CAIXA DE: " + session.OpenedByName);
        output.AppendLine("AUTORIZADO POR: " + CashReviewAuthorizerName);
        output.AppendLine(ReceiptMoneyLine("FUNDO INICIAL", CashReviewOpeningFloat));
        output.AppendLine(ReceiptMoneyLine("VENDAS", CashReviewSales));
        output.AppendLine(ReceiptMoneyLine("SANGRIAS", CashReviewWithdrawals));
        output.AppendLine(ReceiptMoneyLine("SUPRIMENTOS", CashReviewSupplies));
        output.AppendLine(new string('-', 36));
        output.AppendLine("ESPERADO POR FORMA DE PAGAMENTO");
        foreach (var total in CashExpectedTotals)
            output.AppendLine(ReceiptMoneyLine("  " + total.Name.ToUpperInvariant(), total.Expected));
        // The total is the sum of the per-method expected values listed just above.
        output.AppendLine(ReceiptMoneyLine("TOTAL ESPERADO", CashExpectedTotals.Sum(x => x.Expected)));
        AppendCreditLines(output, false);
        if (CashReviewChannels.Count > 0) AppendCashChannelLines(output, CashReviewChannels);
        output.AppendLine(new string('-', 36));
        output.AppendLine("Relatório de acompanhamento, não é fechamento.");
        await PrintCashTextAsync(output.ToString());
        await ShowToast("Relatório da sessão enviado para impressão.", 1800);
    }

    /// <summary>
    /// Returns the current session only when it exists and was opened by the current user.
    /// Otherwise it throws with a message explaining why.
    /// </summary>
    private CashSession RequireCurrentOperatorSession()
    {
        if (CurrentUser is null || CurrentCashSession is null)
            throw new InvalidOperationException(CashOpeningRequirementMessage());
        if (CurrentCashSession.OpenedById != CurrentUser.Id)
            throw new InvalidOperationException("Esta sessão pertence a outro operador e não pode ser movimentada.");
        return CurrentCashSession;
    }

    /// <summary>
    /// Sequence is padded to six digits, so session 42 reads "000042".
    /// </summary>
    private string CashOpeningRequirementMessage()
    {
        if (TerminalCashSession is null || CurrentUser is null)
            return "Abra o seu caixa antes desta operação.";
        return TerminalCashSession.OpenedById == CurrentUser.Id
            ? $"Você já possui a sessão {TerminalCashSession.Sequence:000000} aberta neste terminal."
            : $"O caixa deste terminal está aberto por {TerminalCashSession.OpenedByName}. " +
              $"Esse operador precisa entrar e fechar a sessão antes de {CurrentUser.Name} abrir o próprio caixa.";
    }

    /// <summary>
    /// CashExpectedTotals and CashActionMode are left as they are. Callers reset the mode
    /// themselves.
    /// </summary>
    private void ClearCashReview()
    {
        CashReviewSessionId = "";
        CashReviewAuthorizerId = 0;
        CashReviewAuthorizerName = "";
        CashReviewSales = 0;
        CashReviewOpeningFloat = 0;
        CashReviewWithdrawals = 0;
        CashReviewSupplies = 0;
        CashReviewChannels = [];
    }

    /// <summary>
    /// An empty DeliveryChannel means a local sale: "Mesa" when Origin is "table", else "Balcão".
    /// Any unlisted non-empty channel is reported as "Delivery próprio".
    /// </summary>
    private static string SaleChannelName(SaleSnapshot sale)
    {
        return sale.DeliveryChannel switch
        {
            "" => sale.Origin == "table" ? "Mesa" : "Balcão",
            "ifood" => "iFood",
            "99food" => "99Food",
            "ze" => "Zé Delivery",
            "app" => "App Delivery Próprio",
            _ => "Delivery próprio"
        };
    }

    /// <summary>
    /// Each line pairs the upper-cased name and sale count with its total, for example "  MESA (2)"
    /// with 25.
    /// </summary>
    private void AppendCashChannelLines(StringBuilder output, IEnumerable<CashChannelTotal> channels)
    {
        output.AppendLine(new string('-', 36));
        output.AppendLine("VENDAS POR CANAL");
        foreach (var channel in channels)
            output.AppendLine(ReceiptMoneyLine($"  {channel.Name.ToUpperInvariant()} ({channel.Count})", channel.Total));
    }

    /// <summary>
    /// Copies the five fields into a new object so the review list never shares instances with the
    /// stored session.
    /// </summary>
    private static CashPaymentTotal CloneCashTotal(CashPaymentTotal total) => new()
    {
        MethodId = total.MethodId,
        Name = total.Name,
        FiscalCode = total.FiscalCode,
        Expected = total.Expected,
        Counted = total.Counted
    };

    /// <summary>
    /// Requires a non-null CurrentUser. Without a current session, SessionId is "" and
    /// SessionSequence is 0, and the check and reopen branches overwrite both afterwards.
    /// </summary>
    private CashOperationRecord NewCashOperation(string type, decimal amount, string reason) => new()
    {
        Type = type,
        Amount = amount,
        Reason = reason,
        TerminalId = Settings.TerminalId,
        TerminalNumber = Settings.TerminalNumber,
        OperatorId = CurrentUser!.Id,
        OperatorName = CurrentUser.Name,
        SessionId = CurrentCashSession?.Id ?? "",
        SessionSequence = CurrentCashSession?.Sequence ?? 0
    };
}
