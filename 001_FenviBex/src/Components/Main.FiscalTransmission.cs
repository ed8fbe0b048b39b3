/*
 * Handles the fiscal side of finished sales. It emails authorized notes, chooses which document
 * and XML a DANFE is built from, and sends sales to SEFAZ in batches. It also retransmits
 * corrected contingency notes that were rejected, and emits the last sale's note from a shortcut
 * after the user confirms. All entry points share the in-memory FiscalSales and FiscalDocuments
 * lists and a set of busy flags (FiscalTransmitBusy, FiscalBatchTransmitting,
 * FiscalPendingBatchBusy, FiscalSaleEmissionWaiting, LastSaleTransmitLocked); each one checks
 * these flags before it starts, so only one fiscal operation runs at a time. Results reach the
 * user through FiscalSalesMessage or toasts. The choice between NF-e and NFC-e for a sale is kept
 * in FiscalNfeChoices, which overrides the sale's own RequestNfe.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    /// <summary>
    /// Reads the document and the sale fresh from Store rather than from the cached lists, then
    /// builds the PDF and sends it. Any failure along the way, including a missing email address,
    /// lands in the catch block, which records a failed attempt.
    /// </summary>
    async Task SendFiscalEmailAsync(string documentId)
    {
        // With no Store the method returns without any message; the catch block below relies on
        // Store being non-null past this point.
        if (Store is null) return;
        try
        {
            var document = await Store.ReadFiscalDocumentAsync(documentId) ?? throw new InvalidOperationException("Documento fiscal não encontrado.");
            if (document.Status != "autorizada") throw new InvalidOperationException("Somente documentos autorizados podem ser enviados por e-mail.");
            var sales = await Store.ReadSalesAsync();
            var sale = sales.FirstOrDefault(x=>x.Id==document.SaleId) ?? throw new InvalidOperationException("Venda não encontrada.");
            // Hydration loads the sale's fiscal data, including the customer whose email is used
            // as the recipient.
            sale = await Store.HydrateSaleFiscalAsync(sale);
            var to = sale.Customer?.Email ?? ""; if (string.IsNullOrWhiteSpace(to)) throw new InvalidOperationException("O cliente não possui e-mail cadastrado.");
            // The value named xml is the file path returned by FiscalXmlForDanfe, not the XML
            // text; that path is what both the PDF builder and the email attachment receive. NF-e
            // prints on A4, and every other type prints in the thermal layout.
            var xml = FiscalXmlForDanfe(document); var format=document.DocumentType=="nfe"?FiscalPrintFormat.NfeA4:FiscalPrintFormat.NfceThermal; var pdf=await Printer.CriarPdfFiscalAsync(xml,format,Settings.Receipt.LogoDataUrl,SyncCancellation.Token);
            var label=document.DocumentType=="nfe"?"NF-e":"NFC-e";
            // Subject and body use the series/number and the six-digit sale number, so sale 42
            // becomes "#000042".
            await new Email.SmtpEmailService().SendFiscalAsync(Settings.Email, to, new FiscalEmailDocument($"{label} {document.Series}/{document.Number}", $"Segue {label} autorizada da venda #{sale.SaleNumber:000000}.", xml,pdf), SyncCancellation.Token);
            await Store.SaveFiscalEmailAttemptAsync(new FiscalEmailAttempt { FiscalDocumentId=document.Id, Recipient=to, Status="enviado" });
            FiscalSalesMessage = label + " enviada para " + to + ".";
        }
        catch(Exception ex){
            // The SMTP password is masked before the message is cut to 500 characters, so a
            // password that spans the cut point cannot survive in part.
            var message=ex.Message.Trim(); if(!string.IsNullOrEmpty(Settings.Email.Password)) message=message.Replace(Settings.Email.Password,"***",StringComparison.Ordinal); if(message.Length>500) message=message[..500];
            // The document is read again because the variable from the try block is out of scope;
            // if the document itself was not found, no attempt is saved. The failed attempt always
            // has an empty recipient.
            var document=await Store.ReadFiscalDocumentAsync(documentId); if(document is not null) await Store.SaveFiscalEmailAttemptAsync(new FiscalEmailAttempt { FiscalDocumentId=document.Id, Recipient="", Status="falha", Error=message });
            FiscalSalesMessage="Falha no envio por e-mail: "+message;
        }
    }

    /// <summary>
    /// Authorized or contingency documents print themselves. Any other document, such as a rejected
    /// normal attempt, is replaced by the contingency document linked to it through
    /// RelatedDocumentId in the cached list; if there is none, this throws.
    /// </summary>
    FiscalDocument ResolvePrintableFiscalDocument(FiscalDocument document)
    {
        if (document.Status == "autorizada" || document.EmissionMode == "contingencia")
            return document;
        return FiscalDocuments.FirstOrDefault(x=>x.RelatedDocumentId==document.Id && x.EmissionMode=="contingencia")
            ?? throw new InvalidOperationException("Esta tentativa foi rejeitada e não possui DANFE autorizado ou de contingência para exibição.");
    }
    /// <summary>
    /// Authorized documents use the authorized XML (XmlPath), and all others use the signed XML.
    /// The path must exist on disk, and the path is returned, not its contents.
    /// </summary>
    static string FiscalXmlForDanfe(FiscalDocument document)
    {
        var path = document.Status == "autorizada" ? document.XmlPath : document.SignedXmlPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new InvalidOperationException("O XML fiscal necessário para o DANFE não foi encontrado.");
        return path;
    }
    /// <summary>
    /// Uses the same path choice as FiscalXmlForDanfe but answers without throwing; the two must
    /// stay in sync.
    /// </summary>
    static bool HasFiscalXmlForDanfe(FiscalDocument document)
    {
        var path = document.Status == "autorizada" ? document.XmlPath : document.SignedXmlPath;
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    async Task TransmitFiscalSalesBatchAsync(IReadOnlyList<string> saleIds)
    {
        // Does nothing while any other fiscal transmission or pending batch is running.
        if (Store is null || FiscalTransmitBusy || FiscalBatchTransmitting || FiscalPendingBatchBusy) return;
        // Blank ids are dropped, duplicates are removed, and only the first FiscalBatchLimit
        // distinct ids are kept; the rest are ignored without any message.
        var ids=saleIds.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().Take(FiscalBatchLimit).ToList();
        if(ids.Count==0) return;
        FiscalBatchTransmitting=true;
        int authorized=0,processed=0;
        var problems=new List<string>();
        var stopped="";
        try
        {
            foreach(var saleId in ids)
            {
                // Sales missing from the cached list, and cancelled sales, are skipped without
                // being counted as processed.
                var sale=FiscalSales.FirstOrDefault(x=>x.Id==saleId);
                if(sale is null || sale.Status=="cancelada") continue;
                // Looks at the newest normal-mode document that is not voided or cancelled. A sale
                // is skipped when such a document exists in any state other than "preparada", so
                // notes that are authorized or already in progress are not sent again.
                var existing=FiscalDocuments.Where(x=>x.SaleId==saleId && x.EmissionMode=="normal" && x.Status is not ("inutilizada" or "cancelada")).OrderByDescending(x=>x.CreatedAt).FirstOrDefault();
                if(existing is not null && existing.Status!="preparada") continue;
                // StateHasChanged shows the progress text before the long await below.
                processed++; FiscalSalesMessage=$"Transmitindo em lote: {processed} de {ids.Count} · venda #{sale.SaleNumber:000000}…"; StateHasChanged();
                await TransmitFiscalSaleAsync(saleId,"");
                // The outcome is read back from FiscalDocuments without the status filter, so
                // whatever that list holds after the call decides whether this sale counts as
                // authorized.
                var final=FiscalDocuments.Where(x=>x.SaleId==saleId && x.EmissionMode=="normal").OrderByDescending(x=>x.CreatedAt).FirstOrDefault();
                if(final?.Status=="autorizada") authorized++; else
                {
                    problems.Add($"#{sale.SaleNumber:000000}: {FiscalSalesMessage}");
                    // With a document, the batch stops on "retorno_desconhecido" or
                    // "transmitindo", where SEFAZ's answer is unknown. Without a document, it
                    // stops only when the message reports no internet. Any other failure is listed
                    // and the loop moves on to the next sale.
                    if(final is not null ? final.Status is "retorno_desconhecido" or "transmitindo" : FiscalSalesMessage.StartsWith("Internet indisponível",StringComparison.Ordinal))
                    {
                        stopped=$"O lote foi interrompido na venda #{sale.SaleNumber:000000} por falta de retorno da SEFAZ ou de internet.";
                        break;
                    }
                }
            }
        }
        catch(Exception ex)
        {
            // An exception ends the loop, but the counts gathered so far are still reported below.
            stopped="O lote foi interrompido: "+ex.Message;
        }
        finally
        {
            // Cleared in finally so that a failure cannot leave every later fiscal operation
            // blocked.
            FiscalBatchTransmitting=false;
        }
        // Example: 3 processed and 2 authorized gives "Lote concluído: 2 de 3 notas autorizadas.";
        // the singular wording is used only when processed is 1.
        var message=$"Lote concluído: {authorized} de {processed} {(processed==1?"nota autorizada":"notas autorizadas")}.";
        if(stopped.Length>0) message+=" "+stopped;
        if(problems.Count>0) message+=" Verifique: "+string.Join(" | ",problems);
        FiscalSalesMessage=message;
    }

    /// <summary>
    /// Follows the same guard and batch shape as TransmitFiscalSalesBatchAsync, but works on
    /// contingency document ids instead of sale ids.
    /// </summary>
    async Task RetransmitFiscalCorrectionsBatchAsync(IReadOnlyList<string> documentIds)
    {
        if (Store is null || FiscalTransmitBusy || FiscalBatchTransmitting || FiscalPendingBatchBusy) return;
        var ids=documentIds.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().Take(FiscalBatchLimit).ToList();
        if(ids.Count==0) return;
        FiscalBatchTransmitting=true;
        int authorized=0,processed=0;
        var problems=new List<string>();
        var stopped="";
        try
        {
            foreach(var documentId in ids)
            {
                var document=FiscalDocuments.FirstOrDefault(x=>x.Id==documentId);
                // Only rejected contingency documents are taken; documents with error code "539"
                // are skipped without being counted.
                if(document is null || document.EmissionMode!="contingencia" || document.Status!="contingencia_rejeitada" || document.ErrorCode=="539") continue;
                var sale=FiscalSales.FirstOrDefault(x=>x.Id==document.SaleId);
                if(sale is null || sale.Status=="cancelada") continue;
                processed++; FiscalSalesMessage=$"Validando e retransmitindo: {processed} de {ids.Count} · venda #{sale.SaleNumber:000000}…"; StateHasChanged();
                var attempts=await Store.ReadFiscalAttemptsAsync(document.Id);
                // When a document has no stored attempts but does carry an error code or an XML
                // path, its current state is saved as an attempt before retransmission. A null
                // attempts list does not match this pattern.
                if(attempts is { Count: 0 } && (!string.IsNullOrWhiteSpace(document.ErrorCode) || !string.IsNullOrWhiteSpace(document.XmlPath)))
                    await Store.SaveFiscalAttemptAsync(document);
                var draft=await Store.ReadFiscalCorrectionAsync(document.Id);
                // A saved draft is reused unless the product fiscal data changed after the draft's
                // UpdatedAt; in that case the sale is refreshed and the draft is rebuilt from it.
                if(draft is null || await Store.HasNewerProductFiscalAsync(sale,draft.UpdatedAt))
                {
                    sale=await Store.RefreshSaleFiscalAsync(sale);
                    draft=FiscalCorrectionDraft.FromSale(document,sale);
                }
                // Validation runs on the sale with the draft applied. A failure is listed and the
                // sale is skipped without saving or transmitting, but it still counts as
                // processed.
                try { NfceEmissionService.Validate(Settings,draft.ApplyTo(sale),document); }
                catch(Exception ex) { problems.Add($"#{sale.SaleNumber:000000}: {ex.Message}"); continue; }
                // The draft is saved before transmitting, and only when validation passed.
                await Store.SaveFiscalCorrectionAsync(draft);
                await TransmitFiscalDocumentAsync(document.Id);
                var final=FiscalDocuments.FirstOrDefault(x=>x.Id==document.Id);
                if(final?.Status=="autorizada") authorized++;
                else
                {
                    // The document's own error message is preferred; the general message is used
                    // only when that one is empty.
                    problems.Add($"#{sale.SaleNumber:000000}: {(final is null || string.IsNullOrWhiteSpace(final.ErrorMessage)?FiscalSalesMessage:final.ErrorMessage)}");
                    if(final?.Status=="contingencia_pendente_envio")
                    {
                        stopped=$"O lote foi interrompido na venda #{sale.SaleNumber:000000}: SEFAZ indisponível. As notas seguem pendentes de envio.";
                        break;
                    }
                    // An unknown outcome stops the batch, so the situation must be checked with
                    // SEFAZ before trying again.
                    if(final?.Status is "contingencia_sem_resposta" or "transmitindo")
                    {
                        stopped=$"O lote foi interrompido na venda #{sale.SaleNumber:000000} por falta de retorno da SEFAZ. Consulte a situação antes de tentar de novo.";
                        break;
                    }
                }
            }
        }
        catch(Exception ex)
        {
            stopped="O lote foi interrompido: "+ex.Message;
        }
        finally
        {
            FiscalBatchTransmitting=false;
            // Both lists are reloaded from Store even after an exception, after the busy flag has
            // already been cleared.
            FiscalSales=await Store.ReadSalesAsync();
            FiscalDocuments=await Store.ReadFiscalDocumentsAsync();
        }
        var message=$"Retransmissão concluída: {authorized} de {processed} {(processed==1?"nota autorizada":"notas autorizadas")}.";
        if(stopped.Length>0) message+=" "+stopped;
        if(problems.Count>0) message+=" Verifique: "+string.Join(" | ",problems);
        FiscalSalesMessage=message;
    }

    /// <summary>
    /// Checks the lock, then asks for the "pdv.documentos_fiscais" permission before opening the
    /// confirmation.
    /// </summary>
    Task RequestTransmitLastSaleAsync()
        => LastSaleTransmitLocked
        ? ShowToast("A nota da última venda já está sendo emitida e não pode ser emitida novamente. Aguarde.",1800)
        : RequestPermissionAsync("pdv.documentos_fiscais","Transmitir a última venda",AskTransmitLastSaleAsync);

    async Task AskTransmitLastSaleAsync()
    {
        // Checked again because the permission step can take time, during which another request
        // may have taken the lock.
        if (LastSaleTransmitLocked)
        {
            await ShowToast("A nota da última venda já está sendo emitida e não pode ser emitida novamente. Aguarde.",1800);
            return;
        }
        if (Store is null || !Settings.Verified) { await ShowToast("Configure e valide o PDV antes de transmitir notas.",1800); return; }
        if (FiscalBatchTransmitting || FiscalSaleEmissionWaiting || FiscalTransmitBusy)
        {
            await ShowToast("Já existe uma transmissão fiscal em andamento. Aguarde.",1800);
            return;
        }
        // Returns silently while another question dialog is open, before the lock is taken.
        if (PrintQuestionOpen) return;
        // The lock is held while the confirmation dialog is open. It is released by the dialog's
        // second callback, or in finally when the dialog was never opened.
        LastSaleTransmitLocked=true;
        var asked=false;
        try
        {
            FiscalSales=await Store.ReadSalesAsync();
            FiscalDocuments=await Store.ReadFiscalDocumentsAsync();
            // The last sale is the one with the latest Date; a tie goes to the higher SaleNumber.
            var sale=FiscalSales.OrderByDescending(x=>x.Date).ThenByDescending(x=>x.SaleNumber).FirstOrDefault();
            if(sale is null)
            {
                await ShowToast("Nenhuma venda encontrada para transmitir.",1800);
                return;
            }
            if(sale.Status=="cancelada")
            {
                await ShowToast($"A última venda #{sale.SaleNumber:000000} está cancelada e não pode ser transmitida.",1800);
                return;
            }
            var existing=FiscalDocuments.Where(x=>x.SaleId==sale.Id && x.Status is not ("inutilizada" or "cancelada")).OrderByDescending(x=>x.CreatedAt).FirstOrDefault();
            // Any live document, in any mode, blocks a new emission except a normal one still
            // "preparada".
            if(existing is not null && !(existing.EmissionMode=="normal" && existing.Status=="preparada"))
            {
                var existingLabel=existing.DocumentType=="nfe"?"NF-e":"NFC-e";
                await ShowToast(existing.Status=="autorizada"
                    ?$"A {existingLabel} nº {existing.Number} da venda #{sale.SaleNumber:000000} já foi emitida e não pode ser emitida novamente."
                    :$"A última venda #{sale.SaleNumber:000000} já tem {existingLabel} nº {existing.Number} ({existing.Status}). Trate pelo painel Documentos fiscais.",1800);
                return;
            }
            var label=FiscalTransmissionType(sale)=="nfe"?"NF-e":"NFC-e";
            var confirmed=false;
            // The first callback only records confirmation. The second transmits only when the
            // sale was confirmed, and releases the lock either way.
            OpenPrintQuestion(
                $"Emitir {label}?",
                $"Você está emitindo a {label} da venda #{sale.SaleNumber:000000} no valor de {sale.Total:C2}. Deseja continuar?",
                () => { confirmed=true; return Task.CompletedTask; },
                async () =>
                {
                    try { if(confirmed) await TransmitLastSaleAsync(sale.Id); }
                    finally { LastSaleTransmitLocked=false; }
                },
                null,
                "Sim, emitir",
                "Não",false);
            // Set only once the dialog is open, so that finally leaves the lock for the dialog to
            // release.
            asked=true;
        }
        catch(Exception ex)
        {
            AppErrorLog.Write(ex,"Ctrl+F12 - transmitir última venda");
            await ShowToast("Não foi possível transmitir a última venda: "+ex.Message,1800);
        }
        finally
        {
            if(!asked) LastSaleTransmitLocked=false;
        }
    }

    /// <summary>
    /// Runs after the confirmation, so the busy flags, the sale and its documents are all checked
    /// again.
    /// </summary>
    async Task TransmitLastSaleAsync(string saleId)
    {
        if(Store is null) return;
        if(FiscalBatchTransmitting || FiscalSaleEmissionWaiting)
        {
            await ShowToast("Já existe uma transmissão fiscal em andamento. Aguarde.",1800);
            return;
        }
        FiscalSaleEmissionWaiting=true;
        try
        {
            // Waits for other fiscal work to finish, then checks the flags again before starting.
            await WaitForFiscalIdleAsync();
            if(FiscalTransmitBusy || FiscalPendingBatchBusy)
            {
                await ShowToast("Já existe uma transmissão fiscal em andamento. Aguarde.",1800);
                return;
            }
            FiscalSales=await Store.ReadSalesAsync();
            FiscalDocuments=await Store.ReadFiscalDocumentsAsync();
            var sale=FiscalSales.FirstOrDefault(x=>x.Id==saleId);
            if(sale is null || sale.Status=="cancelada")
            {
                await ShowToast("A venda não está mais disponível para transmissão.",1800);
                return;
            }
            var existing=FiscalDocuments.Where(x=>x.SaleId==sale.Id && x.Status is not ("inutilizada" or "cancelada")).OrderByDescending(x=>x.CreatedAt).FirstOrDefault();
            if(existing is not null && !(existing.EmissionMode=="normal" && existing.Status=="preparada"))
            {
                await ShowToast($"A venda #{sale.SaleNumber:000000} já tem nota ({existing.Status}). Trate pelo painel Documentos fiscais.",1800);
                return;
            }
            FiscalSalesMessage=$"Transmitindo a venda #{sale.SaleNumber:000000}…"; StateHasChanged();
            await TransmitFiscalSaleAsync(sale.Id,"");
            // A toast is shown only when the note was not authorized, and it stays up longer
            // (6000) than the other toasts.
            if(!FiscalLastTransmitAuthorized)
                await ShowToast(FiscalSalesMessage,6000);
        }
        catch(Exception ex)
        {
            AppErrorLog.Write(ex,"Ctrl+F12 - transmitir última venda");
            await ShowToast("Não foi possível transmitir a última venda: "+ex.Message,1800);
        }
        finally
        {
            FiscalSaleEmissionWaiting=false;
        }
    }

    /// <summary>
    /// A per-sale choice in FiscalNfeChoices wins over the sale's RequestNfe; a null sale never
    /// requests NF-e.
    /// </summary>
    bool FiscalSaleRequestsNfe(SaleSnapshot? sale)
        => sale is not null && (FiscalNfeChoices.TryGetValue(sale.Id,out var selected) ? selected : sale.RequestNfe);

    /// <summary>
    /// A null sale is treated as "nao_fiscal" with no customer.
    /// </summary>
    string FiscalTransmissionType(SaleSnapshot? sale)
        => FiscalDocumentSelectionPolicy.SelectForTransmission(sale?.DocumentType ?? "nao_fiscal", sale?.Customer, FiscalSaleRequestsNfe(sale));

    async Task ToggleFiscalSaleNfe(string saleId)
    {
        var sale=FiscalSales.FirstOrDefault(x=>x.Id==saleId);
        // Vendas com outro tipo fiscal explícito fazem parte da fila normal; não há NFC-e para trocar.
        if(sale is null || sale.DocumentType!="nao_fiscal")
            return;
        // The toggle flips between NF-e and NFC-e based on the type that would be transmitted now.
        var nextIsNfe=FiscalTransmissionType(sale)!="nfe";
        // Switching to NF-e needs a company customer. Otherwise the recipient form opens and no
        // choice is stored.
        if(nextIsNfe && !FiscalDocumentSelectionPolicy.IsCompanyCustomer(sale.Customer))
        {
            OpenFiscalRecipient(sale);
            return;
        }
        FiscalNfeChoices[saleId]=nextIsNfe;
        var typeMessage=nextIsNfe
            ?$"Venda #{sale.SaleNumber:000000} será transmitida como NF-e modelo 55."
            :$"Venda #{sale.SaleNumber:000000} será transmitida como NFC-e.";
        if(nextIsNfe)
        {
            // Any remaining NF-e issues are added to the message as a warning; the switch still
            // takes effect.
            var pending=await NfePendingForSaleAsync(sale);
            FiscalSalesMessage=typeMessage+pending;
        }
        else
            FiscalSalesMessage=typeMessage;
    }

    /// <summary>
    /// Recipient mode is on while a sale id is set; CloseFiscalRecipient clears it to "".
    /// </summary>
    bool FiscalRecipientMode => FiscalRecipientSaleId.Length>0;

    void OpenFiscalRecipient(SaleSnapshot sale)
    {
        FiscalRecipientSaleId=sale.Id;
        // An existing cnpj customer is cloned into the form. Otherwise the form starts with a
        // blank cnpj customer whose IndIEDest is "9".
        Customer=sale.Customer?.Type=="cnpj"?sale.Customer.Clone():new CustomerData { Type="cnpj", IndIEDest="9" };
        CustomerExtraExpanded=true;CustomerRequestNfe=true;CustomerError="";
        FiscalSalesMessage=$"Venda #{sale.SaleNumber:000000}: informe o cliente com CNPJ para emitir a NF-e.";
        CustomerOpen=true;RequestFocus(FocusTarget.Customer);
    }

    /// <summary>
    /// Checks the sale being finished, captured with the NF-e document settings, before it is
    /// saved. An empty string means there are no issues.
    /// </summary>
    async Task<string> NfePreflightForCurrentSaleAsync(string method,decimal received,int? paymentMethodId)
    {
        if(Store is null) return "";
        var sale=await Store.HydrateSaleFiscalAsync(CaptureSale(method,received,paymentMethodId,Settings.Fiscal.GetDocument("nfe")));
        var issues=FiscalEmissionPreflight.Check(Settings,sale,"nfe");
        return issues.Count==0?"":FiscalEmissionPreflight.Describe(issues,"nfe")+" A venda não foi gravada: corrija e finalize de novo.";
    }

    /// <summary>
    /// Checks a sale that is already saved, mapped for NF-e transmission. The wording is changed to
    /// say the note cannot be emitted yet, rather than that it was not emitted.
    /// </summary>
    async Task<string> NfePendingForSaleAsync(SaleSnapshot sale)
    {
        if(Store is null) return "";
        var hydrated=SaleFiscalDocumentMapper.ForTransmission(
            await Store.HydrateSaleFiscalAsync(sale),
            Settings.Fiscal.GetDocument("nfe"));
        var issues=FiscalEmissionPreflight.Check(Settings,hydrated,"nfe");
        return issues.Count==0?"":" Atenção: "+FiscalEmissionPreflight.Describe(issues,"nfe").Replace("A NF-e não foi emitida","A NF-e ainda não pode ser emitida");
    }

    /// <summary>
    /// Also turns off the NF-e request flag that OpenFiscalRecipient turned on.
    /// </summary>
    void CloseFiscalRecipient() { FiscalRecipientSaleId=""; CustomerOpen=false; CustomerRequestNfe=false; }
}
