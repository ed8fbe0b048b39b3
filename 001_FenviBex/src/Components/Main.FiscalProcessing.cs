/*
 * Runs the fiscal pending-document batch, either on request or from a background loop that repeats
 * every FiscalAutoIntervalMs after one immediate run. Normal NFC-e attempts that have a
 * contingency copy are handled first, oldest first: an unknown outcome is queried, then the
 * attempt is cancelled or voided, and only after that is its linked contingency transmitted.
 * Contingencies with no linked normal attempt are handled in a second pass. FiscalPendingBatchBusy
 * and FiscalTransmitBusy are shared with the sale screens. Background runs consume a per-document
 * attempt budget and stop as soon as a sale emission is waiting.
 */
namespace FenviBex.Components;

using FenviBex.Models;

public partial class Main
{
    private async Task ProcessFiscalPendingsAsync() =>
        await ProcessFiscalPendingsCoreAsync(false);

    /// <summary>
    /// Selects normal NFC-e attempts still in an open state, but only those referenced by a
    /// contingency document through RelatedDocumentId, ordered by creation time. The automatic
    /// trigger also uses this list to count retryable work.
    /// </summary>
    private static List<string> FiscalPendingNormalIds(List<FiscalDocument> documents) =>
        documents
            .Where(x => x.EmissionMode == "normal" && x.DocumentType == "nfce"
                && x.Status is "retorno_desconhecido" or "transmitindo" or "autorizada"
                    or "normal_inexistente_confirmada" or "normal_cancelamento_pendente"
                    or "normal_inutilizacao_pendente")
            .Where(x => documents.Any(c => c.RelatedDocumentId == x.Id && c.EmissionMode == "contingencia"))
            .OrderBy(x => x.CreatedAt)
            .Select(x => x.Id)
            .ToList();

    /// <summary>
    /// Selects contingency documents with no RelatedDocumentId that still await sending or a reply.
    /// Linked contingencies are left out because the first pass sends them only after their normal
    /// attempt is closed.
    /// </summary>
    private static List<string> FiscalPendingStandaloneIds(List<FiscalDocument> documents) =>
        documents
            .Where(x => x.EmissionMode == "contingencia" && string.IsNullOrWhiteSpace(x.RelatedDocumentId)
                && x.Status is "contingencia_pendente_envio" or "contingencia_gerada" or "contingencia_sem_resposta")
            .OrderBy(x => x.CreatedAt)
            .Select(x => x.Id)
            .ToList();

