/*
 * Combo sales, credit sales, credit-sync warnings and the receipt of customer receivables for the
 * sales screen. A combo is stored as pending with a unit count. Each confirmation expands one unit
 * into cart lines that share a new ComboInstanceId, and removal and totals then treat those lines
 * as one group. A credit sale is halted by PrepareCreditSaleAsync until a customer or a due date
 * is given. The payment is held in a PendingCreditReceipt snapshot, and the confirm and resume
 * methods compare it with the cart's item count and total before calling StartReceipt.
 * CreditSyncWatch timestamps each saved credit sale and receivable payment so
 * RefreshCreditSyncAlertsAsync can warn about those still pending after a sync attempt.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Services;
using FenviBex.Tables;
using System.Globalization;
using System.Text.Json;

namespace FenviBex.Components
{
    public partial class Main : ComponentBase, IWaiterBackend, IDisposable
    {
        /// <summary>
        /// Checks availability against a fresh id lookup of Products, settles the unit count and
        /// either opens the choice dialog or, when there is nothing to choose, confirms every unit
        /// at once.
        /// </summary>
        private async Task OpenComboAsync(Product combo, decimal? requestedQuantity)
        {
            var unavailable = ComboPricing.Unavailable(combo, Products.ToDictionary(x => x.Id));
            if (unavailable != "") { await ShowToast(unavailable, 1800); return; }
            // An explicit quantity wins; otherwise NextQuantity is used when above zero, else 1,
            // so NextQuantity 0 gives one combo.
            var quantity = requestedQuantity ?? (NextQuantity > 0 ? NextQuantity : 1);
            // Fractional counts such as 2.5 are refused here because the cast below would silently
            // truncate them to 2.
            if (quantity != decimal.Truncate(quantity)) { await ShowToast("Combo é vendido em quantidade inteira.", 1800); return; }

            // ComboDialogGroups is computed from PendingComboProduct, so this must be set before
            // the fixed-group check below reads it.
            PendingComboProduct = combo;
            PendingComboRemaining = (int)quantity;
            SearchText = "";
            // All is also true when the combo has no groups. The loop ends because each
            // ConfirmComboAsync call either decrements to the last unit and clears
            // PendingComboProduct, or cancels on failure. With quantity 3 it runs three times.
            if (ComboDialogGroups.All(group => group.Fixed))
            {
                // Combo sem escolhas: todas as unidades são lançadas direto.
                while (PendingComboProduct != null) await ConfirmComboAsync(new Dictionary<long, Dictionary<int, int>>());
            }
            else await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Adds one combo unit per call; the fresh Guid groups that unit's expanded lines, so two
        /// units of the same combo stay separate instances in the cart.
        /// </summary>
        private async Task ConfirmComboAsync(IReadOnlyDictionary<long, Dictionary<int, int>> selection)
        {
            if (PendingComboProduct is null) return;
            try
            {
                Cart.AddRange(ComboPricing.Expand(PendingComboProduct, PendingComboProduct.Price, selection,
                    Products.ToDictionary(x => x.Id), Guid.NewGuid().ToString("N")));
            }
            catch (InvalidOperationException error)
            {
                // On an expansion error the whole pending combo is cancelled, but units added by
                // earlier calls stay in the cart.
                await ShowToast(error.Message, 1800);
                await CancelComboAsync();
                return;
            }
            // Pre-decrement: with 3 remaining this leaves 2 and keeps the dialog open; only the
            // call that reaches 0 resets quantity and page and scrolls the cart.
            if (--PendingComboRemaining > 0) { await InvokeAsync(StateHasChanged); return; }
            PendingComboProduct = null;
            NextQuantity = 1; CurrentPage = 1;
            await InvokeAsync(StateHasChanged);
            await JS.InvokeVoidAsync("pdv.scrollCartEnd", "cartList");
            await FocusSearch(false);
        }

        /// <summary>
        /// Clears the pending combo without touching units already confirmed into the cart.
        /// </summary>
        private async Task CancelComboAsync()
        {
            PendingComboProduct = null; PendingComboRemaining = 0; NextQuantity = 1;
            await InvokeAsync(StateHasChanged);
            await FocusSearch(false);
        }

        /// <summary>
        /// Rebuilt on every read, groups sorted by Order; option ids with no matching product in
        /// Products are dropped, and an empty list is returned when no combo is pending.
        /// </summary>
        private IReadOnlyList<ProductComboDialog.GroupView> ComboDialogGroups => PendingComboProduct is null ? new List<ProductComboDialog.GroupView>() :
            PendingComboProduct.ComboGroups.OrderBy(g => g.Order).Select(group => new ProductComboDialog.GroupView(
                group, group.OptionIds.Select(id => Products.FirstOrDefault(product => product.Id == id))
                    .Where(product => product != null).Cast<Product>().ToList())).ToList();

        /// <summary>
        /// Reference comparison makes these true for exactly one line of a combo instance even if
        /// several lines look alike; plain lines always give false.
        /// </summary>
        private bool IsFirstComboLine(CartItem item) => item.IsComboLine && ReferenceEquals(Cart.First(line => line.ComboInstanceId == item.ComboInstanceId), item);
        private bool IsLastComboLine(CartItem item) => item.IsComboLine && ReferenceEquals(Cart.Last(line => line.ComboInstanceId == item.ComboInstanceId), item);
        /// <summary>
        /// Sums over every line of the same instance, so any line of a combo yields the whole
        /// combo's total or discount.
        /// </summary>
        private decimal ComboTotal(CartItem item) => Cart.Where(line => line.ComboInstanceId == item.ComboInstanceId).Sum(line => line.Total);
        private decimal ComboDiscountTotal(CartItem item) => Cart.Where(line => line.ComboInstanceId == item.ComboInstanceId).Sum(line => line.ComboDiscount);

        /// <summary>
        /// A combo line removes its whole instance; a plain line removes just itself.
        /// </summary>
        private void RemoveCartItem(CartItem item, PdvUser? authorizer = null)
        {
            // The removed lines are captured before the cart is changed so the cancel record, the
            // log and the ticket cancellation all receive them.
            var removed = item.IsComboLine
                ? Cart.Where(line => line.ComboInstanceId == item.ComboInstanceId).ToList()
                : new List<CartItem> { item };
            RememberCanceledCartLines(removed);
            if (item.IsComboLine) Cart.RemoveAll(line => line.ComboInstanceId == item.ComboInstanceId);
            else Cart.Remove(item);
            LogCanceledItems("item_cancelado", removed, authorizer);
            CancelAutoFoodTickets(removed);
        }

        /// <summary>Parcelas do método de venda a crédito no recebimento informado agora.</summary>
        private decimal CreditAmountOf(string method, decimal received, int? paymentMethodId)
        {
            // Zero when no credit method is configured or when building the payment split throws
            // InvalidOperationException; otherwise the sum of the parts paid with the credit
            // method.
            if (CreditSaleMethodId is not int creditId) return 0;
            try { return CurrentSalePayments(method, received, paymentMethodId).Where(x => x.MethodId == creditId).Sum(x => x.Amount); }
            catch (InvalidOperationException) { return 0; }
        }

        /// <summary>
        /// Venda a crédito sem cliente abre o cadastro do cliente e fica aguardando; cliente
        /// bloqueado, sem identificação ou acima do limite devolve o erro a exibir. Com cliente
        /// atribuído, a data de pagamento é pedida primeiro.
        /// </summary>
        private async Task<string> PrepareCreditSaleAsync(string method, decimal received, int? paymentMethodId)
        {
            // An empty result means no error to show, which covers both going ahead and being
            // halted for customer or due-date input.
            var credit = CreditAmountOf(method, received, paymentMethodId);
            if (credit <= 0 || Store is null) return "";
            if (SaleCustomer is null)
            {
                // Total and item count are captured so ResumeCreditSaleAfterCustomerAsync can
                // refuse to continue if the sale changed meanwhile.
                CreditSaleAwaitingCustomer = new PendingCreditReceipt(method, received, paymentMethodId, Total, Cart.Count);
                OpenCustomer();
                CustomerError = "Venda a crédito: selecione ou cadastre o cliente e salve para concluir a venda.";
                return "";
            }
            // The matching entry in KnownCustomers is preferred, so the blocked flag and credit
            // limit come from that list; the sale's own customer object is the fallback.
            var latest = KnownCustomers.FirstOrDefault(c => CustomerData.KeyOf(c) == CustomerData.KeyOf(SaleCustomer)) ?? SaleCustomer;
            if (latest.Blocked) return "Cliente bloqueado para venda. Venda a crédito não permitida.";
            if (CustomerData.KeyOf(latest).Length == 0) return "Venda a crédito exige um cliente identificado.";
            decimal open = 0;
            // A limit of zero or less skips the check and the open-balance read. Example: limit
            // 500, open 420, credit 100 gives 520 > 500, refused with 80 available.
            if (latest.CreditLimit > 0)
            {
                open = await Store.CustomerOpenBalanceAsync(latest);
                if (open + credit > latest.CreditLimit)
                {
                    var limitMessage = $"Limite de crédito excedido. Em aberto {Money(open)}, limite {Money(latest.CreditLimit)}, disponível {Money(Math.Max(0, latest.CreditLimit - open))}.";
                    CreditSyncLog.Write($"VENDA A CRÉDITO RECUSADA (limite) · cliente {latest.Name} [{CustomerData.KeyOf(latest)}] · valor {credit:0.00} · {limitMessage}");
                    return limitMessage;
                }
            }
            var pendingSale = new PendingCreditReceipt(method, received, paymentMethodId, Total, Cart.Count);
            // The due date is reused only when one was chosen for a receipt equal to this one;
            // otherwise the date dialog opens with a default 30 days ahead and the payment dialog
            // closes.
            if (CreditSaleDueDate.Length == 0 || CreditSaleDueDateFor != pendingSale)
            {
                CreditSaleDueDate = "";
                CreditSaleAwaitingDueDate = pendingSale;
                CreditDueDateInput = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd");
                CreditDueDateError = "";
                CreditDueDateAmount = credit;
                PaymentOpen = false;
                CreditDueDateOpen = true;
            }
            return "";
        }

        /// <summary>Verdadeiro enquanto a venda a crédito está parada naquele passo: aguardando os
        /// dados do cliente ou a data de pagamento.</summary>
        private bool IsAwaitingCreditInput(string method, decimal received, int? paymentMethodId)
            => CreditAmountOf(method, received, paymentMethodId) > 0
                && (CreditSaleAwaitingCustomer != null && SaleCustomer == null || CreditDueDateOpen);

        // ---------- Data de pagamento da venda a crédito ----------

        private static string CreditDueDateMin => DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Strict yyyy-MM-dd parse; a date 30 days ahead yields the pt-BR weekday and date followed
        /// by "30 dia(s)".
        /// </summary>
        private string CreditDueDateSummary
        {
            get
            {
                if (!DateTime.TryParseExact(CreditDueDateInput, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return "Escolha a data de pagamento.";
                return $"Vence {date.ToString("dddd, dd/MM/yyyy", new CultureInfo("pt-BR"))} · {(date.Date - DateTime.Today).Days} dia(s)";
            }
        }

        /// <summary>
        /// A null input value becomes an empty string, which fails the parse in
        /// ConfirmCreditDueDateAsync; any previous error is cleared on edit.
        /// </summary>
        private void SetCreditDueDateFromInput(ChangeEventArgs e)
        {
            CreditDueDateInput = e.Value?.ToString() ?? "";
            CreditDueDateError = "";
        }

        /// <summary>
        /// Quick-pick buttons set the date relative to today in the same format the input uses.
        /// </summary>
        private void SetCreditDueDateDays(int days)
        {
            CreditDueDateInput = DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
            CreditDueDateError = "";
        }

        /// <summary>
        /// Accepts dates from today through one year ahead inclusive. The dialog and pending
        /// receipt are cleared before the change check, so a changed sale drops the credit step
        /// entirely.
        /// </summary>
        private async Task ConfirmCreditDueDateAsync()
        {
            var awaiting = CreditSaleAwaitingDueDate;
            if (awaiting is null) { CreditDueDateOpen = false; return; }
            if (!DateTime.TryParseExact(CreditDueDateInput, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                CreditDueDateError = "Informe a data de pagamento.";
                return;
            }
            if (date.Date < DateTime.Today) { CreditDueDateError = "A data de pagamento não pode ser anterior a hoje."; return; }
            if (date.Date > DateTime.Today.AddYears(1)) { CreditDueDateError = "A data de pagamento não pode passar de um ano."; return; }
            CreditDueDateOpen = false;
            CreditSaleAwaitingDueDate = null;
            if (Cart.Count != awaiting.ItemCount || Total != awaiting.Total)
            {
                await ShowToast("A venda mudou. Escolha novamente a forma de pagamento.", 1800);
                return;
            }
            // These two fields are what PrepareCreditSaleAsync checks to skip reopening the dialog
            // for this same payment.
            CreditSaleDueDate = date.ToString("yyyy-MM-dd");
            CreditSaleDueDateFor = awaiting;
            await StartReceipt(awaiting.Method, awaiting.Received, awaiting.MethodId);
        }

        /// <summary>Sair desse passo cancela a venda: toda venda a crédito precisa de data de pagamento.</summary>
        private async Task CancelCreditDueDateAsync()
        {
            // All due-date state is cleared, so a later attempt must choose the date again before
            // payment selection restarts.
            CreditDueDateOpen = false;
            CreditSaleAwaitingDueDate = null;
            CreditSaleDueDate = "";
            CreditSaleDueDateFor = null;
            await ShowToast("Venda a crédito não concluída: informe a data de pagamento para finalizar.", 1800);
            BeginPaymentSelection();
        }

        /// <summary>O cliente acabou de ser selecionado/cadastrado: retoma a venda que ficou
        /// parada à espera dele.</summary>
        private async Task ResumeCreditSaleAfterCustomerAsync()
        {
            // Cleared first so a repeated call does nothing; if no customer was actually chosen
            // the halted sale is simply dropped.
            var awaiting = CreditSaleAwaitingCustomer;
            if (awaiting is null) return;
            CreditSaleAwaitingCustomer = null;
            if (SaleCustomer is null) return;
            // A different item count or total means the snapshot no longer matches, so the
            // operator must pick the payment again.
            if (Cart.Count != awaiting.ItemCount || Total != awaiting.Total)
            {
                await ShowToast("A venda mudou. Escolha novamente a forma de pagamento.", 1800);
                return;
            }
            await StartReceipt(awaiting.Method, awaiting.Received, awaiting.MethodId);
        }

        private void CancelCreditSaleAwaitingCustomer()
        {
            CreditSaleAwaitingCustomer = null;
        }

        // ---------- Observabilidade do envio das vendas a crédito ----------

        /// <summary>
        /// Registra a venda a crédito gravada para acompanhar o envio à retaguarda.
        /// </summary>
        private void TrackCreditSale(SaleSnapshot sale)
        {
            // The due date is cleared for every saved sale, credit or not, so the next sale starts
            // without one.
            CreditSaleDueDate = "";
            CreditSaleDueDateFor = null;
            if (CreditSaleMethodId is not int creditId) return;
            var credit = sale.Payments.Where(x => x.MethodId == creditId).Sum(x => x.Amount);
            if (credit <= 0) return;
            // Only sales with a positive credit part are watched; the timestamp lets
            // RefreshCreditSyncAlertsAsync tell sales saved before a sync attempt from later ones.
            CreditSyncWatch[sale.Id] = DateTimeOffset.Now;
            CreditSyncLog.Write($"VENDA A CRÉDITO GRAVADA · venda nº {sale.SaleNumber} [{sale.Id}] · cliente {sale.Customer?.Name} [{(sale.Customer == null ? "" : CustomerData.KeyOf(sale.Customer))}] · valor {credit:0.00} · pagamento até {sale.CreditDueDate} · sessão {sale.CashSessionId} · operador {CurrentUser?.Id} {CurrentUser?.Name}");
        }

        /// <summary>
        /// Lê as pendências de envio e, após uma tentativa de envio iniciada em
        /// <paramref name="syncStartedAt"/>, avisa as vendas acompanhadas desde antes dela que
        /// continuam pendentes. Sem <paramref name="syncStartedAt"/> só atualiza a lista.
        /// </summary>
        private async Task RefreshCreditSyncAlertsAsync(bool notify, DateTimeOffset? syncStartedAt = null)
        {
            if (Store is null) return;
            // On a read failure the error is logged and the previous alert list is kept.
            try { CreditSyncAlerts = await Store.ReadCreditSyncPendingAsync(); }
            catch (Exception error) { AppErrorLog.Write(error, "Leitura das pendências de venda a crédito"); return; }
            var pendingIds = CreditSyncAlerts.Select(x => x.Id).ToHashSet();
            // Watched ids no longer pending have synced, so they are forgotten; ToList is needed
            // because the dictionary is modified inside the loop.
            foreach (var id in CreditSyncWatch.Keys.Where(id => !pendingIds.Contains(id)).ToList()) CreditSyncWatch.Remove(id);
            if (!notify || syncStartedAt is not { } started) return;
            // Only items watched at or before the sync start count; an item saved during the
            // attempt is not reported yet. Each reported item is removed from the watch so it
            // warns once.
            var newPending = CreditSyncAlerts.Where(x => CreditSyncWatch.TryGetValue(x.Id, out var at) && at <= started).ToList();
            if (newPending.Count == 0) return;
            foreach (var item in newPending)
            {
                CreditSyncWatch.Remove(item.Id);
                CreditSyncLog.Write($"NÃO SINCRONIZADO · {item.Description} [{item.Id}] · valor {item.Amount:0.00} · {(item.Error.Length > 0 ? item.Error : "sem conexão com a retaguarda")}");
            }
            // The toast describes only the first pending item; with three pending it ends in "(+2
            // pendência(s))".
            var first = newPending[0];
            var message = first.Kind == "venda"
                ? $"{first.Description}: venda efetivada, porém não sincronizada com a retaguarda. Ela será reenviada automaticamente; se o aviso continuar, verifique com o suporte."
                : $"{first.Description}: recebimento registrado, porém não sincronizado com a retaguarda. Será reenviado automaticamente; se o aviso continuar, verifique com o suporte.";
            await ShowToast(newPending.Count > 1 ? message + $" (+{newPending.Count - 1} pendência(s))" : message, 1800);
        }

        /// <summary>
        /// Fila que não andou (erro devolvido pela retaguarda ou tentativa velha) vira contador
        /// discreto no rodapé. Pendência recente e sem erro fica de fora.
        /// </summary>
        private List<CreditSyncPending> CreditSyncFooterItems => CreditSyncAlerts
            .Where(x => x.Error.Length > 0 || DateTimeOffset.Now - x.CreatedAt > CreditSyncFooterAfter).ToList();

        /// <summary>
        /// One line per footer item joined by newlines, with the error appended only when one
        /// exists.
        /// </summary>
        private string CreditSyncFooterTitle
            => string.Join("\n", CreditSyncFooterItems.Select(x => $"{x.Description} · {Money(x.Amount)} · {x.CreatedAt.ToLocalTime():dd/MM HH:mm}{(x.Error.Length > 0 ? " · " + x.Error : "")}"));

        private async Task ReceivablesFromMenuAsync()
        {
            // The menu closes first, then the receivables screen opens only if the permission
            // request passes.
            OperationsMenuOpen = false;
            await RequestPermissionAsync("pdv.contas_receber", "Recebimento de contas de clientes",
                OpenReceivablesAsync);
        }

        private async Task OpenReceivablesAsync()
        {
            // Receiving needs a verified connection and a credit method id from the back office;
            // cash operations are refreshed so the session check later sees current data.
            if (Store is null || !Settings.Verified) { await ShowToast("Configure e valide a conexão antes de receber contas.", 1800); return; }
            if (CreditSaleMethodId is null) { await ShowToast("A retaguarda ainda não liberou venda a crédito para este caixa. Sincronize e tente novamente.", 1800); return; }
            await RefreshCashOperationsAsync();
            ResetReceivables();
            ReceivablesOpen = true;
            ReceivablesRefreshedAt = await Store.ReadReceivablesRefreshedAtAsync();
        }

        private async Task CloseReceivablesAsync()
        {
            // Closing is blocked while a payment is being saved so the screen state is not reset
            // mid-operation.
            if (ReceivablesBusy) return;
            ReceivablesOpen = false;
            ResetReceivables();
            await FocusSearch(false);
        }

        private void ResetReceivables()
        {
            // Returns every receivables field to its empty state, including the last completed
            // payment and its balance.
            ReceivablesCustomer = null;
            ReceivablesTitles = new();
            ReceivablesCompleted = null;
            ReceivablesCompletedBalance = 0;
            ReceivablesCompletedSynced = false;
            ReceivablesMessage = "";
            ReceivablesMessageIsError = false;
        }

        private async Task SelectReceivablesCustomerAsync(CustomerData customer)
        {
            if (Store is null) return;
            ReceivablesCustomer = customer.Clone();
            ReceivablesMessage = "";
            ReceivablesMessageIsError = false;
            await LoadReceivablesTitlesAsync();
        }

        /// <summary>
        /// On failure the titles are emptied and the error shown and logged; the refresh time keeps
        /// its previous value.
        /// </summary>
        private async Task LoadReceivablesTitlesAsync()
        {
            if (Store is null || ReceivablesCustomer is null) return;
            try
            {
                ReceivablesTitles = await Store.ReadCustomerReceivablesAsync(ReceivablesCustomer);
                ReceivablesRefreshedAt = await Store.ReadReceivablesRefreshedAtAsync();
            }
            catch (Exception error)
            {
                ReceivablesTitles = new();
                ReceivablesMessage = $"Não foi possível ler os títulos do cliente: {error.Message}";
                ReceivablesMessageIsError = true;
                CreditSyncLog.Write($"ERRO ao ler títulos do cliente {ReceivablesCustomer.Name}: {error.Message}");
            }
        }

        private Task ClearReceivablesCustomerAsync()
        {
            ReceivablesCustomer = null;
            ReceivablesTitles = new();
            ReceivablesMessage = "";
            ReceivablesMessageIsError = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears the completed payment and reloads titles so balances reflect the payment just
        /// recorded.
        /// </summary>
        private async Task NewReceivableAsync()
        {
            ReceivablesCompleted = null;
            ReceivablesMessage = "";
            ReceivablesMessageIsError = false;
            await LoadReceivablesTitlesAsync();
        }

        /// <summary>Baixa no caixa de um título do cliente: grava o recebimento, que sobe à
        /// retaguarda na sincronização, e mostra o saldo que sobrou no título.</summary>
        private async Task ReceiveReceivableAsync((string Reference, decimal Amount, int MethodId) request)
        {
            // Returns silently while busy, which blocks a second submit during a save.
            if (Store is null || CurrentUser is null || ReceivablesCustomer is not { } customer || ReceivablesBusy) return;
            var title = ReceivablesTitles.FirstOrDefault(x => x.Reference == request.Reference);
            var method = ReceivableMethods.FirstOrDefault(x => x.MethodId == request.MethodId);
            await RefreshCashOperationsAsync();
            // Checks run in order title, method, open session, amount, and only the first failing
            // message is shown.
            var issue = title is null ? "Selecione o título a receber."
                : method is null ? "Escolha a forma de recebimento."
                : CurrentCashSession is null ? "Abra o caixa para receber."
                : request.Amount <= 0 ? "Informe o valor recebido."
                : "";
            if (issue.Length > 0)
            {
                ReceivablesMessage = issue;
                ReceivablesMessageIsError = true;
                return;
            }
            ReceivablesBusy = true;
            ReceivablesMessage = "";
            ReceivablesMessageIsError = false;
            try
            {
                // The amount is rounded half away from zero to cents, so 10.005 is stored as
                // 10.01.
                var payment = new ReceivablePaymentRecord
                {
                    TitleReference = title!.Reference,
                    TitleDescription = title.Description,
                    CustomerId = title.CustomerId,
                    CustomerKey = CustomerData.KeyOf(customer),
                    CustomerName = customer.Name,
                    Amount = Math.Round(request.Amount, 2, MidpointRounding.AwayFromZero),
                    MethodId = method!.MethodId,
                    MethodName = method.Name,
                    FiscalCode = method.FiscalCode,
                    OperatorId = CurrentUser.Id,
                    OperatorName = CurrentUser.Name,
                    SessionId = CurrentCashSession!.Id,
                    TerminalNumber = Settings.TerminalNumber,
                };
                await Store.SaveReceivablePaymentAsync(payment, customer);
                // Watched like credit sales so a failed upload is reported by
                // RefreshCreditSyncAlertsAsync.
                CreditSyncWatch[payment.Id] = DateTimeOffset.Now;
                CreditSyncLog.Write($"RECEBIMENTO GRAVADO · {payment.TitleDescription} [{payment.TitleReference}] · cliente {customer.Name} [{payment.CustomerKey}] · valor {payment.Amount:0.00} · {payment.MethodName} · sessão {payment.SessionId} · operador {payment.OperatorId} {payment.OperatorName}");
                ReceivablesCompleted = payment;
                // Remaining balance never goes below zero: balance 50 paid with 80 shows 0.
                ReceivablesCompletedBalance = Math.Max(0, title.Balance - payment.Amount);
                ReceivablesCompletedSynced = false;
                await RequestSynchronizationAsync();
                // Synced is true only when, after the sync request, the payment id is no longer in
                // the pending list.
                ReceivablesCompletedSynced = (await Store.ReadCreditSyncPendingAsync()).All(x => x.Id != payment.Id);
                // Printing is automatic only for the "automatic" behaviour; otherwise
                // PrintReceivableReceiptAsync must be called separately.
                if (Settings.Receipt.PrintBehavior == "automatic") await PrintReceivableReceiptAsync();
            }
            catch (InvalidOperationException error)
            {
                ReceivablesMessage = error.Message;
                ReceivablesMessageIsError = true;
            }
            finally { ReceivablesBusy = false; }
        }

        /// <summary>
        /// Does nothing until a payment has been completed on this screen.
        /// </summary>
        private Task PrintReceivableReceiptAsync() => ReceivablesCompleted is { } payment
            ? PrintExchangeTextAsync(ExchangeReceipt.Receivable(Settings, payment, ReceivablesCompletedBalance), "Comprovante do recebimento")
            : Task.CompletedTask;

        /// <summary>Métodos oferecidos no recebimento: todos exceto venda a crédito e o
        /// crédito de troca, com os totais iniciados em zero.</summary>
        private List<ReceivableMethodTotal> ReceivableMethods => AvailablePaymentMethods
            .Where(x => x.Id != CreditSaleMethodId && x.Id != ExchangeCreditMethodId)
            .Select(x => new ReceivableMethodTotal(x.Id, x.Name, x.FiscalCode, 0))
            .ToList();
    }
}
