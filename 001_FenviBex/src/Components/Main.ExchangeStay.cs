/*
 * Runs the exchange and store-credit panel. It looks up past sales by CPF/CNPJ, or by coupon, name
 * or product term, through PdvSyncClient. It builds an ExchangeRecord or a ManualCreditRecord from
 * the cashier's choices and pushes it to the back office before saving it in the local Store.
 * ExchangeBusy keeps these network operations from overlapping. ExchangePending and
 * ManualCreditPending hold a record whose outcome is unknown until RetryExchangeAsync resends it
 * or DiscardExchangeAsync drops it. A successful send keeps the returned balance for reprints and,
 * when printing is automatic, prints receipts at once.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Sync;

namespace FenviBex.Components;

public partial class Main
{
    private async Task LookupExchangeAsync(string document)
    {
        // Refuses a new lookup while a request is running or a pending exchange waits for retry or
        // discard, so the pending record stays tied to the lookup it came from.
        if (ExchangeBusy || ExchangePending is not null) return;
        ExchangeBusy = true;
        SetExchangeMessage("");
        try
        {
            using var client = new PdvSyncClient(Settings);
            ExchangeLookup = await client.LookupExchangeAsync(document, SyncCancellation.Token);
            // Proof "cpf" later makes ConfirmExchangeAsync take the document and customer name
            // from this lookup instead of from the typed credit document.
            ExchangeProof = "cpf";
            // Remembers the query so DiscardExchangeAsync can repeat it; Mode "cpf" routes the
            // repeat back to this method.
            ExchangeSearch = new ExchangeSearchRequest(ExchangeProof, document);
            if (ExchangeLookup.Sales.Count == 0)
                SetExchangeMessage("Nenhuma venda com este CPF/CNPJ. Sem a nota, use a busca pelo cupom de troca, pela etiqueta ou pelo nome do comprador. Vendas ainda não sincronizadas só aparecem depois da sincronização.", error: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !SyncCancellation.IsCancellationRequested)
        {
            // Clearing the lookup hides stale sales after a failure. An OperationCanceledException
            // raised after SyncCancellation was requested is not caught by the filter above and
            // propagates instead.
            ExchangeLookup = null;
            SetExchangeMessage(ExchangeConnectionMessage(ex, "consultar as vendas"), error: true);
        }
        finally { ExchangeBusy = false; }
    }

    private async Task SearchExchangeAsync(ExchangeSearchRequest request)
    {
        if (ExchangeBusy || ExchangePending is not null) return;
        var term = request.Term.Trim();
        // A "name" request stays "name". Any other term is tested uppercased with
        // ExchangeCoupon.IsCode: a match searches as "coupon" and is sent uppercased, and anything
        // else searches as "product" with the term as typed.
        var mode = request.Mode == "name"
            ? "name"
            : ExchangeCoupon.IsCode(term.ToUpperInvariant()) ? "coupon" : "product";
        ExchangeBusy = true;
        SetExchangeMessage("");
        try
        {
            using var client = new PdvSyncClient(Settings);
            ExchangeLookup = await client.SearchExchangeAsync(mode, mode == "coupon" ? term.ToUpperInvariant() : term, SyncCancellation.Token);
            // Maps the derived mode to the proof label stored on the exchange record: coupon gives
            // "cupom_troca", name gives "nome", product gives "produto".
            ExchangeProof = mode == "coupon" ? "cupom_troca" : mode == "name" ? "nome" : "produto";
            // Stores request.Mode, not the derived mode, so a repeated search decides coupon
            // versus product again from the trimmed term.
            ExchangeSearch = new ExchangeSearchRequest(request.Mode, term);
            if (ExchangeLookup.Sales.Count == 0)
                SetExchangeMessage(mode == "name"
                    ? "Nenhuma venda para este nome. Sem comprovante, use o crédito manual com autorização do supervisor."
                    : "Nenhuma venda recente com esta peça disponível para troca. Sem comprovante, use o crédito manual com autorização do supervisor.",
                    error: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !SyncCancellation.IsCancellationRequested)
        {
            ExchangeLookup = null;
            SetExchangeMessage(ExchangeConnectionMessage(ex, "buscar a venda"), error: true);
        }
        finally { ExchangeBusy = false; }
    }

    private Task ConfirmExchangeAsync(ExchangeConfirmation confirmation)
    {
        // Does nothing without a user or a lookup, or while an earlier exchange is pending, and
        // still returns a completed task so callers can await it.
        if (CurrentUser is null || ExchangeLookup is null || ExchangePending is not null) return Task.CompletedTask;
        // A cash refund needs a cash session opened by the current user. With no session the Id
        // comparison fails and the refund is refused.
        if (confirmation.CashRefund > decimal.Zero && CurrentCashSession?.OpenedById != CurrentUser.Id)
        {
            SetExchangeMessage("Abra o seu caixa para devolver em dinheiro.", error: true);
            return Task.CompletedTask;
        }
        // Only the CPF proof reuses the looked-up document. Every other proof needs the typed
        // document, and after NormalizeDocument it must be 11 or 14 characters long.
        var document = ExchangeProof == "cpf"
            ? ExchangeLookup.Document
            : TerminalSettings.NormalizeDocument(confirmation.CreditDocument);
        if (document.Length is not (11 or 14))
        {
            SetExchangeMessage("Informe o CPF/CNPJ de quem está trocando: o crédito fica nele.", error: true);
            return Task.CompletedTask;
        }
        // Only a CPF lookup carries a customer name; other proofs store an empty name.
        var customerName = ExchangeProof == "cpf" ? ExchangeLookup.Customer?.Name ?? "" : "";
        var exchange = ExchangeRecord.Create(
            confirmation.Sale,
            document,
            customerName,
            confirmation.Retained,
            CurrentUser,
            CurrentCashSession?.Id ?? "",
            confirmation.Note,
            confirmation.Lines,
            confirmation.CashRefund,
            ExchangeProof,
            ExchangeLookup.Coupon);
        // Rejects a record with no items or a total of zero or less, for example when every
        // returned quantity was left at zero.
        if (exchange.Items.Count == 0 || exchange.Total <= decimal.Zero)
        {
            SetExchangeMessage("Informe a quantidade devolvida de pelo menos um item.", error: true);
            return Task.CompletedTask;
        }
        return SendExchangeAsync(exchange);
    }

    private Task RetryExchangeAsync()
    {
        // A pending manual credit is retried before a pending exchange; with neither pending,
        // nothing happens.
        if (ManualCreditPending is not null) return SendManualCreditAsync(ManualCreditPending);
        return ExchangePending is null ? Task.CompletedTask : SendExchangeAsync(ExchangePending);
    }

    // Desiste do registro pendente e recarrega a busca anterior.
    private async Task DiscardExchangeAsync()
    {
        // Ignored while a send or lookup is running, so the pending record is not cleared under
        // it.
        if (ExchangeBusy) return;
        if (ManualCreditPending is not null)
        {
            // Only forgets the credit on this terminal, because the back office may already have
            // recorded it.
            ManualCreditPending = null;
            SetExchangeMessage("Crédito descartado neste PDV. Confira no extrato do cliente, na retaguarda, se ele chegou a ser lançado antes de lançar de novo.", error: true);
            return;
        }
        if (ExchangeSearch is null) return;
        // Must be cleared before repeating the search, since both search methods return early
        // while an exchange is pending.
        ExchangePending = null;
        if (ExchangeSearch.Mode == "cpf") await LookupExchangeAsync(ExchangeSearch.Term);
        else await SearchExchangeAsync(ExchangeSearch);
        // The discard note replaces the message only when the repeated search left no error, such
        // as "no sales" or a connection failure.
        if (!ExchangeMessageIsError) SetExchangeMessage("Troca descartada. Confira as quantidades disponíveis antes de refazer.");
    }

    // Crédito de loja sem comprovante: valida o pedido e só o lança depois
    // da autorização do supervisor.
    private Task RequestManualCreditAsync(ManualCreditRequest request)
    {
        if (CurrentUser is null || ManualCreditPending is not null || ExchangeBusy) return Task.CompletedTask;
        // This draft names the current user as both operator and authorizer and is used only to
        // validate the request. The record actually sent is rebuilt with the supervisor who
        // authorizes it.
        var draft = ManualCreditRecord.Create(request, CurrentUser, CurrentUser, CurrentCashSession?.Id ?? "");
        var issue = draft.Validate();
        if (issue.Length > 0)
        {
            SetExchangeMessage(issue, error: true);
            return Task.CompletedTask;
        }
        // The permission key and a summary with the amount and reason are shown to the supervisor.
        // The callback sends the rebuilt credit only after authorization.
        return RequestSupervisorPermissionAsync(
            "pdv.troca.credito_manual",
            $"Crédito manual de {Money(draft.Amount)} · {ManualCreditReasons.Name(draft.Reason)}",
            authorizer => SendManualCreditAsync(ManualCreditRecord.Create(request, CurrentUser, authorizer, CurrentCashSession?.Id ?? "")));
    }

    private async Task SendManualCreditAsync(ManualCreditRecord credit)
    {
        if (Store is null || ExchangeBusy) return;
        ExchangeBusy = true;
        SetExchangeMessage("");
        try
        {
            decimal? balance;
            try
            {
                using var client = new PdvSyncClient(Settings);
                balance = await client.PushManualCreditAsync(credit, SyncCancellation.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !SyncCancellation.IsCancellationRequested)
            {
                ManualCreditPending = credit;
                SetExchangeMessage("Sem resposta do servidor. O crédito pode ou não ter sido lançado: tente enviar novamente.", error: true);
                return;
            }
            catch (InvalidOperationException ex)
            {
                // A refusal from the back office, surfaced as InvalidOperationException, drops the
                // credit instead of keeping it for a retry.
                ManualCreditPending = null;
                SetExchangeMessage("O retaguarda recusou o crédito: " + ex.Message, error: true);
                return;
            }

            // The local save happens only after the server accepts. If it or a later step throws,
            // the outer catch keeps the credit pending, and a retry goes through the whole send
            // again, including the push.
            await Store.SaveManualCreditAsync(credit);
            ManualCreditPending = null;
            ManualCreditCompleted = credit;
            ExchangeCompletedBalance = balance;
            await LoadLocalCatalogAsync();
            // Prints at once only when PrintBehavior is "automatic". Otherwise
            // PrintExchangeReceiptAsync can print later from ManualCreditCompleted and the stored
            // balance.
            if (Settings.Receipt.PrintBehavior == "automatic")
                await PrintExchangeTextAsync(ExchangeReceipt.Manual(Settings, credit, balance), "Comprovante do crédito");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ManualCreditPending = credit;
            SetExchangeMessage("O crédito foi lançado no retaguarda, mas não foi gravado neste PDV. Tente enviar novamente: " + ex.Message, error: true);
        }
        finally { ExchangeBusy = false; }
    }

    private ManualCreditLine? FindManualCreditProduct(string code)
    {
        // Resolves the trimmed code against the loaded Products; no match returns null.
        var match = ProductBarcodeResolver.Resolve(Products, code.Trim());
        return match is null ? null : new ManualCreditLine
        {
            ProductId = match.Value.Product.Id,
            Name = match.Value.Product.Name,
            UnitPrice = match.Value.Product.Price
        };
    }

    private async Task SendExchangeAsync(ExchangeRecord exchange)
    {
        if (Store is null || ExchangeBusy) return;
        ExchangeBusy = true;
        SetExchangeMessage("");
        try
        {
            decimal? balance;
            try
            {
                using var client = new PdvSyncClient(Settings);
                balance = await client.PushExchangeAsync(exchange, SyncCancellation.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !SyncCancellation.IsCancellationRequested)
            {
                ExchangePending = exchange;
                SetExchangeMessage("Sem resposta do servidor. A troca pode ou não ter sido registrada: tente enviar novamente.", error: true);
                return;
            }
            catch (InvalidOperationException ex)
            {
                ExchangePending = null;
                SetExchangeMessage("O retaguarda recusou a troca: " + ex.Message, error: true);
                return;
            }

            await Store.SaveExchangeAsync(exchange);
            ExchangePending = null;
            // ExchangeCompleted and ExchangeCompletedBalance feed later reprints from
            // PrintExchangeReceiptAsync.
            ExchangeCompleted = exchange;
            ExchangeCompletedBalance = balance;
            await LoadLocalCatalogAsync();
            if (Settings.Receipt.PrintBehavior == "automatic")
            {
                await PrintExchangeTextAsync(ExchangeReceipt.Exchange(Settings, exchange, balance, storeCopy: false), "Comprovante da troca");
                // Com devolução em dinheiro, sai também a via da loja.
                if (exchange.CashRefund > decimal.Zero)
                    await PrintExchangeTextAsync(ExchangeReceipt.Exchange(Settings, exchange, balance, storeCopy: true), "Via da loja");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ExchangePending = exchange;
            SetExchangeMessage("A troca foi registrada no retaguarda, mas não foi gravada neste PDV. Tente enviar novamente: " + ex.Message, error: true);
        }
        finally { ExchangeBusy = false; }
    }

    private Task NewExchangeAsync()
    {
        ResetExchange();
        return Task.CompletedTask;
    }

    // Reimprime o que acabou de ser feito: a troca (ou a via da loja) ou o
    // crédito de loja.
    private Task PrintExchangeReceiptAsync(bool storeCopy)
    {
        // When both are set, a completed exchange is reprinted in preference to a completed manual
        // credit.
        if (ExchangeCompleted is { } exchange)
            return PrintExchangeTextAsync(
                ExchangeReceipt.Exchange(Settings, exchange, ExchangeCompletedBalance, storeCopy),
                storeCopy ? "Via da loja" : "Comprovante da troca");
        if (ManualCreditCompleted is { } credit)
            return PrintExchangeTextAsync(ExchangeReceipt.Manual(Settings, credit, ExchangeCompletedBalance), "Comprovante do crédito");
        return Task.CompletedTask;
    }

    // Extrato do crédito de troca do cliente, da retaguarda; sem conexão, com o saldo deste caixa.
    private async Task PrintCreditStatementAsync(string document)
    {
        // Shares ExchangeBusy with the sends, so a statement cannot be read while an exchange or
        // credit is being pushed.
        if (Store is null || ExchangeBusy) return;
        ExchangeBusy = true;
        CreditStatement statement;
        try
        {
            try
            {
                using var client = new PdvSyncClient(Settings);
                statement = await client.CreditStatementAsync(document, SyncCancellation.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !SyncCancellation.IsCancellationRequested)
            {
                // Offline fallback: the balance comes from the local Store, or is 0 when
                // ExchangeCreditMethodId is null, and FromServer false marks the statement as
                // local.
                statement = new CreditStatement
                {
                    Document = TerminalSettings.NormalizeDocument(document),
                    Balance = ExchangeCreditMethodId is int creditId ? await Store.AvailableCustomerCreditAsync(document, creditId) : 0m,
                    FromServer = false
                };
            }
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the server skips printing. The finally above still
            // releases ExchangeBusy before this returns.
            SetExchangeMessage("Não foi possível ler o extrato: " + ex.Message, error: true);
            return;
        }
        finally { ExchangeBusy = false; }
        // Imprime já liberado: o aviso da impressora não prende o painel.
        await PrintExchangeTextAsync(ExchangeReceipt.Statement(Settings, statement, DateTimeOffset.Now), "Extrato de crédito");
    }

    private async Task PrintExchangeTextAsync(string text, string title)
    {
        // Every exception, cancellation included, becomes a toast here. A print failure therefore
        // never reaches the send methods' catch blocks and never marks a saved record as pending.
        try
        {
            await Printer.ImprimirConferenciaMesaAsync(
                text, Settings.Receipt.PrinterName, ReceiptPaperWidth(), cancellationToken: SyncCancellation.Token);
            await ShowToast(title + " enviado para a impressora.", durationMs: 1800);
        }
        catch (Exception ex)
        {
            await ShowToast("Falha ao imprimir (" + title.ToLowerInvariant() + "): " + ex.Message, durationMs: 1800);
        }
    }

    // Falha de conexão com o retaguarda vira uma mensagem para o caixa;
    // qualquer outra falha mostra a própria mensagem.
    private static string ExchangeConnectionMessage(Exception exception, string action)
    {
        // TaskCanceledException counts as a lost connection because an HttpClient timeout surfaces
        // as one, and both cases get the offline guidance.
        if (exception is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão com o retaguarda para " + action + "." +
                   " A troca só é feita online: retenha o cupom ou o produto e faça a troca quando a internet voltar.";
        }
        return exception.Message;
    }
}
