/*
 * Runs the settings dialog and the fiscal-documents screen of the point-of-sale component.
 * Settings edits go into a cloned draft: opening fills it with next document numbers and the
 * pending count from the local store, the connection and fiscal tests validate it and mark it
 * verified or not, and CNPJ lookups copy non-blank company fields into it. The fiscal screen loads
 * sales and fiscal documents, reclassifies some stored records, then turns a target string (a
 * document id, or a sale id prefixed with "sale:") into a sale and optional document for preview
 * or printing. After emission, hooks decide whether to print, ask, or open the NF-e completion
 * dialog.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Sync;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    /// <summary>
    /// Copies Settings into SettingsDraft so edits stay off the live settings until they are saved.
    /// EnsureDocumentSequences runs on the draft before the numbering loop reads Fiscal.Documents.
    /// </summary>
    private async Task OpenSettingsCoreAsync()
    {
        SettingsDraft = SettingsStore.Clone(Settings);
        SettingsDraft.Fiscal.EnsureDocumentSequences();
        // Starts the draft with the saved verification state: the connection signature when the
        // saved settings are verified, otherwise an empty string.
        VerifiedDraft = Settings.Verified ? ConnectionSignature(Settings) : "";
        SettingsMessage = "";
        NinetyNineSettingsMessage = "";
        SettingsOpen = true;
        // Without a local store the cloned document numbers are shown as they are and PendingCount
        // is not refreshed.
        if (Store is not null)
        {
            foreach (var document in SettingsDraft.Fiscal.Documents)
            {
                // Each document's next number is read from the store one at a time and replaces
                // the cloned value.
                document.NextNumber = await Store.NextDocumentNumberAsync(document);
            }
            PendingCount = await Store.PendingCountAsync();
        }
    }
    /// <summary>
    /// Only hides the dialog; the draft stays in memory and is cloned again from Settings on the
    /// next open.
    /// </summary>
    private Task CloseSettings()
    {
        SettingsOpen = false;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Validates the draft and tests the sync API. On success the server's company record replaces
    /// the draft's, except that blank legal name, state registration, municipal registration or
    /// e-mail fall back to the draft's own values.
    /// </summary>
    private async Task TestSettings()
    {
        SettingsBusy = true;
        SettingsMessage = "";
        try
        {
            // Validate runs before any network call; if it throws, the catch below clears the
            // verification state.
            SettingsDraft.Validate();
            using var client = new PdvSyncClient(SettingsDraft);
            var result = await client.TestAsync(SyncCancellation.Token);
            var company = result.Company;
            company.LegalName = string.IsNullOrWhiteSpace(company.LegalName) ? SettingsDraft.Company.LegalName : company.LegalName;
            company.StateRegistration = string.IsNullOrWhiteSpace(company.StateRegistration) ? SettingsDraft.Company.StateRegistration : company.StateRegistration;
            company.MunicipalRegistration = string.IsNullOrWhiteSpace(company.MunicipalRegistration) ? SettingsDraft.Company.MunicipalRegistration : company.MunicipalRegistration;
            company.Email = string.IsNullOrWhiteSpace(company.Email) ? SettingsDraft.Company.Email : company.Email;
            // Company and BranchId are set before the signature is taken, so VerifiedDraft
            // reflects the data that was just verified.
            SettingsDraft.Company = company;
            SettingsDraft.BranchId = result.BranchId;
            SettingsDraft.Verified = true;
            VerifiedDraft = ConnectionSignature(SettingsDraft);
            SettingsMessage = "Conexão validada. Filial: " + company.TradeName + ". Confira os dados e salve.";
        }
        catch (Exception error)
        {
            // Any failure, including validation or cancellation, unverifies the draft and shows
            // the exception text.
            SettingsDraft.Verified = false;
            VerifiedDraft = "";
            SettingsMessage = error.Message;
        }
        finally { SettingsBusy = false; }
    }
    /// <summary>
    /// Steps run in this order: prepare the XML folder, validate the draft, check the A1
    /// certificate, then probe the SEFAZ service for the default document type. The certificate
    /// check returns text that prefixes the result message.
    /// </summary>
    private async Task TestFiscalSettings()
    {
        SettingsBusy = true;
        SettingsMessage = "Validando certificado e consultando a SEFAZ…";
        SettingsErrorMessage = "";
        try
        {
            FiscalConfiguration.PrepareXmlFolder(SettingsDraft);
            SettingsDraft.Validate();
            var certificate = FiscalConfiguration.ValidateA1(SettingsDraft);
            var documentType = SettingsDraft.Fiscal.DefaultFiscalDocument;
            var status = await FiscalStatusProbe.CheckAsync(SettingsDraft, documentType, SyncCancellation.Token);
            // An available service sets only SettingsMessage; an unavailable one also sets
            // SettingsErrorMessage so SettingsMessageIsError turns true. The status code appears
            // only when positive: Code 108 gives "108 " before the message, Code 0 gives the
            // message alone.
            if (status.Available) SettingsMessage = $"{certificate} Serviço SEFAZ disponível em {Math.Round(status.Elapsed.TotalMilliseconds)} ms.";
            else SettingsMessage = SettingsErrorMessage = $"{certificate} SEFAZ indisponível: {(status.Code > 0 ? status.Code + " " : "")}{status.Message}";
        }
        catch (Exception error) { SettingsMessage = SettingsErrorMessage = error.Message; }
        finally { SettingsBusy = false; }
    }
    private async Task TestFiscalServiceStatusAsync(string documentType)
    {
        // Any document type other than "nfce" or "nfe" returns without changing the busy flag or
        // the message.
        if (documentType is not ("nfce" or "nfe")) return;
        var label = documentType == "nfce" ? "NFC-e" : "NF-e";
        SettingsBusy = true;
        SettingsMessage = $"Consultando a situação do serviço {label} na SEFAZ…";
        SettingsErrorMessage = "";
        try
        {
            var status = await FiscalStatusProbe.CheckAsync(SettingsDraft, documentType, SyncCancellation.Token);
            // Environment 1 is labeled production; any other value is labeled homologation.
            var environment = SettingsDraft.Fiscal.Environment == 1 ? "Produção" : "Homologação";
            // The state code is trimmed and upper-cased, so " sp" appears as "SP".
            var prefix = $"{label} · {SettingsDraft.Company.Uf.Trim().ToUpperInvariant()} · {environment}: ";
            // With Code 107 and Elapsed 231.6 ms the detail reads "107 — <message> (232 ms).".
            var detail = $"{(status.Code > 0 ? status.Code + " — " : "")}{status.Message} ({Math.Round(status.Elapsed.TotalMilliseconds)} ms).";
            if (status.Available) SettingsMessage = prefix + detail;
            else SettingsMessage = SettingsErrorMessage = prefix + detail;
        }
        catch (Exception error) { SettingsMessage = SettingsErrorMessage = $"Status do serviço {label}: {error.Message}"; }
        finally { SettingsBusy = false; }
    }
    /// <summary>
    /// Opens the native picker at the current certificate path, filtered to .pfx and .p12. A blank
    /// result means nothing was chosen and the draft is left unchanged.
    /// </summary>
    private async Task ChooseCertificateAsync()
    {
        try
        {
            var selected = NativeFileDialog.PickFile(App.MainWindowHandle, "Selecione o certificado A1", SettingsDraft.Fiscal.CertificatePath,
                ("Certificado A1", "*.pfx;*.p12"));
            if (string.IsNullOrWhiteSpace(selected)) return;
            SettingsDraft.Fiscal.CertificatePath = selected;
            SettingsMessage = "Certificado selecionado: " + Path.GetFileName(selected) + ".";
            await Task.CompletedTask;
        }
        catch (Exception error)
        {
            // Picker failures are written to the app error log and shown as an error message.
            AppErrorLog.Write(error, "Seleção do certificado A1");
            SettingsMessage = SettingsErrorMessage = "Não foi possível selecionar o certificado: " + error.Message;
        }
    }
    /// <summary>
    /// Copies into the draft only the fields the lookup returned as non-blank, so existing draft
    /// values survive gaps in the result. The CRT is never touched, which is why the message asks
    /// the user to check it. Cancellation is not caught and propagates after the busy flag is
    /// cleared.
    /// </summary>
    private async Task LookupBranchCnpjAsync()
    {
        SettingsBusy = true;
        SettingsMessage = "Consultando o CNPJ da filial…";
        try
        {
            var result = await LookupBranchCompanyAsync();
            if (!string.IsNullOrWhiteSpace(result.LegalName)) SettingsDraft.Company.LegalName = result.LegalName;
            if (!string.IsNullOrWhiteSpace(result.TradeName)) SettingsDraft.Company.TradeName = result.TradeName;
            if (!string.IsNullOrWhiteSpace(result.Cep)) SettingsDraft.Company.Cep = result.Cep;
            if (!string.IsNullOrWhiteSpace(result.Street)) SettingsDraft.Company.Street = result.Street;
            if (!string.IsNullOrWhiteSpace(result.Number)) SettingsDraft.Company.Number = result.Number;
            if (!string.IsNullOrWhiteSpace(result.Complement)) SettingsDraft.Company.Complement = result.Complement;
            if (!string.IsNullOrWhiteSpace(result.District)) SettingsDraft.Company.District = result.District;
            if (!string.IsNullOrWhiteSpace(result.City)) SettingsDraft.Company.City = result.City;
            if (!string.IsNullOrWhiteSpace(result.CityCode)) SettingsDraft.Company.CityCode = result.CityCode;
            if (!string.IsNullOrWhiteSpace(result.Uf)) SettingsDraft.Company.Uf = result.Uf;
            if (!string.IsNullOrWhiteSpace(result.Phone)) SettingsDraft.Company.Phone = result.Phone;
            if (!string.IsNullOrWhiteSpace(result.Email)) SettingsDraft.Company.Email = result.Email;
            if (!string.IsNullOrWhiteSpace(result.StateRegistration)) SettingsDraft.Company.StateRegistration = result.StateRegistration;
            SettingsMessage = "Dados da filial carregados pelo CNPJ. Confira o CRT antes de salvar.";
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            SettingsMessage = SettingsErrorMessage = error.Message;
        }
        finally { SettingsBusy = false; }
    }
    /// <summary>
    /// An error is shown only when the message is non-empty and equals the last error text; a later
    /// success message differs from it, so stale error text does not mark it as an error.
    /// </summary>
    private bool SettingsMessageIsError => SettingsMessage.Length > 0 && SettingsMessage == SettingsErrorMessage;
    /// <summary>
    /// When both API URL and token are set, the sync API's customer lookup is tried first. A blank
    /// name, or any failure other than cancellation, falls through silently to the public CNPJ
    /// lookup client. The customer's Ie field maps to StateRegistration.
    /// </summary>
    private async Task<CompanySettings> LookupBranchCompanyAsync()
    {
        if (!string.IsNullOrWhiteSpace(SettingsDraft.ApiUrl) && !string.IsNullOrWhiteSpace(SettingsDraft.Token))
        {
            try
            {
                using var client = new PdvSyncClient(SettingsDraft);
                var customer = await client.LookupCustomerCnpjAsync(SettingsDraft.BranchDocument, SyncCancellation.Token);
                if (!string.IsNullOrWhiteSpace(customer.Name))
                    return new()
                    {
                        LegalName = customer.Name,
                        TradeName = customer.TradeName,
                        Cep = customer.Cep,
                        Street = customer.Street,
                        Number = customer.Number,
                        Complement = customer.Complement,
                        District = customer.District,
                        City = customer.City,
                        CityCode = customer.CityCode,
                        Uf = customer.Uf,
                        Phone = customer.Phone,
                        Email = customer.Email,
                        StateRegistration = customer.Ie
                    };
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
            }
        }
        return await CnpjLookupClient.LookupAsync(SettingsDraft.BranchDocument, SyncCancellation.Token);
    }
    /// <summary>
    /// Passes the core method to RequestPermissionAsync under the permission key
    /// "pdv.documentos_fiscais".
    /// </summary>
    private Task OpenFiscalSalesAsync() => RequestPermissionAsync("pdv.documentos_fiscais", "Documentos fiscais", OpenFiscalSalesCoreAsync);
    private async Task OpenFiscalSalesCoreAsync()
    {
        // Without a store or verified settings the user is sent to the settings sidebar instead of
        // the fiscal screen.
        if (Store is null || !Settings.Verified)
        {
            await SidebarConfiguracoes();
            return;
        }
        FiscalSalesMessage = "";
        FiscalSales = await Store.ReadSalesAsync();
        FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
        // Documents stuck in "retorno_desconhecido" with no error code and a message starting with
        // "Item " (ordinal match) are reclassified as validation errors and persisted.
        foreach (var draft in FiscalDocuments.Where(x => x.Status == "retorno_desconhecido" &&
            string.IsNullOrWhiteSpace(x.ErrorCode) && x.ErrorMessage.StartsWith("Item ", StringComparison.Ordinal)))
        {
            draft.Status = "erro";
            draft.ErrorCode = "VALIDACAO";
            await Store.UpdateFiscalDocumentAsync(draft);
        }
        // Reconciliation works on the in-memory list; the documents are then read again so the
        // screen shows the persisted states.
        await ReconcileLegacyNormalAttemptsAsync();
        FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
        NextNfceNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nfce"));
        NextNfeNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nfe"));
        FiscalSalesOpen = true;
    }
    private async Task ReconcileLegacyNormalAttemptsAsync()
    {
        if (Store is null) return;
        // A normal-mode attempt in "erro", "rejeitada" or "pendente_ajuste" is examined only if an
        // authorized contingency document points back to it through RelatedDocumentId.
        foreach (var normal in FiscalDocuments.Where(x => x.EmissionMode == "normal" && x.Status is "erro" or "rejeitada" or "pendente_ajuste"))
        {
            var contingency = FiscalDocuments.FirstOrDefault(x =>
                x.RelatedDocumentId == normal.Id && x.EmissionMode == "contingencia" && x.Status == "autorizada");
            if (contingency is null) continue;
            // The normal attempt is marked as confirmed nonexistent, its error code is cleared,
            // and the message tells the user which contingency series and number cover the sale
            // and asks for the normal number to be voided.
            normal.Status = "normal_inexistente_confirmada";
            normal.ErrorCode = "";
            normal.ErrorMessage = $"A venda está acobertada pela contingência série {contingency.Series}, nº {contingency.Number}. Inutilize esta numeração normal.";
            await Store.UpdateFiscalDocumentAsync(normal);
        }
    }
    private async Task CloseFiscalSalesAsync()
    {
        FiscalSalesOpen = false;
        await FocusSearch();
    }
    /// <summary>
    /// A target "sale:abc" yields sale id "abc" and no document. Any other target is a document id,
    /// looked up first in the loaded list, then in the store, and an exception is thrown if neither
    /// has it. The sale is found the same way, from its cached list or a fresh store read, and is
    /// then hydrated with fiscal data.
    /// </summary>
    private async Task<(SaleSnapshot? Sale, FiscalDocument? Document)> ResolveFiscalReceiptAsync(string target)
    {
        if (Store is null) throw new InvalidOperationException("O banco local do PDV não está disponível.");
        FiscalDocument? document = null;
        string saleId;
        if (target.StartsWith("sale:", StringComparison.Ordinal))
        {
            saleId = target[5..];
        }
        else
        {
            document = FiscalDocuments.FirstOrDefault(x => x.Id == target) ??
                await Store.ReadFiscalDocumentAsync(target) ??
                throw new InvalidOperationException("Documento fiscal não encontrado.");
            saleId = document.SaleId;
        }
        var sale = FiscalSales.FirstOrDefault(x => x.Id == saleId) ??
            (await Store.ReadSalesAsync()).FirstOrDefault(x => x.Id == saleId) ??
            throw new InvalidOperationException("Venda não encontrada.");
        sale = await Store.HydrateSaleFiscalAsync(sale);
        return (sale, document);
    }
    /// <summary>
    /// Produces one of three results: a non-fiscal mirror for an untransmitted sale, a PDF DANFE
    /// when fiscal XML exists, or a text receipt for a document without it.
    /// </summary>
    private async Task PreviewFiscalReceiptAsync(string target)
    {
        try
        {
            var (sale, document) = await ResolveFiscalReceiptAsync(target);
            if (document is null)
            {
                FiscalReceiptTarget = target;
                FiscalReceiptText = FiscalReceiptFormatter.ForPreview(FiscalReceiptFormatter.Build(Settings, sale, null));
                FiscalReceiptTitle = "Espelho do cupom não fiscal";
                FiscalReceiptSubtitle = "Venda ainda não transmitida.";
                FiscalReceiptOpen = true;
                return;
            }
            // The document returned by ResolvePrintableFiscalDocument is used from here on for
            // every check and for printing.
            document = ResolvePrintableFiscalDocument(document);
            if (HasFiscalXmlForDanfe(document))
            {
                // An NF-e gets an A4 DANFE and any other type a thermal NFC-e layout; the
                // generated PDF opens in the system's default viewer through the shell.
                var danfeFormat = document.DocumentType == "nfe" ? FiscalPrintFormat.NfeA4 : FiscalPrintFormat.NfceThermal;
                var pdf = await Printer.CriarPdfFiscalAsync(FiscalXmlForDanfe(document), danfeFormat, Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true });
                return;
            }
            // The text receipt keeps the document id as the target so a reprint goes through the
            // document branch of the print method.
            FiscalReceiptTarget = document.Id;
            FiscalReceiptText = FiscalReceiptFormatter.ForPreview(FiscalReceiptFormatter.Build(Settings, sale, document));
            FiscalReceiptTitle = "Comprovante da NFC-e em contingência";
            FiscalReceiptSubtitle = "Documento pendente de correção e autorização pela SEFAZ.";
            FiscalReceiptOpen = true;
        }
        catch (Exception error) { FiscalSalesMessage = "Não foi possível exibir o documento: " + error.Message; }
    }
    /// <summary>
    /// FiscalPrintBusy drops overlapping calls without a message. The stopwatch covers resolution
    /// and printing together.
    /// </summary>
    private async Task PrintFiscalReceiptAsync(string target, FiscalPrintFormat? requestedFormat = null)
    {
        if (FiscalPrintBusy) return;
        FiscalPrintBusy = true;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var (sale, document) = await ResolveFiscalReceiptAsync(target);
            if (document is null)
            {
                // Cupom não fiscal: venda ainda não transmitida — impressão
                // simples, fora do fluxo fiscal.
                var nonFiscal = FiscalReceiptFormatter.BuildNonFiscalStyled(Settings, sale);
                await Printer.ImprimirConferenciaMesaAsync(nonFiscal, Settings.Receipt.PrinterName, ReceiptPaperWidth(), Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
            }
            else
            {
                document = ResolvePrintableFiscalDocument(document);
                // Any engine setting other than "spooler" selects ESC/POS.
                var engine = Settings.Receipt.FiscalPrintEngine == "spooler"
                    ? FiscalPrintEngine.Spooler
                    : FiscalPrintEngine.EscPos;
                // Contingency documents always print the thermal NFC-e layout from their XML,
                // ignoring the requested format.
                if (document.EmissionMode == "contingencia")
                {
                    await Printer.ImprimirFiscalAsync(FiscalXmlForDanfe(document), Settings.Receipt.PrinterName, ReceiptPaperWidth(),
                        FiscalPrintFormat.NfceThermal, engine, Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
                }
                else if (HasFiscalXmlForDanfe(document))
                {
                    // A requested format wins; otherwise an NF-e defaults to A4 and other types to
                    // the NFC-e thermal layout.
                    var format = requestedFormat ?? (document.DocumentType == "nfe" ? FiscalPrintFormat.NfeA4 : FiscalPrintFormat.NfceThermal);
                    if (format == FiscalPrintFormat.NfeSimplified && document.DocumentType == "nfe")
                    {
                        // The simplified NF-e is built as text from the XML and sized to the
                        // receipt paper width, then printed through the table-check path.
                        var xml = await File.ReadAllTextAsync(FiscalXmlForDanfe(document), SyncCancellation.Token);
                        var simplified = NfeSimplifiedDanfeFormatter.Build(xml, ReceiptPaperWidth());
                        await Printer.ImprimirConferenciaMesaAsync(simplified, Settings.Receipt.PrinterName,
                            ReceiptPaperWidth(), Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
                    }
                    else
                    {
                        // Only the A4 format goes to the NF-e printer; every other format uses the
                        // receipt printer.
                        var printerName = format == FiscalPrintFormat.NfeA4
                            ? Settings.Receipt.NfePrinter()
                            : Settings.Receipt.PrinterName;
                        await Printer.ImprimirFiscalAsync(FiscalXmlForDanfe(document), printerName, ReceiptPaperWidth(),
                            format, engine, Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
                    }
                }
                else
                {
                    // Without usable XML the formatted text receipt is printed as plain text.
                    await Printer.ImprimirTextoAsync(FiscalReceiptFormatter.Build(Settings, sale, document), Settings.Receipt.PrinterName, SyncCancellation.Token);
                }
            }
            // The success message is set only after printing finishes; any exception replaces it
            // with the failure text.
            timer.Stop();
            FiscalSalesMessage = $"Documento enviado para a impressora em {timer.Elapsed.TotalSeconds:0.00}s.";
        }
        catch (Exception error) { FiscalSalesMessage = "Falha de impressão: " + error.Message; }
        finally { FiscalPrintBusy = false; }
    }
    /// <summary>
    /// An NF-e target opens the format choice instead of printing; everything else prints right
    /// away with the default format.
    /// </summary>
    private async Task RequestFiscalPrintAsync(string target)
    {
        try
        {
            var (sale, document) = await ResolveFiscalReceiptAsync(target);
            if (document is not null && ResolvePrintableFiscalDocument(document).DocumentType == "nfe")
            {
                OpenNfePrintFormatChoice(sale, target);
                return;
            }
            await PrintFiscalReceiptAsync(target);
        }
        catch (Exception error) { FiscalSalesMessage = "Falha de impressão: " + error.Message; }
    }
    /// <summary>
    /// The first option prints the A4 DANFE and the third the simplified one; the second slot is
    /// passed as null.
    /// </summary>
    private void OpenNfePrintFormatChoice(SaleSnapshot sale, string target)
    {
        OpenPrintQuestion(
            "Escolha o formato de impressão da NF-e",
            $"Venda #{sale.SaleNumber:000000} · {sale.Total:C2}",
            () => PrintFiscalReceiptAsync(target, FiscalPrintFormat.NfeA4),
            null,
            () => PrintFiscalReceiptAsync(target, FiscalPrintFormat.NfeSimplified),
            "NF-e normal (A4)",
            "NF-e simplificada",
            true);
    }
    /// <summary>
    /// Reprints whatever the open preview shows, including a "sale:" target for an untransmitted
    /// sale.
    /// </summary>
    private Task PrintOpenFiscalReceiptAsync() => PrintFiscalReceiptAsync(FiscalReceiptTarget);
    /// <summary>
    /// The preview cannot be closed while a print is running.
    /// </summary>
    private void CloseFiscalReceipt()
    {
        if (FiscalPrintBusy) return;
        FiscalReceiptOpen = false;
        FiscalReceiptTarget = "";
    }
    private async Task ApplyFiscalPrintBehaviorAsync(SaleSnapshot sale, FiscalDocument document)
    {
        var target = document.Id;
        // Nothing is printed or asked while automatic processing or batch transmission is running.
        if (FiscalAutoProcessing || FiscalBatchTransmitting) return;
        // A non-null WaiterFiscalPrint overrides the receipt setting: true prints (an NF-e as
        // simplified, an NFC-e with the default format), false prints nothing. The emission
        // message is kept ahead of the print result.
        if (WaiterFiscalPrint is { } authorized)
        {
            if (authorized)
            {
                var fiscalMessage = FiscalSalesMessage;
                var printFormat = document.DocumentType == "nfe" ? (FiscalPrintFormat?)FiscalPrintFormat.NfeSimplified : null;
                await PrintFiscalReceiptAsync(target, printFormat);
                FiscalSalesMessage = fiscalMessage + " " + FiscalSalesMessage;
            }
        }
        else if (Settings.Receipt.PrintBehavior == "automatic")
        {
            var fiscalMessage = FiscalSalesMessage;
            await PrintFiscalReceiptAsync(target);
            FiscalSalesMessage = fiscalMessage + " " + FiscalSalesMessage;
        }
        else if (Settings.Receipt.PrintBehavior == "ask")
        {
            // For an NF-e "ask" shows the format choice; other documents get a yes/no question
            // whose title depends on contingency mode.
            if (document.DocumentType == "nfe")
            {
                OpenNfePrintFormatChoice(sale, target);
                return;
            }
            OpenPrintQuestion(
                document.EmissionMode == "contingencia" ? "Imprimir DANFE em contingência?" : "Imprimir DANFE da NFC-e?",
                $"Venda #{sale.SaleNumber:000000} · {sale.Total:C2}",
                () => PrintFiscalReceiptAsync(target),
                null,
                null,
                "Sim, imprimir",
                "Não",
                false);
        }
    }
    private Task OfferEmailThenPrintAsync(SaleSnapshot sale, FiscalDocument document)
    {
        // Skipped entirely during batch transmission.
        if (FiscalBatchTransmitting) return Task.CompletedTask;
        // NF-e autorizada: fecha primeiro, com opções de DANFE e e-mail.
        if (document.DocumentType == "nfe" && WaiterFiscalPrint is null)
        {
            // The dialog keeps the document id so its print and e-mail actions know which NF-e to
            // act on.
            NfeCompletionDocumentId = document.Id;
            NfeCompletionText = $"Venda #{sale.SaleNumber:000000} · {sale.Total:C2}. Escolha o que deseja fazer com o DANFE.";
            NfeCompletionOpen = true;
            return Task.CompletedTask;
        }
        return ApplyFiscalPrintBehaviorAsync(sale, document);
    }
    /// <summary>
    /// Refuses to close while an action is running; after closing, exchange coupons are flushed in
    /// the background without being awaited.
    /// </summary>
    private void CloseNfeCompletion()
    {
        if (NfeCompletionBusy) return;
        NfeCompletionOpen = false;
        NfeCompletionDocumentId = "";
        _ = InvokeAsync(FlushExchangeCouponsAsync);
    }
    /// <summary>
    /// The dialog closes after every print attempt, even a failed one. The busy flag is cleared
    /// before CloseNfeCompletion runs, since that method would otherwise return without closing.
    /// </summary>
    private async Task PrintCompletedNfeAsync()
    {
        if (NfeCompletionBusy) return;
        NfeCompletionBusy = true;
        try { await PrintFiscalReceiptAsync(NfeCompletionDocumentId, FiscalPrintFormat.NfeSimplified); }
        finally { NfeCompletionBusy = false; CloseNfeCompletion(); }
    }
    /// <summary>
    /// Like the print action, the busy flag is cleared before closing so the dialog actually closes
    /// after the e-mail attempt.
    /// </summary>
    private async Task EmailCompletedNfeAsync()
    {
        if (NfeCompletionBusy) return;
        NfeCompletionBusy = true;
        try { await SendFiscalEmailAsync(NfeCompletionDocumentId); }
        finally { NfeCompletionBusy = false; CloseNfeCompletion(); }
    }
}
