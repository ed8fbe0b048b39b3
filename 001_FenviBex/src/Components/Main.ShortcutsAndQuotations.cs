/*
 * Routes sale-screen keys to actions, prints a shortcut sheet and runs the quotation workflow from
 * listing through conversion into a sale. Function keys try the configured quick-payment buttons
 * first and then a fixed key map. Ctrl shortcuts are ignored while logged out, while a modal is
 * open or while an exchange is open. A quotation is reserved with BeginConversionAsync, loaded
 * into the cart and stored in CurrentQuotation; CompleteCurrentQuotationAsync finishes it after
 * the sale. ReconcileCompletedQuotationSalesAsync, run on every load, finishes conversions that
 * were left in Converting. Most outcomes go to the shared QuotationMessage, which
 * LoadQuotationsAsync resets to empty on a successful load.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FenviBex;
using FenviBex.Components;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Quotations;
using FenviBex.Sync;
using FenviBex.Tables;

namespace FenviBex.Components;

// Atalhos de teclado da venda, orçamentos, inicialização do PDV e aviso de falha da balança.
public partial class Main
{
    #region Atalhos de teclado

    /// <summary>
    /// Returns false for keys that are not function keys so the caller can handle them. A
    /// quick-payment button bound to a key matches case-insensitively and wins over the fixed
    /// cases, so a button set to F8 would take that key's place. Keys listed in the switch return
    /// true even when their guard blocks the action, so the key is consumed either way.
    /// </summary>
    private async Task<bool> TryRunSaleShortcutAsync(string key)
    {
        if (!PdvShortcuts.IsFunctionKey(key))
        {
            return false;
        }

        var quickPayment = QuickPaymentButtons.FirstOrDefault(item =>
            string.Equals(item.Shortcut, key, StringComparison.OrdinalIgnoreCase));
        if (quickPayment is not null)
        {
            await ExecuteQuickPaymentAsync(quickPayment.Position);
            return true;
        }

        switch (key)
        {
            case "F8":
                // Payment opens only when the cart has items and a cash session is open; otherwise
                // F8 does nothing.
                if (Cart.Count > 0 && CurrentCashSession != null)
                {
                    await OpenPayment();
                }
                return true;
            case "F9":
                await RequestSaleCancel();
                return true;
            case "F1":
                await PrintShortcutListAsync();
                return true;
            case "F4":
                // F4, F10 and F12 act only on the sale screen and only while no exchange is open.
                if (SaleScreenShortcutAvailable && !ExchangeOpen)
                {
                    await OpenQuickCustomerAsync(null);
                }
                return true;
            case "F10":
                if (SaleScreenShortcutAvailable && !ExchangeOpen)
                {
                    await RequestCashShortcutAsync("check");
                }
                return true;
            case "F12":
                if (SaleScreenShortcutAvailable && !ExchangeOpen)
                {
                    await OpenFiscalSalesAsync();
                }
                return true;
            // Any other function key returns false here, including F2, unless a quick-payment
            // button is bound to it.
            default:
                return false;
        }
    }

    /// <summary>
    /// Ctrl+letter dispatch. It rejects the key outright when logged out, when any modal is open or
    /// during an exchange.
    /// </summary>
    private async Task<bool> TryRunCtrlShortcutAsync(string key)
    {
        if (!IsAuthenticated || AnyModalOpen() || ExchangeOpen)
        {
            return false;
        }

        // Discount is checked before SaleScreenShortcutAvailable, so Ctrl+D works even where the
        // other letters are refused.
        if (key is "d" or "D")
        {
            OpenDiscount();
            return true;
        }

        if (!SaleScreenShortcutAvailable)
        {
            return false;
        }

        if (key is "a" or "A")
        {
            // Ctrl+A opens the sale note only while the search box is empty; with text present it
            // returns false and the key passes back to the caller.
            if (!string.IsNullOrEmpty(SearchText))
            {
                return false;
            }
            await OpenSaleNoteAsync();
            return true;
        }

        // The remaining letters are compared upper-cased, so "r" and "R" both start a withdrawal.
        switch (key.ToUpperInvariant())
        {
            case "I":
                await OpenCartItemSearchAsync();
                return true;
            case "R":
                await RequestCashShortcutAsync("withdrawal");
                return true;
            case "S":
                await RequestCashShortcutAsync("supply");
                return true;
            case "T":
                await RequestOpenExchangeAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The cash check runs through supervisor permission, and the authorizing user is handed to
    /// OpenCashCheckAsync. Every other action uses RequestPermissionAsync. Both paths open the cash
    /// operations screen before starting the specific action.
    /// </summary>
    private Task RequestCashShortcutAsync(string action)
    {
        if (action == "check")
        {
            return RequestSupervisorPermissionAsync("pdv.caixa.conferir", "Exibição e conferência dos valores do caixa",
                async (PdvUser authorizer) =>
                {
                    await OpenCashOperationsAsync();
                    await OpenCashCheckAsync(authorizer);
                });
        }

        // Example: "withdrawal" maps to "pdv.caixa.sangria" and "Sangria de caixa". An action not
        // listed here falls back to the general "pdv.caixa.operacoes" permission.
        var permission = action switch
        {
            "withdrawal" => "pdv.caixa.sangria",
            "supply" => "pdv.caixa.suprimento",
            "close" => "pdv.caixa.fechar",
            _ => "pdv.caixa.operacoes"
        };
        var description = action switch
        {
            "withdrawal" => "Sangria de caixa",
            "supply" => "Suprimento de caixa",
            "close" => "Fechamento de caixa",
            _ => "Operações do caixa"
        };
        return RequestPermissionAsync(permission, description, async () =>
        {
            await OpenCashOperationsAsync();
            await OpenCashActionCoreAsync(action);
        });
    }

    /// <summary>
    /// Builds a text sheet using [[TAG]] formatting markers and sends it to the receipt printer.
    /// Any failure is logged and shown as a toast instead of propagating.
    /// </summary>
    private async Task PrintShortcutListAsync()
    {
        try
        {
            // Worked widths: 58 mm paper gives 32 characters, so columnWidth is 21 and labelWidth
            // is 14. Other widths give 48, 32 and 25.
            var width = ReceiptPaperWidth() == 58 ? 32 : 48;
            var columnWidth = width * 2 / 3;
            var labelWidth = columnWidth - 7;
            var rule = new string('-', width);
            var output = new StringBuilder();

            void Section(string title)
            {
                output.AppendLine("[[NORMAL]][[LEFT]]" + rule);
                output.AppendLine("[[NORMAL]][[LEFT]][[BOLD]]" + title);
            }

            void Entry(string shortcut, string label)
            {
                // Shortcuts are padded to 7 columns and labels are cut to labelWidth, so each
                // entry fits in two thirds of the line.
                var text = label.Length > labelWidth ? label.Substring(0, labelWidth) : label;
                output.AppendLine("[[NORMAL]][[LEFT]]" + shortcut.PadRight(7) + text);
            }

            output.AppendLine("[[LOGO:]]");
            output.AppendLine("[[NORMAL]][[CENTER]] ");
            var companyName = string.IsNullOrWhiteSpace(Settings.Company.TradeName)
                ? Settings.Company.LegalName
                : Settings.Company.TradeName;
            if (!string.IsNullOrWhiteSpace(companyName))
            {
                output.AppendLine("[[CENTER]][[BOLD]]" + companyName.Trim().ToUpperInvariant());
            }
            output.AppendLine("[[NORMAL]][[LEFT]]" + rule);
            output.AppendLine("[[NORMAL]][[CENTER]][[BOLD]][[DOUBLE]]ATALHOS DO PDV");
            output.AppendLine("[[NORMAL]][[CENTER]]CAIXA " + Settings.TerminalNumber + "   " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));

            Section("TECLAS DE FUNÇÃO");
            Entry("F1", "Imprimir lista");
            Entry("F2", "Finalizar");
            // Lists the available quick-payment buttons that have a shortcut, plus F4. They are
            // sorted by the number after the first character, so F10 follows F9 instead of F1. If
            // that tail is not a number, int.Parse throws and the catch below ends the print.
            var functionKeys = QuickPaymentButtons
                .Where(item => item.Shortcut.Length > 0 && item.IsAvailable)
                .Select(item => (item.Shortcut, item.Label))
                .Append(("F4", "Cliente rápido"))
                .OrderBy(item => int.Parse(item.Item1.Substring(1)));
            foreach (var (shortcut, label) in functionKeys)
            {
                Entry(shortcut, label);
            }
            Entry("F8", "Recebimento");
            Entry("F9", "Cancelar venda");
            Entry("F10", "Valores caixa");
            Entry("F12", "Emissão fiscal");

            Section("CTRL + LETRA");
            Entry("Ctrl+C", "Cliente");
            Entry("Ctrl+A", "Obs. na nota");
            Entry("Ctrl+D", "Desconto");
            Entry("Ctrl+I", "Cancelar item");
            Entry("Ctrl+R", "Sangria");
            Entry("Ctrl+S", "Suprimento");
            Entry("Ctrl+T", "Troca");
            Entry("Ctrl+X", "Fechar caixa");

            Section("OUTRAS TECLAS");
            Entry("Espaço", "Consulta preço");
            Entry("Enter", "Quantidade");
            Entry("Esc", "Fechar janela");

            output.AppendLine("[[NORMAL]][[LEFT]]" + rule);
            // This footnote says those keys only act while the code field is empty.
            output.AppendLine("[[NORMAL]][[CENTER]]Ctrl+A, Ctrl+C, Ctrl+X, Espaço");
            output.AppendLine("[[NORMAL]][[CENTER]]e Enter: com o código vazio.");

            // The conference-print routine takes the paper width and logo; SyncCancellation
            // cancels the job when the sync token is cancelled.
            await Printer.ImprimirConferenciaMesaAsync(output.ToString(), Settings.Receipt.PrinterName, ReceiptPaperWidth(),
                Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
            await ShowToast("Lista de atalhos enviada para impressão.", 1800);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Impressão dos atalhos");
            await ShowToast("Não foi possível imprimir os atalhos: " + ex.Message, 1800);
        }
    }

    private void DisposeQuickPaymentUi()
    {
        // Teardown only cancels any pending quick-payment hold.
        CancelQuickPaymentHold();
    }

    #endregion

    #region Orçamentos

    /// <summary>
    /// Each call builds a new repository over the tables database "pdvcontrolplus_mesas".
    /// </summary>
    private IQuotationRepository CreateQuotationRepository() =>
        new MariaDbQuotationRepository(new TableDatabaseConnectionFactory(Settings.Tables, "pdvcontrolplus_mesas"));

    /// <summary>
    /// Runs in this order: apply the schema migration, reconcile completed sales, choose the
    /// filter, list, then push the mirror. The filter is the argument if given, otherwise the last
    /// one used, otherwise the branch defaults. The chosen filter is remembered for the next
    /// reload.
    /// </summary>
    private async Task LoadQuotationsAsync(QuotationFilter? filter = null)
    {
        try
        {
            var factory = new TableDatabaseConnectionFactory(Settings.Tables, "pdvcontrolplus_mesas");
            await new QuotationSchemaMigrator(factory).ApplyAsync(SyncCancellation.Token);
            var repository = CreateQuotationRepository();
            await ReconcileCompletedQuotationSalesAsync(repository);
            var filterState = filter ?? QuotationFilterState ?? QuotationDefaults.Filter(Settings.BranchId);
            QuotationFilterState = filterState;
            // The listing always runs with this terminal's BranchId. The `with` copy leaves the
            // remembered filter unchanged.
            Quotations = await repository.ListAsync(filterState with { BranchId = Settings.BranchId }, SyncCancellation.Token);
            QuotationMessage = "";
            // The mirror push runs only on a verified terminal. A push failure keeps the loaded
            // list and only changes the message.
            if (Settings.Verified)
            {
                try
                {
                    using var client = new PdvSyncClient(Settings, null);
                    await new QuotationMirrorSync(factory, repository, client).PushPendingAsync(SyncCancellation.Token);
                }
                catch (Exception ex)
                {
                    QuotationMessage = "Orçamentos carregados; espelho aguardando conexão: " + ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            QuotationMessage = "Orçamentos indisponíveis: " + ex.Message;
            // If migration, reconciliation or listing fails, the list is emptied instead of
            // showing stale rows.
            Quotations = Array.Empty<Quotation>();
        }
    }

    /// <summary>
    /// Scans every local sale that is not cancelled and is linked to a quotation. A quotation
    /// already Converted to that same sale is skipped. Only one still in Converting is completed
    /// with that sale's id and number; other statuses are left alone. Nothing happens without a
    /// local store.
    /// </summary>
    private async Task ReconcileCompletedQuotationSalesAsync(IQuotationRepository repository)
    {
        if (Store == null)
        {
            return;
        }

        var sales = await Store.ReadSalesAsync();
        foreach (var sale in sales.Where(s => s.Status != "cancelada" && !string.IsNullOrWhiteSpace(s.QuotationId)))
        {
            var quotation = await repository.GetAsync(sale.QuotationId, SyncCancellation.Token);
            if (quotation is null)
            {
                continue;
            }
            if (quotation.Status == QuotationStatus.Converted && quotation.ConvertedSaleId == sale.Id)
            {
                continue;
            }
            if (quotation.Status == QuotationStatus.Converting)
            {
                await repository.CompleteConversionAsync(quotation.Id, Guid.NewGuid().ToString(), Settings.TerminalId,
                    sale.Id, sale.SaleNumber, SyncCancellation.Token);
            }
        }
    }

    private Task NewQuotationAsync()
    {
        // A null EditingQuotation tells the editor it is creating a new quotation.
        EditingQuotation = null;
        QuotationEditorOpen = true;
        QuotationMessage = "";
        return Task.CompletedTask;
    }

    private Task EditQuotationAsync(Quotation q)
    {
        EditingQuotation = q;
        QuotationEditorOpen = true;
        QuotationMessage = "";
        return Task.CompletedTask;
    }

    private async Task SaveQuotationAsync(Quotation q)
    {
        try
        {
            // Each save call sends a new GUID string along with the quotation.
            var result = await CreateQuotationRepository().SaveAsync(q, Guid.NewGuid().ToString(), SyncCancellation.Token);
            if (!result.Success)
            {
                // On failure the editor stays open and the repository's code is shown.
                QuotationMessage = "Não foi possível salvar: " + result.Code;
                return;
            }
            QuotationEditorOpen = false;
            EditingQuotation = null;
            // The reload clears QuotationMessage, so the success text must be set after it.
            await LoadQuotationsAsync(null);
            var saved = result.Value;
            // The number is padded to six digits, so 42 is shown as "000042". Drafts get the "
            // como rascunho" suffix and no print offer.
            QuotationMessage = saved is not null
                ? $"Orçamento nº {saved.Number:000000} salvo{(saved.Status == QuotationStatus.Draft ? " como rascunho" : "")}."
                : "Orçamento salvo.";
            if (saved is not null && saved.Status != QuotationStatus.Draft)
            {
                await OfferQuotationPrintAsync(saved);
            }
        }
        catch (Exception ex)
        {
            QuotationMessage = "Não foi possível salvar: " + ex.Message;
        }
    }

    private async Task OfferQuotationPrintAsync(Quotation q)
    {
        // In automatic mode the quotation prints at once, and a print failure only produces a
        // toast. Any other mode asks the user first.
        if (Settings.Receipt.PrintBehavior == "automatic")
        {
            try
            {
                await PrintQuotationAsync(q);
                await ShowToast("Orçamento enviado para a impressora.", 1800);
            }
            catch (Exception ex)
            {
                await ShowToast("Orçamento salvo. Falha de impressão: " + ex.Message, 1800);
            }
            return;
        }

        OpenPrintQuestion($"Orçamento nº {q.Number:000000} salvo",
            q.CustomerName + " · " + q.Total.ToString("C", CultureInfo.GetCultureInfo("pt-BR")) + ". Deseja imprimir?",
            () => PrintQuotationAsync(q), null, null, QuotationPrintLabel, "Não", false);
    }

    private void OpenQuotationCustomer(CustomerData? existing)
    {
        CloseFloatingPanels();
        // QuotationCustomerMode marks the shared customer dialog as editing the quotation's
        // customer instead of the sale's.
        QuotationCustomerMode = true;
        // A clone is edited, so the caller's customer changes only through
        // FinishQuotationCustomer. A new customer starts as CPF with IndIEDest "9".
        Customer = existing?.Clone() ?? new CustomerData { Type = "cpf", IndIEDest = "9" };
        // The extra fields start expanded only for an existing customer that is a CNPJ or already
        // has an address.
        CustomerExtraExpanded = existing != null && (Customer.Type == "cnpj" || HasCustomerAddress(Customer));
        CustomerError = "";
        CustomerSearch = "";
        CepStatus = "";
        CustomerOpen = true;
        RequestFocus(FocusTarget.Customer);
    }

    private void FinishQuotationCustomer(CustomerData saved)
    {
        QuotationCustomerMode = false;
        CustomerOpen = false;
        QuotationCustomerResult = saved;
        // The counter changes on every finish, so a consumer can tell a new result from an earlier
        // one.
        QuotationCustomerVersion++;
    }

    private Task CloseQuotationEditorAsync()
    {
        QuotationEditorOpen = false;
        EditingQuotation = null;
        return Task.CompletedTask;
    }

    private async Task QuotationActionAsync(Quotation q)
    {
        // A quotation can only be loaded into an empty cart.
        if (Cart.Count > 0)
        {
            QuotationMessage = "Limpe ou conclua o carrinho atual antes de trazer o orçamento.";
            return;
        }

        // Reserves the quotation at its current revision for 30 minutes, recording the current
        // user (0 and an empty name when none is logged in) and the terminal.
        var reservation = await CreateQuotationRepository().BeginConversionAsync(q.Id, q.Revision, Guid.NewGuid().ToString(),
            CurrentUser?.Id ?? 0L, CurrentUser?.Name ?? "", Settings.TerminalId, TimeSpan.FromMinutes(30), SyncCancellation.Token);
        if (!reservation.Success)
        {
            QuotationMessage = "Não foi possível reservar: " + reservation.Code;
            return;
        }

        foreach (var item in q.Items)
        {
            var catalogProduct = Products.FirstOrDefault(p => p.Id == item.ProductId);
            if (catalogProduct == null)
            {
                // If any item is missing from the local catalog, the reservation is released. The
                // cart, including the lines already added in this loop, and the canceled lines are
                // cleared.
                await CreateQuotationRepository().ReleaseConversionAsync(q.Id, Guid.NewGuid().ToString(), Settings.TerminalId, SyncCancellation.Token);
                QuotationMessage = "Produto não disponível no catálogo local: " + item.Name;
                Cart.Clear();
                ClearCanceledCartLines();
                return;
            }
            // Name, unit and price come from the quotation, so the quoted price holds even if the
            // catalog price changed. EAN, fiscal data, department and stock come from the catalog.
            var product = new Product
            {
                Id = catalogProduct.Id,
                Name = item.Name,
                Ean = catalogProduct.Ean,
                Unit = item.Unit,
                Price = item.UnitPrice,
                Fiscal = catalogProduct.EffectiveFiscal,
                FiscalJson = catalogProduct.FiscalJson,
                Department = catalogProduct.Department,
                Stock = catalogProduct.Stock
            };
            Cart.Add(new CartItem { Product = product, Quantity = item.Quantity, ComboDiscount = item.Discount });
        }

        // A quotation discount above zero becomes a sale discount in "value" mode; zero leaves no
        // discount mode.
        SaleDiscountMode = q.Discount > 0m ? "value" : null;
        SaleDiscountValue = q.Discount;
        // CurrentQuotation is what CompleteCurrentQuotationAsync finishes after the sale is saved.
        CurrentQuotation = q;
        ActiveAppTab = "products";
        QuotationMessage = "Orçamento carregado para venda.";
    }

    /// <summary>
    /// Does nothing when no quotation was loaded. When completion fails it throws after the sale
    /// already exists. The quotation stays Converting until the next load's reconciliation finishes
    /// it.
    /// </summary>
    private async Task CompleteCurrentQuotationAsync(SaleSnapshot sale)
    {
        if (CurrentQuotation is null)
        {
            return;
        }

        var result = await CreateQuotationRepository().CompleteConversionAsync(CurrentQuotation.Id, Guid.NewGuid().ToString(),
            Settings.TerminalId, sale.Id, sale.SaleNumber, SyncCancellation.Token);
        if (!result.Success)
        {
            throw new InvalidOperationException("Venda salva, mas o orçamento aguarda reconciliação: " + result.Code);
        }
    }

    /// <summary>
    /// The trade name is used, falling back to the legal name when it is blank.
    /// </summary>
    private string QuotationCompanyName =>
        !string.IsNullOrWhiteSpace(Settings.Company.TradeName) ? Settings.Company.TradeName : Settings.Company.LegalName;

    private string QuotationPrintLabel =>
        Settings.Receipt.QuotationPrintsA4() ? "Imprimir A4" : "Imprimir 80 mm";

    private Task PrintQuotationAsync(Quotation q)
    {
        var printerName = Settings.Receipt.QuotationPrinter();
        // Without A4 the quotation goes to the receipt printer as styled text at the receipt paper
        // width. In this path printerName may be blank.
        if (!Settings.Receipt.QuotationPrintsA4())
        {
            return Printer.ImprimirConferenciaMesaAsync(
                QuotationReceiptFormatter.BuildStyled(q, QuotationHeader(), ReceiptPaperWidth()),
                printerName, ReceiptPaperWidth(), Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
        }
        // A4 printing requires a chosen printer, otherwise it throws. OfferQuotationPrintAsync
        // catches that in automatic mode.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new InvalidOperationException("Escolha a impressora do orçamento em Configurações > Impressão.");
        }
        return Printer.ImprimirOrcamentoA4Async(q, QuotationHeader(), printerName, SyncCancellation.Token);
    }

    private QuotationPrintHeader QuotationHeader()
    {
        // Blank parts are dropped before joining, so missing fields leave no stray separators.
        static string JoinFilled(string separator, params string[] parts) =>
            string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));

        var company = Settings.Company;
        var document = QuotationSearch.FormatDocument(Settings.BranchDocument);
        var documents = JoinFilled("  ·  ",
            document.Length > 0 ? (document.Length > 14 ? "CNPJ " : "CPF ") + document : "",
            company.StateRegistration.Length > 0 ? "IE " + company.StateRegistration : "");
        // Example: street "Rua A", number "10", empty complement, district "Centro", city "X", UF
        // "SP" and empty CEP give "Rua A, 10 - Centro - X/SP".
        var address = JoinFilled(" - ",
            JoinFilled(", ", company.Street, company.Number, company.Complement),
            company.District,
            JoinFilled("/", company.City, company.Uf),
            company.Cep.Length > 0 ? "CEP " + company.Cep : "");
        return new QuotationPrintHeader(QuotationCompanyName, documents, address,
            JoinFilled("  ·  ", company.Phone, company.Email), Settings.Receipt.Footer);
    }

    private async Task<string> CreateQuotationPdfAsync(Quotation q)
    {
        // PDFs go to a fixed temp folder named by the six-digit number, so regenerating a
        // quotation overwrites its earlier file.
        var folder = Path.Combine(Path.GetTempPath(), "PDVControl-orcamentos");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"Orcamento-{q.Number:000000}.pdf");
        await File.WriteAllBytesAsync(path, QuotationPdfRenderer.CreateA4(q, QuotationCompanyName), SyncCancellation.Token);
        return path;
    }

    private async Task OpenQuotationPdfAsync(Quotation q)
    {
        try
        {
            // UseShellExecute opens the PDF in the system's default viewer; any failure only sets
            // the message.
            Process.Start(new ProcessStartInfo(await CreateQuotationPdfAsync(q)) { UseShellExecute = true });
            QuotationMessage = "PDF A4 gerado.";
        }
        catch (Exception ex)
        {
            QuotationMessage = "Não foi possível gerar o PDF: " + ex.Message;
        }
    }

    private async Task SendQuotationToWhatsAppAsync(Quotation q)
    {
        try
        {
            // A chat must already be open in the WhatsApp tab, because the PDF is attached to that
            // conversation.
            if (await WhatsAppBridge.ReadOpenChatAsync() is null)
            {
                QuotationMessage = "Abra a conversa do cliente na aba WhatsApp e tente novamente.";
                return;
            }
            var path = await CreateQuotationPdfAsync(q);
            await SelectAppTabAsync("whatsapp");
            // Waits 150 ms after switching tabs before attaching the file.
            await Task.Delay(150);
            var attachError = await WhatsAppBridge.AttachFileAsync(path);
            // The bridge returns an empty string on success and error text otherwise.
            if (attachError.Length > 0)
            {
                QuotationMessage = "Não foi possível anexar: " + attachError;
                return;
            }
            // Marks the quotation Sent only when the state policy allows it. The transition's
            // result is not checked, and the user still has to press Send.
            if (QuotationStatePolicy.CanTransition(q.Status, QuotationStatus.Sent))
            {
                await CreateQuotationRepository().TransitionAsync(q.Id, q.Revision, QuotationStatus.Sent, Guid.NewGuid().ToString(),
                    CurrentUser?.Id ?? 0L, CurrentUser?.Name ?? "", Settings.TerminalId, SyncCancellation.Token);
            }
            await ShowToast("Orçamento anexado. Confira e aperte Enviar.", 1800);
        }
        catch (Exception ex)
        {
            QuotationMessage = "Falha no WhatsApp: " + ex.Message;
        }
    }

    private async Task EmailQuotationAsync(Quotation q)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(q.CustomerEmail))
            {
                QuotationMessage = "Informe o e-mail do cliente no orçamento.";
                return;
            }
            // The PDF is rendered in memory and sent through the sync client without a temp file.
            var pdf = QuotationPdfRenderer.CreateA4(q, QuotationCompanyName);
            using var sync = new PdvSyncClient(Settings, null);
            await sync.SendQuotationEmailAsync(q.CustomerEmail, q.Number, pdf, SyncCancellation.Token);
            // When the status cannot move to Sent, the e-mail still counts as sent and no reload
            // happens.
            if (!QuotationStatePolicy.CanTransition(q.Status, QuotationStatus.Sent))
            {
                QuotationMessage = "Orçamento enviado por e-mail.";
                return;
            }
            var result = await CreateQuotationRepository().TransitionAsync(q.Id, q.Revision, QuotationStatus.Sent, Guid.NewGuid().ToString(),
                CurrentUser?.Id ?? 0L, CurrentUser?.Name ?? "", Settings.TerminalId, SyncCancellation.Token);
            QuotationMessage = result.Success
                ? "Orçamento enviado por e-mail."
                : "E-mail enviado; atualização local pendente: " + result.Code;
            await LoadQuotationsAsync(null);
        }
        catch (Exception ex)
        {
            QuotationMessage = "Não foi possível enviar o e-mail: " + ex.Message;
        }
    }

    private async Task CancelQuotationAsync(Quotation q)
    {
        // The cancel uses the revision held by the caller, and the outcome message is set before
        // the list reloads.
        var result = await CreateQuotationRepository().TransitionAsync(q.Id, q.Revision, QuotationStatus.Cancelled, Guid.NewGuid().ToString(),
            CurrentUser?.Id ?? 0L, CurrentUser?.Name ?? "", Settings.TerminalId, SyncCancellation.Token);
        QuotationMessage = result.Success ? "Orçamento cancelado." : "Não foi possível cancelar: " + result.Code;
        await LoadQuotationsAsync(null);
    }

    #endregion

    #region Estado inicial do terminal, catálogo local e separação das ferramentas

    /// <summary>
    /// Component start-up is handed entirely to InitializeNewPdvAsync.
    /// </summary>
    protected override Task OnInitializedAsync() =>
        InitializeNewPdvAsync();

    #endregion

    #region Balança do checkout

    /// <summary>
    /// Shows the failure status and forces a render so it appears at once. It keeps the status for
    /// 900 ms, then clears the search text, raises a toast and refocuses search.
    /// </summary>
    private async Task ShowCheckoutScaleFailureAsync()
    {
        CheckoutScaleMessage = "Falha ao pegar peso";
        CheckoutScaleStatusClass = "failed";
        await InvokeAsync(StateHasChanged);
        await Task.Delay(900);
        SearchText = "";
        await ShowToast("Falha ao pegar peso", 1800);
        await FocusSearch(false);
    }

    #endregion
}