    /// <summary>
    /// Processa as pendências fiscais em ordem cronológica: cancela ou inutiliza as tentativas
    /// normais abandonadas e transmite/recupera as cópias de contingência. Retorna quantas NFC-e
    /// em contingência foram efetivamente autorizadas, para o chamador informar o operador.
    /// </summary>
    private async Task<int> ProcessFiscalPendingsCoreAsync(bool automatic)
    {
        // A second batch or an ongoing transmission returns 0 without touching any flag, so the
        // caller sees nothing transmitted.
        if (Store is null || FiscalTransmitBusy || FiscalPendingBatchBusy)
        {
            return 0;
        }

        FiscalPendingBatchBusy = true;
        FiscalAutoProcessing = automatic;
        var previousMessage = FiscalSalesMessage;
        var resolved = 0;
        var transmitted = 0;

        try
        {
            // Both lists are reloaded from the store so the batch starts from persisted state, not
            // from the screen's copy.
            FiscalSales = await Store.ReadSalesAsync();
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            var normalIds = FiscalPendingNormalIds(FiscalDocuments);

            foreach (var normalId in normalIds)
            {
                // A waiting sale emission ends an automatic batch at once; the documents not
                // reached stay pending for the next cycle.
                if (automatic && FiscalSaleEmissionWaiting) break;
                // Each automatic pass spends one attempt for the document before any work is done.
                // Manual runs ignore the counter.
                if (automatic && !TakeFiscalAutoAttempt(normalId)) continue;
                var normal = FiscalDocuments.FirstOrDefault(x => x.Id == normalId);
                if (normal is not null)
                {
                    // An unknown or in-flight result is queried first, so a cancel or void is not
                    // issued against an outcome nobody knows.
                    if (normal.Status is "retorno_desconhecido" or "transmitindo")
                        await QueryFiscalDocumentAsync(normal.Id);
                    // The document is looked up again after each call because the call may replace
                    // FiscalDocuments or change this entry's Status.
                    normal = FiscalDocuments.FirstOrDefault(x => x.Id == normalId);
                    if (normal?.Status is "autorizada" or "normal_cancelamento_pendente")
                        await CancelNormalFiscalDocumentAsync(normal.Id);
                    else if (normal?.Status is "normal_inexistente_confirmada" or "normal_inutilizacao_pendente")
                        await VoidNormalFiscalDocumentAsync(normal.Id);
                    normal = FiscalDocuments.FirstOrDefault(x => x.Id == normalId);
                    // Only attempts closed during this run are counted, because the selection
                    // already excludes documents that were cancelled or voided before.
                    if (normal?.Status is "cancelada" or "inutilizada")
                    {
                        resolved++;

                        var contingency = FiscalDocuments.FirstOrDefault(x => x.RelatedDocumentId == normal.Id && x.EmissionMode == "contingencia");
                        // A contingency with no reply is queried before sending, since it may
                        // already have been received.
                        if (contingency?.Status == "contingencia_sem_resposta")
                        {
                            await QueryFiscalDocumentAsync(contingency.Id);
                            contingency = FiscalDocuments.FirstOrDefault(x => x.Id == contingency.Id);
                        }
                        if (contingency?.Status is "contingencia_pendente_envio" or "contingencia_gerada")
                        {
                            await TransmitFiscalDocumentAsync(contingency.Id);
                            // A contingency counts as transmitted only when its stored status has
                            // become "autorizada". A rejection or a send with no reply is not
                            // counted.
                            if (FiscalDocuments.FirstOrDefault(x => x.Id == contingency.Id)?.Status == "autorizada")
                                transmitted++;
                        }
                    }
                }
            }

            // Reloaded because the first pass changed statuses. Standalone contingencies are
            // selected from the fresh list.
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            var contingencyIds = FiscalPendingStandaloneIds(FiscalDocuments);
            foreach (var contingencyId in contingencyIds)
            {
                if (automatic && FiscalSaleEmissionWaiting) break;
                if (automatic && !TakeFiscalAutoAttempt(contingencyId)) continue;
                var contingency = FiscalDocuments.FirstOrDefault(x => x.Id == contingencyId);
                if (contingency?.Status == "contingencia_sem_resposta")
                {
                    await QueryFiscalDocumentAsync(contingency.Id);
                    contingency = FiscalDocuments.FirstOrDefault(x => x.Id == contingencyId);
                }
                if (contingency?.Status is "contingencia_pendente_envio" or "contingencia_gerada")
                {
                    await TransmitFiscalDocumentAsync(contingency.Id);
                    if (FiscalDocuments.FirstOrDefault(x => x.Id == contingency.Id)?.Status == "autorizada")
                        transmitted++;
                }
            }

            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            FiscalSalesMessage = $"Processamento concluído: {resolved} tentativa(s) normal(is) cancelada(s) ou inutilizada(s) e {transmitted} contingência(s) autorizada(s). As situações sem conclusão permanecem pendentes.";
        }
        catch (Exception exception)
        {
            // Only automatic runs write to the error log. In that case the finally block also puts
            // back the operator's earlier message, so the failure text never stays on screen.
            if (automatic) AppErrorLog.Write(exception, "Fiscal: envio automático das contingências");
            FiscalSalesMessage = "O processamento das pendências foi interrompido: " + exception.Message;
        }
        finally
        {
            try
            {
                // Store was checked for null at entry. Reloading and refreshing the contingency
                // status here keeps the screen consistent even after an exception.
                FiscalDocuments = await Store!.ReadFiscalDocumentsAsync();
                await RefreshContingencyStatusAsync();
            }
            finally
            {
                // A background batch leaves FiscalSalesMessage as it was before the run, so it
                // does not overwrite what the operator is reading.
                if (automatic)
                    FiscalSalesMessage = previousMessage;
                FiscalAutoProcessing = false;
                FiscalPendingBatchBusy = false;
            }
        }

        return transmitted;
    }

    /// <summary>Limita a repetição automática de um documento para nunca monopolizar a SEFAZ.</summary>
    private bool TakeFiscalAutoAttempt(string documentId)
    {
        // A document that has never been tried reads as 0. If FiscalAutoMaxAttempts were 3, the
        // first three calls would return true and every later call would return false.
        var attempts = FiscalAutoAttempts.GetValueOrDefault(documentId);
        if (attempts >= FiscalAutoMaxAttempts) return false;
        FiscalAutoAttempts[documentId] = attempts + 1;
        return true;
    }

