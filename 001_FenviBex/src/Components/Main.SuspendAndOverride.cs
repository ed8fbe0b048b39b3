/*
 * Takes the point-of-sale screen from a filled cart to a finished sale. It covers the header chips
 * for the note and the linked customer, saving a customer, suspending and resuming sales,
 * cancelling items and coupons, the payment window and the receipt step. A payment button calls
 * StartReceipt, which guards with SaleSaving, checks and saves in StartReceiptCoreAsync, then
 * transmits a fiscal document or prints before FinishCurrentSaleAsync resets the sale. Cart,
 * SaleNumber, SaleCustomer, the discount fields and PrintingSnapshot are shared, so cancel paths
 * log and print before ResetCurrentSale. Most handlers end by returning focus to the product
 * search.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.JSInterop;
using MySqlConnector;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;
using FenviBex.Quotations;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend
{
    /// <summary>
    /// Clears both the committed note and the draft, so SaleNoteChip stops rendering because it
    /// draws nothing for an empty SaleNote.
    /// </summary>
    private async Task ClearSaleNoteAsync()
    {
        SaleNote = "";
        SaleNoteDraft = "";
        SaleNoteOpen = false;
        await FocusSearch(false);
    }

    /// <summary>
    /// Only hides the note window; SaleNote and SaleNoteDraft keep their text, so the chip stays
    /// and reopening shows the same draft.
    /// </summary>
    private async Task CloseSaleNoteAsync()
    {
        SaleNoteOpen = false;
        await FocusSearch(false);
    }

    /// <summary>Marcador no cabeçalho indicando que a venda tem observações digitadas (clique para editá-las).</summary>
    private RenderFragment SaleNoteChip => builder =>
    {
        // An empty note renders nothing. The sequence numbers 3512 to 3517 are constants the
        // renderer uses to diff frames, so they must stay unique and must not change between
        // renders.
        if (SaleNote.Length == 0) return;
        builder.OpenElement(3512, "button");
        builder.AddAttribute(3513, "type", "button");
        builder.AddAttribute(3514, "class", "pdv-note-chip");
        builder.AddAttribute(3515, "title", SaleNote);
        builder.AddAttribute(3516, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSaleNoteAsync));
        builder.AddMarkupContent(3517, "<span aria-hidden=\"true\">📝</span>Obs. na nota");
        builder.CloseElement();
    };

    /// <summary>Marcador do cliente vinculado à venda atual no cabeçalho.</summary>
    private RenderFragment SaleCustomerChip => builder =>
    {
        // With no linked customer nothing is drawn. Otherwise one span holds two buttons: the name
        // button opens the customer window and the × button calls RemoveCustomer.
        if (SaleCustomer is null) return;
        builder.OpenElement(3518, "span");
        builder.AddAttribute(3519, "class", "pdv-customer-chip");
        builder.AddAttribute(3520, "title", SaleCustomerText);
        builder.OpenElement(3521, "button");
        builder.AddAttribute(3522, "type", "button");
        builder.AddAttribute(3523, "class", "pdv-customer-chip-name");
        builder.AddAttribute(3524, "title", "Cliente vinculado · clique para ver ou alterar");
        builder.AddAttribute(3525, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCustomer));
        builder.AddMarkupContent(3526, "<span aria-hidden=\"true\">👤</span>");
        builder.AddContent(3527, SaleCustomer.Name);
        builder.CloseElement();
        // Whitespace markup between the two buttons, so they don't render glued together.
        builder.AddMarkupContent(3528, "\n        ");
        builder.OpenElement(3529, "button");
        builder.AddAttribute(3530, "type", "button");
        builder.AddAttribute(3531, "class", "pdv-customer-chip-remove");
        builder.AddAttribute(3532, "title", "Desvincular cliente");
        builder.AddAttribute(3533, "aria-label", "Desvincular cliente");
        builder.AddAttribute(3534, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveCustomer));
        builder.AddMarkupContent(3535, "×");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>O cliente vinculado deixa de ser usado na venda atual. Nos modos de destinatário fiscal,
    /// entrega e orçamento, apenas a janela correspondente é encerrada.</summary>
    private async Task RemoveCustomer()
    {
        // The modes are checked in this order and the first active one wins: fiscal recipient,
        // then delivery, then quotation. Only when none is active is the customer detached from
        // the sale itself.
        if (FiscalRecipientMode) { CloseFiscalRecipient(); return; }
        if (DeliveryCustomerMode) { DeliveryCustomerMode = false; CustomerOpen = false; return; }
        if (QuotationCustomerMode) { QuotationCustomerMode = false; CustomerOpen = false; return; }
        // Detaching also drops a credit sale that was waiting for a customer and clears the NF-e
        // request, because SaleRequestNfe is only set together with a customer in SaveCustomer.
        CancelCreditSaleAwaitingCustomer();
        SaleCustomer = null;
        SaleRequestNfe = false;
        CustomerOpen = false;
        await FocusSearch(false);
    }

    private async Task SaveCustomer()
    {
        NormalizeCustomer();
        // NF-e can be asked for only when the sale allows it and the customer type is "cnpj".
        // requestNfe further needs the operator's CustomerRequestNfe choice.
        var nfeEligible = CanRequestNfeForSale && Customer.Type == "cnpj";
        var requestNfe = nfeEligible && CustomerRequestNfe;
        // Each later check runs only while CustomerError is still blank, so the first failing
        // check gives the message shown.
        CustomerError = ValidateCustomer(Customer, nfeEligible && !requestNfe);
        if (string.IsNullOrWhiteSpace(CustomerError) && DeliveryCustomerMode)
            CustomerError = ValidateDeliveryAddress(Customer);
        if (string.IsNullOrWhiteSpace(CustomerError) && requestNfe)
            CustomerError = ValidateNfeRecipient(Customer);
        if (string.IsNullOrWhiteSpace(CustomerError) && requestNfe)
        {
            // NfeSaleValidator problems are joined with single spaces into one message; an empty
            // list leaves CustomerError blank.
            var nfeProblems = NfeSaleValidator.RecipientProblems(Customer);
            if (nfeProblems.Count > 0) CustomerError = string.Join(" ", nfeProblems);
        }
        if (!string.IsNullOrWhiteSpace(CustomerError)) return;
        // The customer is saved before any mode-specific finish. A failed save returns with the
        // window still open.
        if (!await PersistCustomerAsync()) return;
        // Fiscal recipient, delivery and quotation modes each hand the customer to their own flow
        // and return without linking it to the current sale.
        if (FiscalRecipientMode)
        {
            await FinishFiscalRecipientAsync(Customer.Clone(), requestNfe);
            return;
        }
        if (DeliveryCustomerMode)
        {
            await FinishDeliveryCustomerAsync(Customer.Clone());
            return;
        }
        if (QuotationCustomerMode)
        {
            FinishQuotationCustomer(Customer.Clone());
            return;
        }
        // Normal mode links the customer to the sale, stores the NF-e choice and closes the
        // window.
        SaleCustomer = Customer.Clone();
        SaleRequestNfe = requestNfe;
        CustomerOpen = false;
        // A credit sale paused for lack of a customer resumes here, so focus is not returned to
        // the search.
        if (CreditSaleAwaitingCustomer is not null)
        {
            await ResumeCreditSaleAfterCustomerAsync();
            return;
        }
        await FocusSearch(false);
    }

    private void OpenSuspend()
    {
        // Ignored while the checkout scale is reading. Other floating panels close first so only
        // the suspend panel is open.
        if (CheckoutScaleReading) return;
        CloseFloatingPanels();
        SuspendOpen = true;
    }

    private async Task CloseSuspend()
    {
        SuspendOpen = false;
        await FocusSearch(false);
    }

    private async Task SuspendCurrentSale()
    {
        // An empty cart has nothing to suspend. A table sale is refused because its items belong
        // to the table.
        if (Cart.Count == 0) return;
        if (TableSaleContext == SaleContextKind.Table)
        {
            await ShowToast("Mesa não pode ser suspensa; envie os itens para a mesa.", 1800);
            return;
        }
        // Each cart line's product, quantity, combo fields and scale-ticket flag are stored with
        // the sale number, customer, discount and total, which is enough for ResumeSuspendedSale
        // to rebuild the cart.
        SuspendedSales.Add(new SuspendedSale
        {
            SaleNumber = SaleNumber,
            SuspendedAt = DateTime.Now,
            Items = Cart.Select(i => new SuspendedSaleItem { Product = i.Product, Quantity = i.Quantity, ComboInstanceId = i.ComboInstanceId, ComboProductId = i.ComboProductId, ComboName = i.ComboName, ComboDiscount = i.ComboDiscount, AutoFoodTicket = i.AutoFoodTicket }).ToList(),
            Customer = SaleCustomer?.Clone(),
            DiscountMode = SaleDiscountMode,
            DiscountValue = SaleDiscountValue,
            Total = Total
        });
        ResetCurrentSale(true);
        SuspendOpen = false;
        await ShowToast("Venda suspensa.", 1800);
        await FocusSearch(false);
    }

    private async Task ResumeSuspendedSale(SuspendedSale sale)
    {
        // Resuming needs an empty cart, so a running sale is never overwritten.
        if (Cart.Count > 0) { await ShowToast("Suspenda ou finalize a venda atual antes de retomar outra.", 1800); return; }
        Cart.Clear();
        ClearCanceledCartLines();
        // With tables enabled the context is forced to counter, because table sales cannot be
        // suspended.
        if (Settings.Tables.Enabled) TableSaleContext = SaleContextKind.Counter;
        Cart.AddRange(sale.Items.Select(i => new CartItem { Product = i.Product, Quantity = i.Quantity, ComboInstanceId = i.ComboInstanceId, ComboProductId = i.ComboProductId, ComboName = i.ComboName, ComboDiscount = i.ComboDiscount, AutoFoodTicket = i.AutoFoodTicket }));
        // The resumed sale keeps the number it had when suspended, not the number reserved for the
        // next sale.
        SaleNumber = sale.SaleNumber;
        SaleCustomer = sale.Customer?.Clone();
        SaleDiscountMode = sale.DiscountMode;
        SaleDiscountValue = sale.DiscountValue;
        // The entry leaves the list once restored, so the same sale cannot be resumed twice.
        SuspendedSales.Remove(sale);
        SuspendOpen = false;
        await FocusSearch(false);
    }

    /// <summary>
    /// Cancelamento de item. Na mesa, só com o atendimento aberto; fora dela, sem a permissão,
    /// o cancelamento exige autorização de outro usuário.
    /// </summary>
    private async Task RequestItemCancel(CartItem item)
    {
        // In table context removal happens at once under the current user, with no authorization
        // step, but only while the attendance status is Occupied.
        if (TableSaleContext == SaleContextKind.Table)
        {
            if (SelectedTableAttendance?.Status != TableStatus.Occupied)
            {
                await ShowToast("Mesa em conferência: reabra antes de alterar itens.", 1800);
                return;
            }
            RemoveCartItem(item, CurrentUser);
            // When the last item goes, the discount is cleared too, so it is not carried into the
            // next items.
            if (Cart.Count == 0) { SaleDiscountMode = null; SaleDiscountValue = 0; }
            await FocusSearch(false);
            return;
        }
        // Without ItemCancelPermission another user must authorize, and
        // CancelItemAfterOverrideAsync then runs with that user as the one recorded.
        if (!Can(ItemCancelPermission))
        {
            await RequestAuthorizedAsync(ItemCancelPermission, "Cancelar item: " + item.Product.Name, authorizer => CancelItemAfterOverrideAsync(item, authorizer));
            return;
        }
        // With the permission the operator still confirms in the auth dialog. AuthAction and
        // AuthItem tell CompleteCurrentUserAuthorizationAsync what to undo.
        CloseFloatingPanels();
        AuthAction = AuthActionType.CancelItem;
        AuthItem = item;
        OpenAuth();
    }

    /// <summary>Cancelamento da venda: mesa aberta com conta vinculada segue o fluxo de pedido da mesa.</summary>
    private async Task RequestSaleCancel()
    {
        // An empty cart has no coupon to cancel.
        if (Cart.Count == 0) return;
        if (TableSaleContext == SaleContextKind.Table)
        {
            // A table sale with an attendance goes through the table's cancel flow; without one
            // only the operation context is cleared.
            if (SelectedTableAttendance is not null) await RequestCancelTableAsync();
            else await ClearOperationContextAsync();
            return;
        }
        if (!Can("pdv.cancelar_venda"))
        {
            // The description pads the sale number to six digits; sale 42 reads "#000042".
            await RequestAuthorizedAsync("pdv.cancelar_venda", $"Cancelar cupom #{SaleNumber:000000}", CancelSaleAfterOverrideAsync);
            return;
        }

        CloseFloatingPanels();
        AuthAction = AuthActionType.CancelSale;
        AuthItem = null;
        OpenAuth();
    }

    private async Task CancelItemAfterOverrideAsync(CartItem item, PdvUser authorizer)
    {
        RemoveCartItem(item, authorizer);
        if (Cart.Count == 0) { SaleDiscountMode = null; SaleDiscountValue = 0; }
        await FocusSearch(false);
    }

    private async Task CancelSaleAfterOverrideAsync(PdvUser authorizer)
    {
        // Logging and printing read the current Cart and Total, and the scale tickets get a copy
        // of the cart list, so all three run before ResetCurrentSale.
        LogCanceledCoupon(authorizer);
        PrintCurrentSaleCancellationReceipt(authorizer);
        CancelAutoFoodTickets(Cart.ToList());
        ResetCurrentSale(true);
        await FocusSearch(false);
    }

    // Log dos itens descartados pelo cancelamento do cupom.
    private void LogCanceledCoupon(PdvUser authorizer) =>
        LogCanceledItems("cupom_cancelado", Cart.ToList(), authorizer, Total);

    private void OpenAuth()
    {
        AuthOpen = true;
    }

    private async Task CloseAuth()
    {
        AuthOpen = false;
        AuthItem = null;
        await FocusSearch(false);
    }

    /// <summary>
    /// O próprio operador responde a confirmação de cancelamento; o usuário validado
    /// é incluído no log.
    /// </summary>
    private async Task CompleteCurrentUserAuthorizationAsync(PdvUser authorizer)
    {
        // Only an authorization by the logged-in operator completes here. Any other user, or no
        // current user, leaves the dialog open and changes nothing.
        if (CurrentUser is null || authorizer.Id != CurrentUser.Id) return;
        // An item cancel needs the stored AuthItem. The sale branch repeats the steps of
        // CancelSaleAfterOverrideAsync in the same order.
        if (AuthAction == AuthActionType.CancelItem && AuthItem is not null)
        {
            RemoveCartItem(AuthItem, authorizer);
            if (Cart.Count == 0) { SaleDiscountMode = null; SaleDiscountValue = 0; }
        }
        else if (AuthAction == AuthActionType.CancelSale)
        {
            LogCanceledCoupon(authorizer);
            PrintCurrentSaleCancellationReceipt(authorizer);
            CancelAutoFoodTickets(Cart.ToList());
            ResetCurrentSale(true);
        }
        AuthOpen = false;
        AuthItem = null;
        await FocusSearch(false);
    }

    private async Task OpenPayment()
    {
        // Payment cannot open during a scale reading. It does nothing while a sale is saving or
        // when the user lacks "pdv.vender".
        if (CheckoutScaleReading) { await ShowToast("Aguarde a pesagem.", 1800); return; }
        if (SaleSaving || !Can("pdv.vender")) return;
        // A pending delivery close takes over the payment step when TryOpenDeliveryCloseAsync
        // returns true.
        if (await TryOpenDeliveryCloseAsync(null)) return;
        // Cash sessions are reloaded first. With no open session the cash operations window opens
        // and its message explains that a session must be opened.
        await RefreshCashOperationsAsync();
        if (CurrentCashSession is null)
        {
            await OpenCashOperationsAsync();
            CashOperationMessage = CashOpeningRequirementMessage();
            return;
        }
        BeginPaymentSelection();
    }

    private async Task ClosePayment()
    {
        // The cash view and typed digits are reset, so the next opening starts at the method list
        // with an empty amount.
        PaymentOpen = false;
        CashView = false;
        CashDigits = "";
        await FocusSearch(false);
    }

    private void OpenCashView()
    {
        CashView = true;
        CashDigits = "";
    }

    private void BackToPaymentMethods()
    {
        CashView = false;
        CashDigits = "";
    }

    private void CashDigit(string digit)
    {
        // Digits are appended as typed, up to 12 characters; further keys are ignored.
        if (CashDigits.Length < 12) CashDigits += digit;
    }

    private void CashZero() => CashDigit("0");
    private void CashBackspace() => CashDigits = Backspace(CashDigits);
    private void CashClear() => CashDigits = "";
    /// <summary>
    /// Fills the digits with the total in cents. For a total of 37.50 this gives 3750, shown as
    /// "3750". Math.Round on a decimal rounds halves to even, so 12.345 gives 1234.5, which rounds
    /// to 1234.
    /// </summary>
    private void CashExact() => CashDigits = (Math.Round(Total * 100)).ToString("0");
    private Task ConfirmCash() => StartReceipt("DINHEIRO", CashReceived);
    /// <summary>
    /// Non-cash methods pass 0 received; the received-versus-total check below applies only to
    /// "DINHEIRO".
    /// </summary>
    private Task PayPix() => StartReceipt("PIX", 0);
    private Task PayDebit() => StartReceipt("CARTÃO DÉBITO", 0);
    private Task PayCredit() => StartReceipt("CARTÃO CRÉDITO", 0);
    private Task PayOther() => StartReceipt("OUTROS", 0);

    private async Task StartReceipt(string method, decimal received, int? paymentMethodId = null)
    {
        if (CheckoutScaleReading) { await ShowToast("Aguarde a pesagem.", 1800); return; }
        // Also ignored while a fiscal transmission runs or a print question is open, so a new sale
        // cannot start over an unfinished one.
        if (Cart.Count == 0 || SaleSaving || FiscalTransmitBusy || PrintQuestionOpen || CurrentUser is null || !Can("pdv.vender")) return;
        // Cash below the total is rejected silently; the confirm button gives no feedback.
        if (method == "DINHEIRO" && received < Total) return;
        // SaleSaving blocks repeated taps and OpenPayment, and the finally clears it even when the
        // core throws.
        SaleSaving = true;
        try { await StartReceiptCoreAsync(method, received, paymentMethodId); }
        finally { SaleSaving = false; }
    }
    private async Task StartReceiptCoreAsync(string method, decimal received, int? paymentMethodId)
    {
        // Without a store or verified settings the settings screen opens instead of selling.
        if (Store is null || !Settings.Verified) { await SidebarConfiguracoes(); return; }
        // The session is checked again because it may have closed after the payment window opened;
        // if it has, the payment window closes and the cash operations window opens.
        await RefreshCashOperationsAsync();
        if (CurrentCashSession is null)
        {
            PaymentOpen = false;
            await OpenCashOperationsAsync();
            CashOperationMessage = CashOpeningRequirementMessage();
            return;
        }
        if (SaleCustomer?.Blocked ?? false) { await ShowToast("Cliente bloqueado para venda.", 1800); return; }
        // Each check returns an empty string on success. A non-empty message is kept in
        // PaymentError and shown, and the sale stops.
        var creditMessage = await PrepareCreditSaleAsync(method, received, paymentMethodId);
        if (creditMessage.Length > 0) { PaymentError = creditMessage; await ShowToast(creditMessage, 1800); return; }
        // Stops quietly while the credit flow still waits for operator input.
        if (IsAwaitingCreditInput(method, received, paymentMethodId)) return;
        var exchangeMessage = await ValidateExchangeCreditAsync(method, received, paymentMethodId);
        if (exchangeMessage.Length > 0) { PaymentError = exchangeMessage; await ShowToast(exchangeMessage, 1800); return; }
        // The NF-e preflight runs only when the selection policy picks "nfe". Its message stays up
        // longer, 8000 instead of 1800.
        if (FiscalDocumentSelectionPolicy.SelectForSaleCompletion(Settings.Fiscal.SaleDocumentType, SaleCustomer, SaleRequestNfe) == "nfe")
        {
            var nfeMessage = await NfePreflightForCurrentSaleAsync(method, received, paymentMethodId);
            if (nfeMessage.Length > 0) { PaymentError = nfeMessage; await ShowToast(nfeMessage, 8000); return; }
        }
        // salePersisted decides which catch handles a failure: before SaveSaleAsync returns the
        // sale is treated as not made; after that it is treated as saved with follow-up errors.
        var salePersisted = false;
        FenviBex.Models.SaleSnapshot sale;
        try
        {
            // O fechamento da mesa fica reservado durante a gravação: qualquer falha antes
            // da venda ser confirmada desfaz a reserva.
            await PrepareTableClosingAsync();

            // A numeração segue a série do documento selecionado para a venda.
            var saleDocumentType = FiscalDocumentSelectionPolicy.SelectForSaleCompletion(Settings.Fiscal.SaleDocumentType, SaleCustomer, SaleRequestNfe);
            var document = Settings.Fiscal.GetDocument(saleDocumentType);
            SaleNumber = await Store.NextDocumentNumberAsync(document);
            // The snapshot is kept in PrintingSnapshot too, so the second catch can recover it and
            // the printing methods can read it.
            sale = PrintingSnapshot = CaptureSale(method, received, paymentMethodId, document);
            await Store.SaveSaleAsync(sale, CreditSaleMethodId);
            WarnCashFromPreviousDayAsync();
            // Set right after saving, so any later failure is reported as post-save instead of
            // rolled back.
            salePersisted = true;
            TrackCreditSale(sale);
            QueueExchangeCoupons(sale);
            await CompleteTableClosingAfterSaleAsync(sale);
            await PrintCounterProductionAsync();
            await MarkDeliverySettledAsync();
            PendingCount = await Store.PendingCountAsync();
            RequestSynchronizationAsync();
            if (CurrentQuotation is not null) await CompleteCurrentQuotationAsync(sale);
        }
        catch (Exception exception) when (!salePersisted)
        {
            // A failed credit sale is also written to the credit sync log. The table reservation
            // is undone, and a failure while undoing is logged on its own so the original message
            // is still shown.
            if (CreditAmountOf(method, received, paymentMethodId) > 0)
                CreditSyncLog.Write("VENDA A CRÉDITO NÃO GRAVADA · " + exception.Message);
            try { await CancelPreparedTableClosingAsync(); }
            catch (Exception cleanupException) { AppErrorLog.Write(cleanupException, "Cancelamento da reserva de mesa"); }
            // Clears the snapshot so no receipt is built for a sale that was not saved.
            PrintingSnapshot = null;
            await ShowToast("Venda não concluída: " + exception.Message, 1800);
            return;
        }
        catch (Exception exception)
        {
            // A venda já está gravada; qualquer falha na montagem do comprovante, processamento de mesa
            // ou rotinas de contingência não deve ser relatada como se ela não tivesse acontecido.
            sale = PrintingSnapshot!;
            // The error goes to the app log with the six-digit sale number. Its message is added
            // to ProductionWarning with a space after any text already there.
            AppErrorLog.Write(exception, $"Pós-gravação da venda #{sale.SaleNumber:000000}");
            ProductionWarning = (ProductionWarning.Length > 0 ? ProductionWarning + " " : "") + "Venda salva, mas houve falha após a gravação: " + exception.Message;
        }
        ReceiptText = BuildReceipt(sale);
        // Change is recorded only when cash was received. It stays pending until
        // FinishCurrentSaleAsync makes it the last sale's change.
        PendingLastSaleChange = sale.CashReceived > 0 ? new LastSaleChangeInfo(sale.CashReceived, sale.Change, sale.SaleNumber) : null;
        // The warning is shown once and cleared, so it does not repeat after the next sale.
        if (ProductionWarning.Length > 0) { var warning = ProductionWarning; ProductionWarning = ""; await ShowToast(warning, 1800); }
        PaymentOpen = false;
        CashView = false;
        KeyboardOpen = false;
        // NFC-e and NF-e are transmitted by sale id after the fiscal worker is idle and the fiscal
        // lists are reloaded. The sale is finished whether or not authorization succeeded; only an
        // unauthorized result raises a toast.
        if (sale.DocumentType is "nfce" or "nfe")
        {
            FiscalSaleEmissionWaiting = true;
            try
            {
                await WaitForFiscalIdleAsync();
                FiscalSales = await Store.ReadSalesAsync();
                FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
                await TransmitFiscalSaleAsync(sale.Id, "");
            }
            finally { FiscalSaleEmissionWaiting = false; }
            if (!FiscalLastTransmitAuthorized) await ShowToast(FiscalSalesMessage, 1800);
            await FinishCurrentSaleAsync();
        }
        else if (Settings.Receipt.PrintBehavior == "automatic")
        {
            // A print failure is reported, but the sale is still finished because it is already
            // saved.
            try { await PrintSavedNonFiscalAsync(); await ShowToast("Comprovante enviado para a impressora.", 1800); }
            catch (Exception exception) { await ShowToast("Venda salva. Falha de impressão: " + exception.Message, 1800); }
            await FinishCurrentSaleAsync();
        }
        else if (Settings.Receipt.PrintBehavior == "ask")
        {
            // Resposta negativa também encerra o passo: sem o onComplete, o atendimento
            // de mesa ficaria preso na tela de fechamento com o botão de voltar ativo.
            OpenPrintQuestion("Deseja imprimir o comprovante?", $"Venda #{sale.SaleNumber:000000} · {sale.Total:C2}", PrintSavedNonFiscalAsync, onComplete: FinishCurrentSaleAsync);
        }
        else
        {
            await FinishCurrentSaleAsync();
        }
    }

    /// <summary>
    /// Reads PrintingSnapshot, which FinishCurrentSaleAsync sets to null, so it must run before the
    /// sale is finished. AnswerPrintQuestionAsync keeps this order by running the action before the
    /// completion.
    /// </summary>
    private Task PrintSavedNonFiscalAsync() => Printer.ImprimirConferenciaMesaAsync(FiscalReceiptFormatter.BuildNonFiscalStyled(Settings, PrintingSnapshot!), Settings.Receipt.PrinterName, ReceiptPaperWidth(), Settings.Receipt.LogoDataUrl, SyncCancellation.Token);

    private void OpenPrintQuestion(string title, string text, Func<Task> printAction,
        Func<Task>? onComplete = null, Func<Task>? negativeAction = null,
        string positiveText = "Sim, imprimir", string negativeText = "Não",
        bool formatChoice = false)
    {
        // Stores the callbacks until AnswerPrintQuestionAsync runs. StartReceipt refuses new sales
        // while PrintQuestionOpen is true.
        PrintQuestionTitle = title;
        PrintQuestionText = text;
        PrintQuestionAction = printAction;
        PrintQuestionOnComplete = onComplete;
        PrintQuestionNegativeAction = negativeAction;
        PrintQuestionPositiveText = positiveText;
        PrintQuestionNegativeText = negativeText;
        PrintQuestionIsFormatChoice = formatChoice;
        PrintQuestionOpen = true;
    }

    private async Task AnswerPrintQuestionAsync(bool print)
    {
        // The busy flag drops a second answer that arrives while the first one is still running.
        if (PrintQuestionBusy) return;
        PrintQuestionBusy = true;
        // A "no" answer with no negative action only closes the question.
        var action = print ? PrintQuestionAction : PrintQuestionNegativeAction;
        // The completion is captured before the finally clears the field, so it still runs after
        // the state is reset.
        var complete = PrintQuestionOnComplete;
        try
        {
            if (action is not null) await action();
        }
        catch (Exception exception) { await ShowToast("Falha de impressão: " + exception.Message, 1800); }
        finally
        {
            PrintQuestionOpen = false;
            PrintQuestionAction = null;
            PrintQuestionNegativeAction = null;
            PrintQuestionOnComplete = null;
            PrintQuestionIsFormatChoice = false;
            PrintQuestionBusy = false;
            // The completion runs even if printing failed, so the sale or table step always ends.
            if (complete is not null) await complete();
            // Cupons de troca pendentes saem após a escolha terminar
            await FlushExchangeCouponsAsync();
        }
    }

    private async Task FinishCurrentSaleAsync()
    {
        // The snapshot and current sale are cleared first. The change held by
        // StartReceiptCoreAsync then becomes the displayed last-sale change.
        PrintingSnapshot = null;
        ResetCurrentSale(false);
        LastSaleChange = PendingLastSaleChange;
        PendingLastSaleChange = null;
        ClearTableContext();
        // The header number is taken from the non-fiscal series. StartReceiptCoreAsync draws a new
        // number from the chosen document's series when the next sale is saved.
        if (Store is not null) SaleNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nao_fiscal"));
        await FocusSearch(false);
        await FlushExchangeCouponsAsync();
    }
}
