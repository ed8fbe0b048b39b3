/*
 * Drives the point-of-sale screen's quick-customer panel, its quick-payment buttons and the menus
 * that open other screens. The customer panel runs in a fixed order: open and reset, check the
 * typed CPF or CNPJ, then submit. The check tries the known customers first and then a remote CNPJ
 * lookup. Submit saves new or renamed customers locally and links the customer either to the
 * current sale or to a stored fiscal sale, depending on QuickCustomerSaleId. Quick-payment buttons
 * treat a short press as paying with the configured method. Holding a button for five seconds asks
 * for supervisor permission and opens its configuration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Models;
using FenviBex.Sync;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    /// <summary>
    /// With no fiscalSale the panel serves the current sale and closes other floating panels first.
    /// With a fiscalSale, QuickCustomerSaleId records which stored sale the result will be linked
    /// to.
    /// </summary>
    private async Task OpenQuickCustomerAsync(SaleSnapshot? fiscalSale = null)
    {
        if (fiscalSale == null)
        {
            CloseFloatingPanels();
        }

        // Every panel field is reset so nothing from a previous opening carries over.
        QuickCustomerSaleId = fiscalSale?.Id ?? "";
        QuickCustomerDocument = "";
        QuickCustomerName = "";
        QuickCustomerMessage = "";
        QuickCustomerMessageIsError = false;
        QuickCustomerBusy = false;
        QuickCustomerCheckedDocument = "";
        QuickCustomerFound = null;
        QuickCustomerLookup = null;
        QuickCustomerLookupBusy = false;
        // Pre-fills from the customer already on the sale. The registered record with the same
        // cleaned document is used when present, otherwise a clone of the sale's own customer.
        if ((fiscalSale == null ? SaleCustomer : fiscalSale.Customer) is { } customer && !string.IsNullOrWhiteSpace(customer.Document))
        {
            QuickCustomerDocument = customer.Document;
            QuickCustomerName = customer.Name;
            QuickCustomerCheckedDocument = CleanCnpj(customer.Document);
            QuickCustomerFound = FindQuickCustomer(QuickCustomerCheckedDocument) ?? customer.Clone();
            QuickCustomerMessage = "Cliente vinculado a esta venda.";
        }
        // Only reached for a fiscal sale that has no customer yet. The number is zero-padded to
        // six digits, so sale 42 shows as "#000042".
        if (fiscalSale != null && QuickCustomerMessage.Length == 0)
        {
            QuickCustomerMessage = $"Venda #{fiscalSale.SaleNumber:000000}: informe o CPF ou CNPJ do cliente.";
        }
        QuickCustomerOpen = true;
        StateHasChanged();
        await FocusQuickCustomerFieldAsync("quick-customer-doc", true);
    }

    private async Task CustomerQuickFromSaleActionsAsync()
    {
        SaleActionsOpen = false;
        await OpenQuickCustomerAsync();
    }

    /// <summary>
    /// Ignored while a save or link is running. Search focus is restored only when the panel served
    /// the current sale, not a fiscal sale.
    /// </summary>
    private async Task CloseQuickCustomerAsync()
    {
        if (QuickCustomerBusy)
        {
            return;
        }
        QuickCustomerOpen = false;
        var returnToFiscal = QuickCustomerSaleId.Length > 0;
        QuickCustomerSaleId = "";
        if (!returnToFiscal)
        {
            await FocusSearch(false);
        }
    }

    /// <summary>
    /// Once a checked document is edited, the earlier result is discarded. The name is cleared only
    /// when it still equals the auto-filled found or lookup name, so a name the operator typed
    /// survives.
    /// </summary>
    private async Task QuickCustomerDocumentChangedAsync(string value)
    {
        QuickCustomerDocument = value;
        if (!QuickCustomerChecked && QuickCustomerCheckedDocument.Length > 0)
        {
            if (QuickCustomerFound != null && QuickCustomerName == QuickCustomerFound.Name)
            {
                QuickCustomerName = "";
            }
            if (QuickCustomerLookup != null && QuickCustomerName == QuickCustomerLookup.Name)
            {
                QuickCustomerName = "";
            }
            QuickCustomerFound = null;
            QuickCustomerLookup = null;
            QuickCustomerCheckedDocument = "";
        }
        if (!QuickCustomerChecked)
        {
            ShowQuickCustomerMessage("", false);
        }
        // A cleaned length of 14 triggers the check at once and moves focus. An 11-character CPF
        // waits for blur or submit.
        if (!QuickCustomerChecked && CleanCnpj(value).Length == 14)
        {
            await CheckQuickCustomerDocumentAsync(true);
        }
    }

    private void QuickCustomerNameChanged(string value)
    {
        QuickCustomerName = value;
        if (QuickCustomerMessageIsError)
        {
            QuickCustomerMessage = "";
            QuickCustomerMessageIsError = false;
        }
    }

    /// <summary>
    /// On blur, both the 11- and 14-character lengths are checked, but focus stays where the
    /// operator put it.
    /// </summary>
    private async Task QuickCustomerDocumentBlurAsync()
    {
        if (QuickCustomerBusy || QuickCustomerChecked)
        {
            return;
        }
        var length = CleanCnpj(QuickCustomerDocument).Length;
        if (length is 11 or 14)
        {
            await CheckQuickCustomerDocumentAsync(false);
        }
    }

    /// <summary>
    /// Returns true when the document is usable, either as an existing unblocked customer, a lookup
    /// hit or a new registration. It returns false on a validation error, a blocked customer or a
    /// stale lookup.
    /// </summary>
    private async Task<bool> CheckQuickCustomerDocumentAsync(bool moveFocus)
    {
        // Classification uses an uppercase copy keeping only digits and A–Z. Eleven all-digit
        // characters are treated as a CPF. Fourteen characters are treated as a CNPJ, which may
        // contain letters. Any other length gets the generic message.
        var alphanumeric = new string(QuickCustomerDocument.ToUpperInvariant()
            .Where(ch => char.IsDigit(ch) || ch is >= 'A' and <= 'Z')
            .ToArray());
        var document = CleanCnpj(QuickCustomerDocument);
        var message = alphanumeric.Length == 0
            ? "Informe o CPF ou o CNPJ do cliente."
            : alphanumeric.Length == 11 && alphanumeric.All(char.IsDigit)
                ? IsValidCpf(document) ? "" : "CPF inválido. Confira os 11 dígitos."
                : alphanumeric.Length == 14
                    ? IsValidCnpj(document) ? "" : "CNPJ inválido. Use 12 posições alfanuméricas + 2 dígitos verificadores numéricos."
                    : "Informe o CPF com 11 dígitos ou o CNPJ com 14 posições.";
        if (message.Length > 0)
        {
            QuickCustomerFound = null;
            QuickCustomerCheckedDocument = "";
            ShowQuickCustomerMessage(message, true);
            if (moveFocus)
            {
                await FocusQuickCustomerFieldAsync("quick-customer-doc", true);
            }
            return false;
        }

        // The cleaned document is stored as the checked one before searching. Submit later reads
        // it as the document to save.
        QuickCustomerCheckedDocument = document;
        QuickCustomerFound = FindQuickCustomer(document);
        if (QuickCustomerFound != null)
        {
            QuickCustomerName = QuickCustomerFound.Name;
            // A blocked customer still fills the name, but the check fails, so submit cannot link
            // it.
            if (QuickCustomerFound.Blocked)
            {
                ShowQuickCustomerMessage("Cliente bloqueado para venda na retaguarda.", true);
                return false;
            }
            ShowQuickCustomerMessage("Cliente encontrado no cadastro. Confirme para vincular à venda.", false);
            if (moveFocus)
                await FocusQuickCustomerFieldAsync("quick-customer-confirm");
            return true;
        }

        // The remote lookup runs only after the local search fails.
        if (await LookupQuickCustomerCnpjAsync(document))
        {
            ShowQuickCustomerMessage("CNPJ consultado: razão social preenchida. Confira e confirme; endereço e demais dados vão para o cadastro.", false);
            if (moveFocus)
                await FocusQuickCustomerFieldAsync("quick-customer-confirm");
            return true;
        }
        // If the typed document changed while the lookup was awaited, this result is stale. It
        // returns false without overwriting the message shown for the newer input.
        if (CleanCnpj(QuickCustomerDocument) != document)
        {
            return false;
        }

        ShowQuickCustomerMessage("Documento ainda não cadastrado. Digite o nome e confirme: o cliente é cadastrado e vinculado à venda.", false);
        if (moveFocus)
            await FocusQuickCustomerFieldAsync("quick-customer-name", true);
        return true;
    }

    /// <summary>
    /// Queries only documents of exactly 14 digits and only when Settings.Verified is set.
    /// Letter-containing CNPJs and CPFs return false without a request.
    /// </summary>
    private async Task<bool> LookupQuickCustomerCnpjAsync(string document)
    {
        QuickCustomerLookup = null;
        if (document.Length != 14 || !document.All(char.IsDigit) || !Settings.Verified)
        {
            return false;
        }
        QuickCustomerLookupBusy = true;
        ShowQuickCustomerMessage("Consultando o CNPJ...", false);
        // Renders now so "Consultando o CNPJ..." appears while the request is in flight.
        StateHasChanged();
        try
        {
            using var client = new PdvSyncClient(Settings, null);
            var remote = await client.LookupCustomerCnpjAsync(document, SyncCancellation.Token);
            // The response is dropped if the panel was closed or the document edited during the
            // request.
            if (!QuickCustomerOpen || CleanCnpj(QuickCustomerDocument) != document)
            {
                return false;
            }
            QuickCustomerLookup = remote;
            // Preenche a razão social para o operador confirmar.
            if (NormalizeQuickCustomerName(QuickCustomerName).Length < 2)
            {
                QuickCustomerName = NormalizeQuickCustomerName(remote.Name);
            }
            // Succeeds only if a usable name of at least two characters exists after filling. A
            // remote record with a blank name and an empty field gives false.
            return NormalizeQuickCustomerName(QuickCustomerName).Length >= 2;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppErrorLog.Write(ex, "F4 - consulta de CNPJ");
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            QuickCustomerLookupBusy = false;
        }
    }

    /// <summary>
    /// Does nothing while a save or the CNPJ lookup is running.
    /// </summary>
    private async Task SubmitQuickCustomerAsync()
    {
        if (QuickCustomerBusy || QuickCustomerLookupBusy)
        {
            return;
        }
        if (!QuickCustomerChecked)
        {
            // An unchecked document is checked here first. If that check loaded a registered
            // customer or a lookup result, submit stops so the filled-in name is shown instead of
            // being saved in the same step. A new document also needs a name of at least two
            // characters before continuing.
            if (!await CheckQuickCustomerDocumentAsync(true) || QuickCustomerFound != null || QuickCustomerLookup != null ||
                NormalizeQuickCustomerName(QuickCustomerName).Length < 2)
            {
                return;
            }
        }
        if (QuickCustomerFound is { Blocked: true })
        {
            ShowQuickCustomerMessage("Cliente bloqueado para venda na retaguarda.", true);
            return;
        }
        var name = NormalizeQuickCustomerName(QuickCustomerName);
        if (name.Length < 2)
        {
            ShowQuickCustomerMessage(QuickCustomerCompany ? "Informe a razão social." : "Informe o nome do cliente.", true);
            await FocusQuickCustomerFieldAsync("quick-customer-name", true);
            return;
        }
        var document = QuickCustomerCheckedDocument;
        var existing = QuickCustomerFound;
        CustomerData customer;
        bool save;
        // An existing customer is saved again only when its normalized stored name differs from
        // the entered one. Otherwise it is linked unchanged.
        if (existing != null)
        {
            customer = existing.Clone();
            save = !string.Equals(NormalizeQuickCustomerName(customer.Name), name, StringComparison.Ordinal);
            if (save)
            {
                customer.Name = name;
            }
        }
        else
        {
            customer = new CustomerData
            {
                Type = document.Length == 14 ? "cnpj" : "cpf",
                Document = document,
                Name = name,
                IndIEDest = "9"
            };
            // Lookup data is copied only for 14-character documents, since the lookup only ever
            // runs for CNPJs.
            if (document.Length == 14 && QuickCustomerLookup is { } remote)
            {
                FillFromCnpjLookup(customer, remote);
            }
            save = true;
        }
        if (save)
        {
            // QuickCustomerBusy is reset in finally, so a throwing save cannot leave the panel
            // locked.
            QuickCustomerBusy = true;
            StateHasChanged();
            string error;
            try
            {
                error = await SaveCustomerLocallyAsync(customer);
            }
            finally
            {
                QuickCustomerBusy = false;
            }
            // A non-empty string from SaveCustomerLocallyAsync is an error. It is shown and the
            // panel stays open with nothing linked.
            if (error.Length > 0)
            {
                ShowQuickCustomerMessage(error, true);
                return;
            }
        }
        if (QuickCustomerSaleId.Length > 0)
        {
            // The second argument reports "created" only for a newly saved record, not for a
            // renamed existing one.
            await LinkQuickCustomerToFiscalSaleAsync(customer, save && QuickCustomerFound == null);
            return;
        }
        // For the current sale the customer is stored as a clone and SaleRequestNfe is reset.
        SaleCustomer = customer.Clone();
        SaleRequestNfe = false;
        QuickCustomerOpen = false;
        await ShowToast(save && QuickCustomerFound == null ? $"Cliente cadastrado e vinculado: {customer.Name}" : $"Cliente vinculado: {customer.Name}", 1800);
        await FocusSearch(false);
    }

    /// <summary>
    /// Links the customer to a stored sale through Store. When Store is null it returns with the
    /// panel still open.
    /// </summary>
    private async Task LinkQuickCustomerToFiscalSaleAsync(CustomerData customer, bool created)
    {
        if (Store == null)
        {
            return;
        }
        var saleId = QuickCustomerSaleId;
        var saleBeforeLink = FiscalSales.FirstOrDefault(x => x.Id == saleId);
        // NF-e stays requested only if the sale already requested it and the policy counts this
        // customer as a company.
        var requestNfe = FiscalSaleRequestsNfe(saleBeforeLink) && FiscalDocumentSelectionPolicy.IsCompanyCustomer(customer);
        QuickCustomerBusy = true;
        StateHasChanged();
        try
        {
            await Store.UpdateSaleRecipientAsync(saleId, customer, requestNfe);
        }
        catch (Exception ex)
        {
            ShowQuickCustomerMessage(ex.Message, true);
            return;
        }
        finally
        {
            QuickCustomerBusy = false;
        }

        QuickCustomerOpen = false;
        QuickCustomerSaleId = "";
        // After a successful update the per-sale NF-e choice is recorded and the sale list is
        // reloaded. The message is then built from the reloaded sale, with no number shown if the
        // sale is no longer in the list.
        FiscalNfeChoices[saleId] = requestNfe;
        FiscalSales = await Store.ReadSalesAsync();
        var sale = FiscalSales.FirstOrDefault(x => x.Id == saleId);
        var numberText = sale == null ? "" : $" #{sale.SaleNumber:000000}";
        FiscalSalesMessage = $"Venda{numberText}: cliente {customer.Name} {(created ? "cadastrado e vinculado" : "vinculado")}. " +
                             (FiscalTransmissionType(sale) == "nfe"
                                 ? "Será transmitida como NF-e modelo 55."
                                 : "Segue como NFC-e.");
    }

    /// <summary>
    /// Matches on the cleaned document and returns a clone of the first hit instead of the list
    /// entry.
    /// </summary>
    private CustomerData? FindQuickCustomer(string document) =>
        KnownCustomers.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Document) && CleanCnpj(c.Document) == document)?.Clone();

    /// <summary>
    /// Splits on any whitespace, drops empty pieces and rejoins them with single spaces. For
    /// example "  Ana   Maria " becomes "Ana Maria" and null becomes "".
    /// </summary>
    private static string NormalizeQuickCustomerName(string? value) =>
        string.Join(' ', (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private void ShowQuickCustomerMessage(string message, bool error)
    {
        QuickCustomerMessage = message;
        QuickCustomerMessageIsError = error;
    }

    /// <summary>
    /// Focus runs in the browser after a 40 ms timeout so the element rendered by the preceding
    /// StateHasChanged exists. With select set, the field's text is also selected. Errors from the
    /// JS call are ignored and only the focus is lost.
    /// </summary>
    private async Task FocusQuickCustomerFieldAsync(string id, bool select = false)
    {
        var script = "setTimeout(()=>{const e=document.getElementById('" + id + "');if(e){e.focus();" + (select ? "if(e.select)e.select();" : "") + "}},40)";
        try
        {
            await JS.InvokeVoidAsync("eval", script);
        }
        catch
        {
        }
    }

    /// <summary>
    /// All available payment methods, sorted by name, offered in the configuration dialog.
    /// </summary>
    private IReadOnlyList<QuickPaymentChoice> QuickPaymentChoices =>
        AvailablePaymentMethods
            .Select(item => new QuickPaymentChoice(item.Id, item.Name))
            .OrderBy(item => item.Name)
            .ToList();

    /// <summary>
    /// Each of these reads the slot or button at the position being configured. When no slot
    /// matches they fall back to "", 0 or false.
    /// </summary>
    private string QuickPaymentConfigurationLabel =>
        QuickPaymentSlots.FirstOrDefault(item => item.Position == QuickPaymentConfigurationPosition)?.Label ?? "";

    private long QuickPaymentConfigurationMethodId =>
        QuickPaymentSlots.FirstOrDefault(item => item.Position == QuickPaymentConfigurationPosition)?.PaymentMethodId ?? 0;

    private string QuickPaymentConfigurationShortcut =>
        QuickPaymentButtons.FirstOrDefault(item => item.Position == QuickPaymentConfigurationPosition)?.Shortcut ?? "";

    private bool QuickPaymentConfigurationConfirm =>
        QuickPaymentSlots.FirstOrDefault(item => item.Position == QuickPaymentConfigurationPosition)?.ConfirmBeforeFinish == true;

    private bool QuickPaymentConfirmOpen => QuickPaymentConfirmPosition > 0;

    /// <summary>
    /// A new shortcut cannot reuse another button's shortcut or a reserved one. The button being
    /// edited is excluded so it may keep its own.
    /// </summary>
    private IReadOnlyList<string> QuickPaymentBlockedShortcuts =>
        QuickPaymentButtons
            .Where(item => item.Position != QuickPaymentConfigurationPosition && item.Shortcut.Length > 0)
            .Select(item => item.Shortcut)
            .Concat(PdvShortcuts.Reserved)
            .ToList();

    private async Task LoadQuickPaymentPreferencesAsync()
    {
        var slots = await QuickPaymentStorage.LoadAsync(Settings.TerminalId);
        QuickPaymentSlots = slots.ToList();
    }

    /// <summary>
    /// When no slots are stored and payment methods exist, default slots are created and persisted
    /// once. The slots are then resolved against the currently available methods into buttons.
    /// </summary>
    private async Task ResolveQuickPaymentButtonsAsync()
    {
        var methods = AvailablePaymentMethods
            .Select(item => new LocalPaymentMethod(item.Id, item.Name, item.FiscalCode, "pagamento"))
            .ToList();
        if (QuickPaymentSlots.Count == 0 && methods.Count > 0)
        {
            QuickPaymentSlots = QuickPaymentPreferenceStore.CreateDefaults(methods).ToList();
            if (QuickPaymentSlots.Count > 0)
            {
                await QuickPaymentStorage.SaveAsync(Settings.TerminalId, QuickPaymentSlots);
            }
        }
        QuickPaymentButtons = QuickPaymentPreferenceStore.Resolve(QuickPaymentSlots, methods, 4);
    }

    /// <summary>
    /// Starts the long-press timer without awaiting it. Any earlier hold is cancelled first, so
    /// only one timer runs at a time.
    /// </summary>
    private Task BeginQuickPaymentHoldAsync(int position)
    {
        CancelQuickPaymentHold();
        QuickPaymentHoldPosition = position;
        QuickPaymentHoldCompleted = false;
        QuickPaymentHoldCancellation = new CancellationTokenSource();
        _ = CompleteQuickPaymentHoldAsync(position, QuickPaymentHoldCancellation.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// After five uninterrupted seconds on the same position, the hold is marked complete.
    /// Supervisor permission for "pdv.configuracoes" is then requested through InvokeAsync on the
    /// component's dispatcher, and the configuration opens once it is granted.
    /// </summary>
    private async Task CompleteQuickPaymentHoldAsync(int position, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            if (cancellationToken.IsCancellationRequested || QuickPaymentHoldPosition != position)
            {
                return;
            }
            QuickPaymentHoldCompleted = true;
            await InvokeAsync(() => RequestSupervisorPermissionAsync("pdv.configuracoes",
                $"Configurar pagamento rápido {position}", _ => OpenQuickPaymentConfigurationAsync(position)));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A release after a completed hold does nothing more. A release before five seconds counts as
    /// a tap and pays.
    /// </summary>
    private async Task EndQuickPaymentPressAsync(int position)
    {
        var held = QuickPaymentHoldCompleted && QuickPaymentHoldPosition == position;
        CancelQuickPaymentHold();
        if (held)
        {
            return;
        }
        await ExecuteQuickPaymentAsync(position);
    }

    /// <summary>
    /// Cancels only the hold belonging to this position, so a stray event from another button does
    /// not stop it.
    /// </summary>
    private Task CancelQuickPaymentPressAsync(int position)
    {
        if (QuickPaymentHoldPosition == position)
        {
            CancelQuickPaymentHold();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The token source is cancelled, which ends the pending delay, then disposed. All hold state
    /// returns to idle.
    /// </summary>
    private void CancelQuickPaymentHold()
    {
        QuickPaymentHoldCancellation?.Cancel();
        QuickPaymentHoldCancellation?.Dispose();
        QuickPaymentHoldCancellation = null;
        QuickPaymentHoldPosition = 0;
        QuickPaymentHoldCompleted = false;
    }

    private Task ExecuteQuickPaymentAsync(int position) => ExecuteQuickPaymentCoreAsync(position, false);

    /// <summary>
    /// The checks run in order: not already saving, cart not empty, button configured, and method
    /// still available. Each failure shows a toast and stops.
    /// </summary>
    private async Task ExecuteQuickPaymentCoreAsync(int position, bool confirmed)
    {
        if (SaleSaving)
        {
            return;
        }
        if (Cart.Count == 0)
        {
            await ShowToast("Adicione produtos antes de receber.", 1800);
            return;
        }
        var button = QuickPaymentButtons.FirstOrDefault(item => item.Position == position);
        if (button?.PaymentMethod == null)
        {
            await ShowToast("Configure esta forma de pagamento com um toque longo.", 1800);
            return;
        }
        var option = AvailablePaymentMethods.FirstOrDefault(item => item.Id == button.PaymentMethod.Id);
        if (option == null)
        {
            await ShowToast("A forma configurada não está mais disponível.", 1800);
            return;
        }
        // Buttons marked ConfirmBeforeFinish first open a confirmation. After the render the code
        // waits 40 ms before focusing the confirm control, and a focus failure is ignored.
        // ConfirmQuickPaymentAsync re-enters with confirmed set to true.
        if (button.ConfirmBeforeFinish && !confirmed)
        {
            QuickPaymentConfirmPosition = position;
            QuickPaymentConfirmLabel = button.Label;
            StateHasChanged();
            await Task.Delay(40);
            try
            {
                await QuickPaymentConfirmRef.FocusAsync();
            }
            catch
            {
            }
            return;
        }
        // A delivery close, when one applies, takes over the payment.
        if (await TryOpenDeliveryCloseAsync(option.Name))
        {
            return;
        }
        PaymentEntries.Clear();
        // Fiscal code "01" opens the change dialog, but only when a cash session is open and no
        // scale reading is in progress. Otherwise the receipt starts with Total as the amount for
        // "01" and 0 for every other method.
        if (option.FiscalCode == "01" && CurrentCashSession != null && !CheckoutScaleReading)
        {
            await OpenCashChangeAsync(option.Name.ToUpperInvariant(), option.Id);
            return;
        }
        await StartReceipt(option.Name.ToUpperInvariant(), option.FiscalCode == "01" ? Total : 0, option.Id);
    }

    /// <summary>
    /// The position is read and cleared before executing, so the dialog closes and a second confirm
    /// has no position left to run.
    /// </summary>
    private async Task ConfirmQuickPaymentAsync()
    {
        var position = QuickPaymentConfirmPosition;
        QuickPaymentConfirmPosition = 0;
        if (position > 0)
        {
            await ExecuteQuickPaymentCoreAsync(position, true);
        }
    }

    private async Task CancelQuickPaymentConfirmAsync()
    {
        QuickPaymentConfirmPosition = 0;
        await FocusSearch(false);
    }

    private async Task QuickPaymentConfirmKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            await CancelQuickPaymentConfirmAsync();
        }
    }

    private Task OpenQuickPaymentConfigurationAsync(int position)
    {
        QuickPaymentConfigurationPosition = position;
        QuickPaymentConfigurationOpen = true;
        return Task.CompletedTask;
    }

    private Task CloseQuickPaymentConfigurationAsync()
    {
        QuickPaymentConfigurationOpen = false;
        QuickPaymentConfigurationPosition = 0;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The chosen method must still be available. The shortcut is trimmed, uppercased and compared
    /// case-insensitively against the blocked list.
    /// </summary>
    private async Task SaveQuickPaymentConfigurationAsync(QuickPaymentConfigurationResult result)
    {
        if (!AvailablePaymentMethods.Any(item => item.Id == result.PaymentMethodId))
        {
            await ShowToast("A forma de pagamento selecionada não está disponível.", 1800);
            return;
        }
        var shortcut = (result.Shortcut ?? "").Trim().ToUpperInvariant();
        if (shortcut.Length > 0 && QuickPaymentBlockedShortcuts.Contains(shortcut, StringComparer.OrdinalIgnoreCase))
        {
            await ShowToast($"O atalho {shortcut} já está em uso.", 1800);
            return;
        }
        var replacement = new QuickPaymentSlot(
            result.Position,
            QuickPaymentPreferenceStore.NormalizeLabel(result.Label),
            result.PaymentMethodId,
            shortcut,
            result.ConfirmBeforeFinish);
        // The slot at this position is replaced, or added if none existed.
        var candidateSlots = QuickPaymentSlots
            .Where(item => item.Position != result.Position)
            .Append(replacement)
            .ToList();
        try
        {
            // Storage is written before the in-memory slots change. A failed save leaves the
            // current buttons as they were.
            await QuickPaymentStorage.SaveAsync(Settings.TerminalId, candidateSlots);
            QuickPaymentSlots = candidateSlots;
            await ResolveQuickPaymentButtonsAsync();
            await CloseQuickPaymentConfigurationAsync();
            await ShowToast("Pagamento rápido configurado.", 1800);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Configuração do pagamento rápido");
            await ShowToast("Não foi possível salvar a configuração do botão.", 1800);
        }
    }

    /// <summary>
    /// Each menu and sale-action handler below clears its menu's open flag before opening the
    /// target, so the menu does not stay on top of it. Closing a menu without choosing returns
    /// focus to search.
    /// </summary>
    private void OpenOperationsMenu()
    {
        OperationsMenuOpen = true;
    }

    private async Task CloseOperationsMenuAsync()
    {
        OperationsMenuOpen = false;
        await FocusSearch(false);
    }

    private async Task LogoutFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await LogoutOperatorAsync();
    }

    private async Task ProductsFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await SidebarProdutos();
    }

    private async Task FiscalFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await OpenFiscalSalesAsync();
    }

    private async Task CashOperationsFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await RequestOpenCashOperationsAsync();
    }

    private async Task ReportsFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await SidebarRelatorios();
    }

    private async Task SettingsFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await SidebarConfiguracoes();
    }

    private void OpenSaleActions()
    {
        SaleActionsOpen = true;
    }

    private async Task CloseSaleActionsAsync()
    {
        SaleActionsOpen = false;
        await FocusSearch(false);
    }

    private void ConsultFromSaleActions()
    {
        SaleActionsOpen = false;
        OpenConsult();
    }

    private void DiscountFromSaleActions()
    {
        SaleActionsOpen = false;
        OpenDiscount();
    }

    private void SuspendFromSaleActions()
    {
        SaleActionsOpen = false;
        OpenSuspend();
    }

    private void CustomerFromSaleActions()
    {
        SaleActionsOpen = false;
        OpenCustomer();
    }

    private async Task NoteFromSaleActionsAsync()
    {
        SaleActionsOpen = false;
        await OpenSaleNoteAsync();
    }
}
