/*
 * Handles the fiscal side of a sale: it links a recipient, transmits a normal NFC-e or NF-e, and
 * falls back to an offline NFC-e contingency. TransmitFiscalSaleAsync picks or reserves a
 * document, fixes its numeric code and emission time, validates it and signs it, claims it in the
 * store, and transmits. NFC-e results that are not authorized go to CreateOfflineContingencyAsync
 * or ConvertKnownFailureToContingencyAsync. TransmitFiscalDocumentAsync later sends a stored
 * contingency and, once it is authorized, sends the superseded normal numbering to voiding. Both
 * transmit methods share FiscalSales, FiscalDocuments and FiscalSalesMessage, and both are gated
 * by FiscalTransmitBusy, which is cleared in their finally blocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using FenviBex.Data;
using FenviBex.Models;
namespace FenviBex.Components;

public partial class Main
{
    private async Task FinishFiscalRecipientAsync(CustomerData customer, bool requestNfe)
    {
        if (Store is null)
            return;
        // The sale id is read once here, so the store update, the NF-e choice map and the lookup
        // after the reload all use the same id.
        var saleId = FiscalRecipientSaleId;
        try
        {
            await Store.UpdateSaleRecipientAsync(saleId, customer, requestNfe);
        }
        catch (Exception exception)
        {
            // A store failure is shown as a customer error and the method returns before the
            // dialog closes, so the user can correct the data and retry.
            CustomerError = exception.Message;
            return;
        }

        CloseFiscalRecipient();
        FiscalNfeChoices[saleId] = requestNfe;
        // Sales are reloaded so that FiscalTransmissionType sees the recipient that was just
        // saved, not the cached one.
        FiscalSales = await Store.ReadSalesAsync();
        var selected = FiscalSales.FirstOrDefault(x => x.Id == saleId);
        // Zero-padded to six digits, so sale number 42 gives " #000042". If the sale is missing
        // after the reload, the label is empty.
        var selectedLabel = selected is null ? "" : $" #{selected.SaleNumber:000000}";
        // For an NF-e, the pending-items text from NfePendingForSaleAsync is appended, but only
        // when the reloaded sale was found.
        FiscalSalesMessage = FiscalTransmissionType(selected) == "nfe"
            ? $"Venda{selectedLabel}: cliente {customer.Name} vinculado. Será transmitida como NF-e modelo 55." + (selected is null ? "" : await NfePendingForSaleAsync(selected))
            : $"Venda{selectedLabel}: cliente {customer.Name} vinculado. Segue como NFC-e.";
    }

    /// <summary>
    /// Returns 58 only when the setting parses to exactly 58. Any other value, including "57", an
    /// empty value or non-numeric text, gives 80.
    /// </summary>
    private int ReceiptPaperWidth() => int.TryParse(Settings.Receipt.PaperWidth, out var width) && width == 58 ? 58 : 80;

    private async Task TransmitFiscalSaleAsync(string saleId, string documentId = "")
    {
        // Cleared before any early return, so a caller reading this flag sees true only after an
        // authorization in this call.
        FiscalLastTransmitAuthorized = false;
        if (Store is null || FiscalTransmitBusy)
            return;
        var originalSale = FiscalSales.FirstOrDefault(x => x.Id == saleId);
        var requestedDocument = string.IsNullOrWhiteSpace(documentId)
            ? null
            : FiscalDocuments.FirstOrDefault(x => x.Id == documentId && x.SaleId == saleId);
        // The active document is any normal-mode document of the sale that is neither voided nor
        // cancelled, whatever its type.
        var activeDocument = FiscalDocuments.FirstOrDefault(x => x.SaleId == saleId && x.EmissionMode == "normal" && x.Status is not "inutilizada" and not "cancelada");
        // Type precedence is the explicitly requested document, then the active normal document,
        // then the sale's own rule. For example, a sale holding a prepared NFC-e stays NFC-e even
        // after an NF-e is requested.
        var documentType = requestedDocument?.DocumentType
            ?? activeDocument?.DocumentType
            ?? FiscalTransmissionType(originalSale);
        var documentLabel = documentType == "nfe" ? "NF-e" : "NFC-e";
        // Without an id, an existing normal document of the chosen type is reused. With an id, the
        // document must belong to this sale.
        var document = string.IsNullOrWhiteSpace(documentId)
            ? FiscalDocuments.FirstOrDefault(x => x.SaleId == saleId && x.DocumentType == documentType && x.EmissionMode == "normal" && x.Status is not "inutilizada" and not "cancelada")
            : FiscalDocuments.FirstOrDefault(x => x.Id == documentId && x.SaleId == saleId);
        // Only prepared, rejected or error documents can be sent again. A null document means a
        // new number will be reserved below.
        if (document is not null && document.Status is not ("preparada" or "rejeitada" or "erro"))
        {
            FiscalSalesMessage = "Esta " + documentLabel + " não está disponível para transmissão.";
            return;
        }

        // Set only after the availability checks. Returns from inside the try still reach the
        // finally block, which clears it.
        FiscalTransmitBusy = true;
        try
        {
            try
            {
                // Any stored correction for the document is applied before the sale is mapped with
                // the document-type settings.
                var sale = await Store.HydrateSaleFiscalAsync(originalSale ?? throw new InvalidOperationException("Venda não encontrada."));
                var correction = document is null ? null : await Store.ReadFiscalCorrectionAsync(document.Id);
                sale = correction?.ApplyTo(sale) ?? sale;
                sale = FenviBex.Fiscal.SaleFiscalDocumentMapper.ForTransmission(sale, Settings.Fiscal.GetDocument(documentType));
                // A new document path runs the NF-e preflight and the optional connectivity probe
                // before any number is reserved, so a failed check consumes no number.
                if (document is null)
                {
                    var sequence = Settings.Fiscal.GetDocument(documentType);
                    if (documentType == "nfe")
                    {
                        var preflightIssues = FenviBex.Fiscal.FiscalEmissionPreflight.Check(Settings, sale, "nfe");
                        if (preflightIssues.Count > 0)
                        {
                            FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000}: {FenviBex.Fiscal.FiscalEmissionPreflight.Describe(preflightIssues, "nfe")}";
                            return;
                        }
                    }
                    if (Settings.Fiscal.CheckInternetBeforeEmission)
                    {
                        var connectivity = await FenviBex.Sync.InternetAvailabilityProbe.CheckAsync(SyncCancellation.Token);
                        if (!connectivity.Available)
                        {
                            FiscalSalesMessage = "Internet indisponível na verificação anterior à emissão. " + connectivity.Detail;
                            // With internet down, an NFC-e goes straight to an offline contingency
                            // with no linked normal document. The helper appends to the message
                            // already set.
                            if (documentType == "nfce" && Settings.Fiscal.AllowContingency)
                            {
                                await CreateOfflineContingencyAsync(saleId, null, "Falta de acesso à internet detectada antes da emissão normal.", false);
                                return;
                            }
                            FiscalSalesMessage += " A emissão não foi iniciada porque a contingência off-line está desativada.";
                            return;
                        }
                    }
                    // The list is reloaded so the cached FiscalDocuments includes the newly
                    // reserved number.
                    document = await Store.ReserveFiscalDocumentAsync(sale.Id, sequence, "normal");
                    FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
                }
                else if (document.Status is "rejeitada" or "erro")
                {
                    // A retry keeps the same number but gets a new emission time and cleared XML
                    // and key fields, so a fresh signed XML is produced.
                    document.EmissionTime = DateTimeOffset.Now;
                    document.SignedXmlPath = "";
                    document.XmlPath = "";
                    document.XmlHash = "";
                    document.AccessKey = "";
                    await Store.UpdateFiscalDocumentAsync(document);
                }
                // Each document needs a numeric code and an emission time before validation and
                // signing.
                if (document.NumericCode <= 0 || document.EmissionTime is null)
                {
                    // Recovers the code from a stored 44-digit access key, where the eight digits
                    // at index 35 hold the numeric code. This keeps the key stable when only the
                    // code is missing.
                    var existingNumericCode = new string(document.AccessKey.Where(char.IsDigit).ToArray());
                    if (document.NumericCode <= 0 && existingNumericCode.Length == 44 &&
                        int.TryParse(existingNumericCode.Substring(35, 8), out var storedNumericCode))
                    {
                        document.NumericCode = storedNumericCode;
                    }
                    if (document.NumericCode <= 0)
                    {
                        // GetInt32's upper bound is exclusive, so the code falls in the range 1 to
                        // 99999999 and fits eight digits.
                        document.NumericCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, 100000000);
                    }
                    var emissionTime = document.EmissionTime ?? DateTimeOffset.Now;
                    if (document.EmissionTime is null)
                    {
                        document.EmissionTime = emissionTime;
                    }
                    await Store.UpdateFiscalDocumentAsync(document);
                }
                try
                {
                    // A validation failure is recorded as status "erro" with code VALIDACAO, and
                    // an attempt entry is saved. An NFC-e is then routed into a contingency that
                    // is pending adjustment.
                    if (documentType == "nfe")
                        FenviBex.Fiscal.NfeEmissionService.Validate(Settings, sale, document);
                    else
                        FenviBex.Fiscal.NfceEmissionService.Validate(Settings, sale, document);
                }
                catch (Exception validationException)
                {
                    document.Status = "erro";
                    document.ErrorCode = "VALIDACAO";
                    document.ErrorMessage = validationException.Message;
                    await Store.UpdateFiscalDocumentAsync(document);
                    await Store.SaveFiscalAttemptAsync(document);
                    FiscalSalesMessage = "A " + documentLabel + " não foi enviada: " + validationException.Message;
                    if (document.DocumentType == "nfce")
                        await ConvertKnownFailureToContingencyAsync(sale, document, "Falha de validação da emissão normal: " + validationException.Message);
                    return;
                }
                // The signed XML is persisted before the store claim, so the stored document
                // reflects what will be sent.
                if (documentType == "nfe")
                    FenviBex.Fiscal.NfeEmissionService.PrepareSignedXml(Settings, sale, document);
                else
                    FenviBex.Fiscal.NfceEmissionService.PrepareSignedXml(Settings, sale, document);
                await Store.UpdateFiscalDocumentAsync(document);
                // The store call acts as an exclusive claim. False means another run holds the
                // document or its state forbids a new send.
                if (!await Store.TryBeginFiscalTransmissionAsync(document.Id))
                {
                    FiscalSalesMessage = "Esta " + documentLabel + " já está sendo processada ou não permite nova transmissão.";
                    return;
                }
                // The catch block below relies on the "transmitindo" status to tell an unknown
                // SEFAZ outcome apart from a failure before sending.
                document.ErrorCode = "";
                document.ErrorMessage = "";
                document.Status = "transmitindo";
                document.ProcessingStartedAt = DateTimeOffset.UtcNow;
                document.LastAttemptAt = DateTimeOffset.UtcNow;
                document.AttemptCount++;
                var result = documentType == "nfe"
                    ? await FenviBex.Fiscal.NfeEmissionService.TransmitAsync(Settings, sale, document)
                    : await FenviBex.Fiscal.NfceEmissionService.TransmitAsync(Settings, sale, document);
                // The result is saved, and an attempt is recorded, whatever its status.
                var rejected = result.Status != "autorizada";
                await Store.UpdateFiscalDocumentAsync(result);
                await Store.SaveFiscalAttemptAsync(result);
                if (!rejected)
                {
                    // After authorization, the list is refreshed and the email and print offer
                    // runs.
                    FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000}: {documentLabel} série {result.Series}, nº {result.Number} autorizada — protocolo {result.Protocol}.";
                    FiscalLastTransmitAuthorized = true;
                    FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
                    await OfferEmailThenPrintAsync(sale, result);
                }
                else if (documentType == "nfce" && FenviBex.Fiscal.FiscalTransmissionResultClassifier.IsSefazUnavailable(result.ErrorCode))
                {
                    var unavailableCode = result.ErrorCode;
                    var unavailableMessage = result.ErrorMessage;
                    result.Status = "normal_inexistente_confirmada";
                    await Store.UpdateFiscalDocumentAsync(result);
                    FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000}: SEFAZ indisponível ({unavailableCode}: {unavailableMessage}). A tentativa normal série {result.Series}, nº {result.Number} não foi recebida e será inutilizada no envio das pendências.";
                    await CreateOfflineContingencyAsync(sale.Id, result, "SEFAZ indisponível na emissão normal: " + result.ErrorCode + " - " + result.ErrorMessage, false);
                }
                else if (documentType == "nfce")
                {
                    // Other NFC-e rejections keep the normal attempt and create a contingency that
                    // is pending adjustment.
                    await ConvertKnownFailureToContingencyAsync(sale, result, "Rejeição da emissão normal: " + result.ErrorCode + " - " + result.ErrorMessage);
                }
                else
                    FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000}: NF-e rejeitada — {result.ErrorCode}: {result.ErrorMessage}. Corrija os dados e reenvie com a mesma numeração.";
            }
            catch (Exception exception)
            {
                // An exception while the status is "transmitindo" means the send may have reached
                // SEFAZ. The document is therefore parked as "retorno_desconhecido" instead of
                // being retried, and for an NFC-e a linked offline contingency covers the sale.
                // Exceptions raised earlier only show their message.
                if (document is not null && document.Status == "transmitindo")
                {
                    document.Status = "retorno_desconhecido";
                    document.ErrorMessage = FenviBex.Sync.FiscalConfiguration.ErrorDetail(exception);
                    AppErrorLog.Write(exception, "Fiscal: falha técnica na emissão normal");
                    FenviBex.Sync.FiscalConfiguration.ResetA3Cache();
                    document.ProcessingStartedAt = null;
                    await Store.UpdateFiscalDocumentAsync(document);
                    await Store.SaveFiscalAttemptAsync(document);
                    FiscalSalesMessage = "Não houve confirmação da SEFAZ. A " + documentLabel + " ficou pendente de situação e não será retransmitida automaticamente.";
                    if (document.DocumentType == "nfce")
                        await CreateOfflineContingencyAsync(saleId, document, "Falha técnica de comunicação com a SEFAZ durante a emissão normal.", false);
                }
                else
                    FiscalSalesMessage = exception.Message;
            }
        }
        finally
        {
            // Runs after every path inside the try, including the preflight and validation
            // returns. It refreshes the documents, the contingency status and both next numbers
            // before releasing the busy flag.
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            await RefreshContingencyStatusAsync();
            NextNfceNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nfce"));
            NextNfeNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nfe"));
            FiscalTransmitBusy = false;
        }
    }

    /// <summary>
    /// Returns an existing contingency for the same sale and type if there is one. Otherwise it
    /// reserves an NFC-e contingency linked to the failed document, in status
    /// "contingencia_rejeitada" and carrying the original error. It returns the input document
    /// unchanged when there is no store.
    /// </summary>
    private async Task<FiscalDocument?> ConvertKnownFailureToContingencyAsync(SaleSnapshot sale, FiscalDocument document, string reason)
    {
        if (Store is null)
            return document;
        // Reads fresh from the store rather than the cached list. The failed document itself is
        // excluded by id.
        var existingContingency = (await Store.ReadFiscalDocumentsAsync()).FirstOrDefault(x =>
            x.Id != document.Id &&
            x.SaleId == document.SaleId &&
            x.DocumentType == document.DocumentType &&
            x.EmissionMode == "contingencia");
        if (existingContingency is not null)
        {
            FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000}: a contingência série {existingContingency.Series}, nº {existingContingency.Number} já existente ficou pendente de ajuste.";
            return existingContingency;
        }
        // The original error is captured first, so the contingency reports why the normal emission
        // failed.
        var originalCode = document.ErrorCode;
        var originalMessage = document.ErrorMessage;
        var contingency = await Store.ReserveFiscalDocumentAsync(sale.Id, Settings.Fiscal.GetDocument("nfce"), "contingencia", document.Id);
        contingency.ContingencyAt = DateTimeOffset.Now;
        // The emission time equals the moment the contingency started.
        contingency.EmissionTime = contingency.ContingencyAt;
        contingency.ContingencyReason = reason;
        contingency.Status = "contingencia_rejeitada";
        contingency.ErrorCode = originalCode;
        contingency.ErrorMessage = originalMessage;
        try
        {
            FenviBex.Fiscal.NfceEmissionService.PrepareSignedXmlForDeferredCorrection(Settings, sale, contingency);
        }
        catch (Exception contingencyPreparationException)
        {
            contingency.SignedXmlPath = "";
            contingency.XmlPath = "";
            contingency.XmlHash = "";
            // Only blank fields get a fallback. An original code such as "539" is kept, while a
            // blank one becomes VALIDACAO with the preparation error as its message.
            if (string.IsNullOrWhiteSpace(originalCode))
                originalCode = "VALIDACAO";
            if (string.IsNullOrWhiteSpace(originalMessage))
                originalMessage = contingencyPreparationException.Message;
            contingency.ErrorCode = originalCode;
            contingency.ErrorMessage = originalMessage;
        }
        await Store.UpdateFiscalDocumentAsync(contingency);
        await Store.SaveFiscalAttemptAsync(contingency);
        FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
        // This assignment replaces the caller's message instead of appending to it.
        FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000}: a tentativa normal série {document.Series}, nº {document.Number} foi preservada para conciliação. NFC-e em contingência série {contingency.Series}, nº {contingency.Number} gerada e pendente de ajuste — {contingency.ErrorCode}: {contingency.ErrorMessage}.";
        await ApplyFiscalPrintBehaviorAsync(sale, contingency);
        return contingency;
    }

    /// <summary>
    /// Appends to FiscalSalesMessage, so callers set the leading text first. At most one NFC-e
    /// contingency per sale is created. First throws if the sale is not in the cached FiscalSales.
    /// </summary>
    private async Task CreateOfflineContingencyAsync(string saleId, FiscalDocument? normalDocument, string reason, bool requiresAdjustment)
    {
        if (Store is null)
            return;
        var existingContingency = (await Store.ReadFiscalDocumentsAsync()).FirstOrDefault(x => x.SaleId == saleId && x.DocumentType == "nfce" && x.EmissionMode == "contingencia");
        if (existingContingency is not null)
        {
            FiscalSalesMessage += $" A contingência série {existingContingency.Series}, nº {existingContingency.Number} já está registrada e não foi duplicada.";
            return;
        }
        var sale = await Store.HydrateSaleFiscalAsync(FiscalSales.First(x => x.Id == saleId));
        var contingency = await Store.ReserveFiscalDocumentAsync(saleId, Settings.Fiscal.GetDocument("nfce"), "contingencia", normalDocument?.Id ?? "");
        contingency.ContingencyAt = DateTimeOffset.Now;
        contingency.EmissionTime = contingency.ContingencyAt;
        contingency.ContingencyReason = reason;
        // Error fields are copied from the normal document only when adjustment is required. The
        // message falls back to the reason when that document is null or has no message.
        contingency.ErrorCode = requiresAdjustment ? normalDocument?.ErrorCode ?? "" : "";
        contingency.ErrorMessage = requiresAdjustment ? normalDocument?.ErrorMessage ?? reason : "";
        try
        {
            // A successful preparation leaves a signed XML ready to send later. Any failure forces
            // the adjustment path below.
            FenviBex.Fiscal.NfceEmissionService.PrepareSignedXml(Settings, sale, contingency);
        }
        catch (Exception contingencyPreparationException)
        {
            requiresAdjustment = true;
            contingency.ErrorCode = "VALIDACAO";
            contingency.ErrorMessage = contingencyPreparationException.Message;
            contingency.SignedXmlPath = "";
            contingency.XmlPath = "";
            contingency.XmlHash = "";
        }
        // For example, a preparation error sets requiresAdjustment, which gives
        // "contingencia_rejeitada" instead of "contingencia_pendente_envio".
        contingency.Status = requiresAdjustment ? "contingencia_rejeitada" : "contingencia_pendente_envio";
        await Store.UpdateFiscalDocumentAsync(contingency);
        await Store.SaveFiscalAttemptAsync(contingency);
        FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
        FiscalSalesMessage += $" Foi registrada uma única NFC-e em contingência (tpEmis 9): série {contingency.Series}, nº {contingency.Number}. " + (requiresAdjustment ? "Ela ficou pendente de ajuste; após a correção, o mesmo documento será gerado, assinado e transmitido." : "O XML assinado foi guardado para transmissão posterior.");
        await ApplyFiscalPrintBehaviorAsync(sale, contingency);
    }

    /// <summary>
    /// Sends a stored NFC-e contingency. Only contingency-mode documents in one of the four listed
    /// statuses are accepted.
    /// </summary>
    private async Task TransmitFiscalDocumentAsync(string documentId)
    {
        if (Store is null || FiscalTransmitBusy)
            return;
        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        if (document is null || document.EmissionMode != "contingencia" || document.Status is not ("contingencia_pendente_envio" or "contingencia_rejeitada" or "contingencia_gerada" or "contingencia_inexistente_confirmada"))
        {
            FiscalSalesMessage = "Este documento não está disponível para transmissão.";
            return;
        }
        FiscalTransmitBusy = true;
        // requestStarted tells failures before the SEFAZ call apart from failures after it.
        // normalToVoid and authorized defer follow-up work until after the busy flag is released.
        var requestStarted = false;
        var normalToVoid = "";
        var authorized = false;
        try
        {
            // A sale missing from the cache throws here, before the request starts, so it ends as
            // "contingencia_rejeitada" with code VALIDACAO.
            var originalSale = await Store.HydrateSaleFiscalAsync(FiscalSales.First(x => x.Id == document.SaleId));
            var correction = await Store.ReadFiscalCorrectionAsync(document.Id);
            var sale = correction?.ApplyTo(originalSale) ?? originalSale;
            FenviBex.Fiscal.NfceEmissionService.Validate(Settings, sale, document);
            // The XML is re-signed only when a correction exists or the signed file is missing.
            // Otherwise the XML signed when the contingency was created is sent as is.
            if (correction is not null || string.IsNullOrWhiteSpace(document.SignedXmlPath) || !System.IO.File.Exists(document.SignedXmlPath))
            {
                FenviBex.Fiscal.NfceEmissionService.PrepareSignedXml(Settings, sale, document);
            }
            await Store.UpdateFiscalDocumentAsync(document);
            // Same exclusive claim as the normal flow. A refusal leaves the document untouched.
            if (!await Store.TryBeginFiscalTransmissionAsync(document.Id))
            {
                FiscalSalesMessage = "A NFC-e em contingência já está sendo processada.";
                return;
            }
            document.Status = "transmitindo";
            document.ProcessingStartedAt = DateTimeOffset.UtcNow;
            document.LastAttemptAt = DateTimeOffset.UtcNow;
            document.AttemptCount++;
            requestStarted = true;
            var result = await FenviBex.Fiscal.NfceEmissionService.TransmitAsync(Settings, sale, document);
            await Store.UpdateFiscalDocumentAsync(result);
            await Store.SaveFiscalAttemptAsync(result);
            // The message has three outcomes: authorized, still pending because SEFAZ is
            // unavailable, or rejected.
            FiscalSalesMessage = result.Status == "autorizada"
                ? $"NFC-e em contingência série {result.Series}, nº {result.Number} autorizada — protocolo {result.Protocol}."
                : result.Status == "contingencia_pendente_envio"
                    ? $"SEFAZ indisponível — {result.ErrorCode}: {result.ErrorMessage}. A contingência série {result.Series}, nº {result.Number} continua pendente de envio, sem necessidade de ajuste."
                    : "Contingência rejeitada — " + result.ErrorCode + ": " + result.ErrorMessage;
            if (result.Status == "autorizada")
            {
                authorized = true;
                if (!string.IsNullOrWhiteSpace(result.RelatedDocumentId))
                {
                    var normal = FiscalDocuments.FirstOrDefault(x => x.Id == result.RelatedDocumentId);
                    // A linked normal document in error, rejected or pending-adjustment state is
                    // marked as never issued and queued for voiding, since the contingency now
                    // covers the sale.
                    if (normal is not null && normal.Status is "erro" or "rejeitada" or "pendente_ajuste")
                    {
                        normal.Status = "normal_inexistente_confirmada";
                        normal.ErrorCode = "";
                        normal.ErrorMessage = $"A venda está acobertada pela contingência série {result.Series}, nº {result.Number}. Inutilize esta numeração normal.";
                        await Store.UpdateFiscalDocumentAsync(normal);
                        normalToVoid = normal.Id;
                    }
                }
                await ApplyFiscalPrintBehaviorAsync(sale, result);
            }
        }
        catch (Exception exception)
        {
            // A failure after the request started is "contingencia_sem_resposta" with no code and
            // is logged. An earlier failure is a rejection with code VALIDACAO.
            document.Status = requestStarted ? "contingencia_sem_resposta" : "contingencia_rejeitada";
            document.ErrorCode = requestStarted ? "" : "VALIDACAO";
            document.ErrorMessage = FenviBex.Sync.FiscalConfiguration.ErrorDetail(exception);
            if (requestStarted)
            {
                AppErrorLog.Write(exception, "Fiscal: falha técnica na transmissão da contingência");
                FenviBex.Sync.FiscalConfiguration.ResetA3Cache();
            }
            document.ProcessingStartedAt = null;
            await Store.UpdateFiscalDocumentAsync(document);
            await Store.SaveFiscalAttemptAsync(document);
            FiscalSalesMessage = requestStarted
                ? "A transmissão da contingência ficou sem resposta conclusiva. Consulte a situação antes de tentar novamente."
                : "A contingência não foi enviada: " + exception.Message;
        }
        finally
        {
            // Always refreshes the documents and the contingency status and clears the busy flag,
            // including after the claim refusal return.
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            await RefreshContingencyStatusAsync();
            FiscalTransmitBusy = false;
        }
        // Voiding runs after the busy flag is cleared.
        if (!string.IsNullOrWhiteSpace(normalToVoid))
            await VoidNormalFiscalDocumentAsync(normalToVoid);
        // Synchronization is started without being awaited, so this method returns without waiting
        // for it.
        if (authorized)
            RequestSynchronizationAsync();
    }

}