    /// <summary>
    /// Circuito de envio automático: uma tarefa única e um único loop por tela, a cada
    /// 5 min, só quando o backend existe, a aba está inativa e a internet responde.
    /// As contingências recém-geradas são enviadas de imediato sem esperar o intervalo.
    /// </summary>
    private void StartFiscalAutoProcessing()
    {
        // The started flag allows only one loop per component, however often this is called.
        if (FiscalAutoStarted) return;
        FiscalAutoStarted = true;
        var token = SyncCancellation.Token;
        // The loop runs on the thread pool. Cancelling SyncCancellation ends it during the delay.
        _ = Task.Run(async () =>
        {
            // Uma única tentativa imediata: se há pendência e a internet estiver
            // disponível, não espera o intervalo de 5 minutos para transmitir.
            await RunFiscalAutoProcessingAsync();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(FiscalAutoIntervalMs, token);
                }
                catch (OperationCanceledException) { break; }
                await RunFiscalAutoProcessingAsync();
            }
        });
    }

    /// <summary>Indica quando o envio automático não deve começar: sem banco, com transmissão em curso, emissão aguardando ou pagamento aberto.</summary>
    private bool FiscalAutoBlocked => Store is null || FiscalTransmitBusy || FiscalPendingBatchBusy
        || FiscalSaleEmissionWaiting || PaymentOpen;

    /// <summary>
    /// Runs the cheap checks first (blocked, any retryable document left, internet reachable) and
    /// only then starts an automatic batch. Exceptions are logged and never reach the loop.
    /// </summary>
    private async Task RunFiscalAutoProcessingAsync()
    {
        try
        {
            if (FiscalAutoBlocked) return;
            var documents = await Store!.ReadFiscalDocumentsAsync();
            // Counts only documents that still have automatic attempts left. The same selectors as
            // the batch are used so both agree on what is pending.
            var automaticallyRetryable = FiscalPendingNormalIds(documents)
                .Concat(FiscalPendingStandaloneIds(documents))
                .Count(id => FiscalAutoAttempts.GetValueOrDefault(id) < FiscalAutoMaxAttempts);
            if (automaticallyRetryable == 0) return;
            // Confirma a internet real antes de iniciar o lote.
            if (!(await Sync.InternetAvailabilityProbe.CheckAsync(SyncCancellation.Token)).Available) return;
            // Checked again because the internet probe awaits, and the operator may have started a
            // sale or payment meanwhile.
            if (FiscalAutoBlocked) return; // o operador tomou o controle
            var transmitted = await ProcessFiscalPendingsCoreAsync(true);
            if (transmitted > 0)
                _ = InvokeAsync(() => ShowToast(transmitted == 1
                    ? "1 NFC-e em contingência enviada e autorizada automaticamente."
                    : $"{transmitted} NFC-e em contingência enviadas e autorizadas automaticamente.",
                    1800));
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Fiscal: envio automático das contingências");
        }
    }

    /// <summary>Aguarda qualquer transmissão em curso (venda, pendência ou cancelamento) terminar.</summary>
    private async Task WaitForFiscalIdleAsync()
    {
        // Polls every 250 ms for at most 90 seconds. On timeout it returns silently, so callers
        // cannot tell idle apart from still busy.
        var limit = DateTime.UtcNow.AddSeconds(90);
        while ((FiscalTransmitBusy || FiscalPendingBatchBusy) && DateTime.UtcNow < limit)
            await Task.Delay(250);
    }

    /// <summary>Grava o XML de retorno de cancelamento/inutilização na pasta de eventos.</summary>
    private string SaveFiscalOperationXml(FiscalDocument document, string folderName, string operation, string xml)
    {
        // An empty reply writes nothing and returns "", which ends up as the event's XmlPath.
        if (string.IsNullOrWhiteSpace(xml)) return "";
        var folder = Path.Combine(Settings.Fiscal.XmlFolder, folderName);
        Directory.CreateDirectory(folder);
        // For example, series 1, number 42 and operation "cancelamento" give
        // nfce-1-000000042-cancelamento-<local timestamp to the millisecond>.xml. The timestamp
        // keeps repeated operations from overwriting each other.
        var path = Path.Combine(folder, $"nfce-{document.Series}-{document.Number:D9}-{operation}-{DateTime.Now:yyyyMMddHHmmssfff}.xml");
        File.WriteAllText(path, xml);
        return path;
    }
}
