/*
 * Follow-up operations on fiscal documents that were already issued or attempted: status query,
 * cancelling a normal attempt that has a contingency counterpart, number voiding (single,
 * resolve-then-void, and batch), archiving a pending item, and starting a sale cancellation.
 * FiscalTransmitBusy stops two single-document operations from overlapping, and
 * FiscalPendingBatchBusy guards the batch. Each operation persists a pending status where needed,
 * calls FiscalOperationService, stores the returned XML plus a FiscalEventRecord, updates the
 * document and sets FiscalSalesMessage. Every operation ends by reloading FiscalDocuments from
 * Store, which callers that chain these methods rely on to see the new statuses.
 */
using Microsoft.AspNetCore.Components;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Models;
using FenviBex.Sync;

namespace FenviBex.Components;

public partial class Main : IDisposable
{
    /// <summary>
    /// Returns silently when there is no store, another operation is running, or the id is not in
    /// the in-memory list. The query result's code and message always overwrite the document's
    /// error fields, but the status changes only in the four recognised cases below.
    /// </summary>
    async Task QueryFiscalDocumentAsync(string documentId)
    {
        if (Store is null || FiscalTransmitBusy) return;
        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        if (document is null) return;
        FiscalTransmitBusy = true;
        // Captured before the query so that printing runs only on a transition into "autorizada".
        // For example, re-querying a note that was already authorized does not print it again.
        var wasAuthorized = document.Status == "autorizada";
        try
        {
            var result = await FiscalOperationService.QueryAsync(
                Settings, document, SyncCancellation.Token);
            // The XML is saved first so that the event record can store its path.
            var xmlPath = SaveFiscalOperationXml(document, "consultas", "consulta", result.Xml);
            await Store.SaveFiscalEventAsync(new FiscalEventRecord
            {
                FiscalDocumentId = document.Id,
                Type = "consulta",
                Status = result.Authorized ? "autorizada" : result.ConfirmedMissing ? "nao_localizada" : "consultada",
                Code = result.Code.ToString(),
                Message = result.Message,
                Protocol = result.Protocol,
                XmlPath = xmlPath
            });
            document.ErrorCode = result.Code.ToString();
            document.ErrorMessage = result.Message;
            // The checks run in order and the first match wins: authorized, then a code the policy
            // treats as already cancelled, then already inutilized, then confirmed missing. Any
            // other result leaves the status unchanged.
            if (result.Authorized)
            {
                document.Status = "autorizada";
                document.Protocol = result.Protocol;
                document.AuthorizationAt = DateTimeOffset.Now;
            }
            else if (FiscalCancellationPolicy.IsAlreadyCancelled(result.Code))
            {
                document.Status = "cancelada";
                document.Protocol = result.Protocol;
            }
            else if (FiscalCancellationPolicy.IsAlreadyInutilized(result.Code))
            {
                document.Status = "inutilizada";
                document.Protocol = result.Protocol;
            }
            else if (result.ConfirmedMissing)
            {
                // The confirmed-missing status is split by emission mode, because
                // VoidNormalFiscalDocumentAsync accepts either value.
                document.Status = FiscalEmissionMode.IsNormal(document.EmissionMode)
                    ? "normal_inexistente_confirmada"
                    : "contingencia_inexistente_confirmada";
            }
            await Store.UpdateFiscalDocumentAsync(document);
            FiscalSalesMessage = $"Consulta da {(document.DocumentType == "nfe" ? "NF-e" : "NFC-e")} série {document.Series}, nº {document.Number}: {result.Code} — {result.Message}";
            // Print behavior is skipped when a contingency document points to this one through
            // RelatedDocumentId.
            if (result.Authorized && !wasAuthorized &&
                !FiscalDocuments.Any(x => x.RelatedDocumentId == document.Id && x.EmissionMode == "contingencia"))
            {
                // First throws if the sale is not in FiscalSales. The catch below turns that into
                // a user message.
                var sale = await Store.HydrateSaleFiscalAsync(FiscalSales.First(x => x.Id == document.SaleId));
                await ApplyFiscalPrintBehaviorAsync(sale, document);
            }
        }
        catch (Exception ex) { FiscalSalesMessage = "Não foi possível concluir a consulta: " + ex.Message; }
        finally
        {
            // Runs on success and on failure, so the list reflects the persisted state before the
            // busy flag is released.
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            FiscalTransmitBusy = false;
        }
    }

    /// <summary>
    /// Requires the document to be authorized or to have a cancellation already pending, and
    /// requires a related contingency document with a non-blank access key. That key is embedded in
    /// the cancellation reason.
    /// </summary>
    async Task CancelNormalFiscalDocumentAsync(string documentId)
    {
        if (Store is null || FiscalTransmitBusy) return;
        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        if (document is null) return;
        var contingency = FiscalDocuments.FirstOrDefault(x => x.RelatedDocumentId == document.Id && x.EmissionMode == "contingencia");
        if (document.Status is not ("autorizada" or "normal_cancelamento_pendente") ||
            contingency is null || string.IsNullOrWhiteSpace(contingency.AccessKey))
        {
            FiscalSalesMessage = "O cancelamento desta tentativa normal exige autorização e a chave da NFC-e emitida em contingência.";
            return;
        }
        FiscalTransmitBusy = true;
        // The pending status is persisted before the remote call. If the call fails, the document
        // stays in a status that passes the precondition above, so the cancellation can be
        // retried.
        document.Status = "normal_cancelamento_pendente";
        try
        {
            await Store.UpdateFiscalDocumentAsync(document);
            string reason = "Operação acobertada pela NFC-e em contingência chave " + contingency.AccessKey + ".";
            var result = await FiscalOperationService.CancelAsync(
                Settings, document, reason, SyncCancellation.Token);
            var xmlPath = SaveFiscalOperationXml(document, "eventos", "cancelamento", result.Xml);
            await Store.SaveFiscalEventAsync(new FiscalEventRecord
            {
                FiscalDocumentId = document.Id,
                Type = "cancelamento",
                Status = result.Authorized ? "homologado" : "rejeitado",
                Code = result.Code.ToString(),
                Message = result.Message,
                Protocol = result.Protocol,
                XmlPath = xmlPath
            });
            // A rejected cancellation reverts the status to "autorizada". Only an exception leaves
            // it pending.
            document.Status = result.Authorized ? "cancelada" : "autorizada";
            document.CancellationJustification = reason;
            document.ErrorCode = result.Code.ToString();
            document.ErrorMessage = result.Message;
            await Store.UpdateFiscalDocumentAsync(document);
            FiscalSalesMessage = $"Cancelamento da NFC-e série {document.Series}, nº {document.Number}: {result.Code} — {result.Message}";
        }
        catch (Exception ex)
        {
            document.Status = "normal_cancelamento_pendente";
            document.ErrorMessage = FiscalConfiguration.ErrorDetail(ex);
            await Store.UpdateFiscalDocumentAsync(document);
            FiscalSalesMessage = "Cancelamento pendente: " + document.ErrorMessage;
        }
        finally { FiscalDocuments = await Store.ReadFiscalDocumentsAsync(); FiscalTransmitBusy = false; }
    }
    /// <summary>
    /// Accepts the confirmed-nonexistent statuses, a pending void, or any status and error-code
    /// pair that CanVoidRejected allows. Everything else only gets a message.
    /// </summary>
    async Task VoidNormalFiscalDocumentAsync(string documentId)
    {
        if (Store is null || FiscalTransmitBusy) return;
        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        if (document is null || (document.Status is not (
            "normal_inexistente_confirmada" or "contingencia_inexistente_confirmada" or "normal_inutilizacao_pendente") &&
            !FiscalCancellationPolicy.CanVoidRejected(document.Status, document.ErrorCode)))
        {
            FiscalSalesMessage = "O número somente pode ser inutilizado após rejeição confirmada ou consulta que confirme que a nota não existe.";
            return;
        }
        // Kept so that a plain rejection restores the status the document had before the void
        // attempt.
        var previousStatus = document.Status;
        bool queryAfterVoid = false;
        FiscalTransmitBusy = true; document.Status = "normal_inutilizacao_pendente";
        try
        {
            await Store.UpdateFiscalDocumentAsync(document);
            var result = await FiscalOperationService.VoidNumberAsync(
                Settings, document, "Numeração reservada para documento fiscal não autorizado.", SyncCancellation.Token);
            var xmlPath = SaveFiscalOperationXml(document, "eventos", "inutilizacao", result.Xml);
            await Store.SaveFiscalEventAsync(new FiscalEventRecord { FiscalDocumentId = document.Id, Type = "inutilizacao", Status = result.Authorized ? "homologada" : "rejeitada", Code = result.Code.ToString(), Message = result.Message, Protocol = result.Protocol, XmlPath = xmlPath });
            // Three outcomes: authorized becomes "inutilizada"; a code that RequiresQueryAfterVoid
            // flags becomes "numero_utilizado_outra_chave"; any other rejection restores
            // previousStatus. For example, a rejected void of a "normal_inexistente_confirmada"
            // note without the flag returns it to that status.
            queryAfterVoid = FiscalCancellationPolicy.RequiresQueryAfterVoid(result.Code);
            document.Status = result.Authorized ? "inutilizada" : queryAfterVoid ? "numero_utilizado_outra_chave" : previousStatus;
            document.Protocol = result.Protocol;
            document.ErrorCode = result.Code.ToString();
            document.ErrorMessage = result.Message;
            await Store.UpdateFiscalDocumentAsync(document);
            FiscalSalesMessage = $"Inutilização da {(document.DocumentType == "nfe" ? "NF-e" : "NFC-e")} série {document.Series}, nº {document.Number}: {result.Code} — {result.Message}";
        }
        catch (Exception ex) { document.Status = "normal_inutilizacao_pendente"; document.ErrorMessage = FiscalConfiguration.ErrorDetail(ex); await Store.UpdateFiscalDocumentAsync(document); FiscalSalesMessage = "Inutilização pendente: " + document.ErrorMessage; }
        finally { FiscalDocuments = await Store.ReadFiscalDocumentsAsync(); await RefreshContingencyStatusAsync(); FiscalTransmitBusy = false; }
        // The text is appended after finally, to the message set in try. It stays false when an
        // exception occurred, so the failure message is left as is.
        if (queryAfterVoid)
            FiscalSalesMessage += " A numeração já foi utilizada na SEFAZ e não pode ser inutilizada; a pendência foi encerrada sem alterar a venda.";
    }
    /// <summary>
    /// For uncertain transmission statuses, or error codes "539" and "613", the document is queried
    /// first so that the void decision uses the status SEFAZ reports. The document is then looked
    /// up again, because the query replaced FiscalDocuments.
    /// </summary>
    async Task ResolveAndVoidFiscalDocumentAsync(string documentId)
    {
        if (Store is null || FiscalTransmitBusy) return;
        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        if (document is null) return;
        if (document.Status is "retorno_desconhecido" or "transmitindo" or "contingencia_sem_resposta" or "contingencia_pendente_envio" or "contingencia_gerada" ||
            document.ErrorCode is "539" or "613")
        {
            // The query itself returns early if another operation is running, in which case the
            // status seen afterwards is unchanged.
            await QueryFiscalDocumentAsync(document.Id);
            document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        }
        if (document is null) return;
        if (document.Status == "autorizada")
        {
            FiscalSalesMessage = "A SEFAZ confirmou que esta nota está autorizada; ela não pode ser inutilizada.";
            return;
        }
        // Finished outcomes end silently. Any other status goes to the void method, which applies
        // its own precondition and may only set a message.
        if (document.Status is "cancelada" or "inutilizada" or "numero_utilizado_outra_chave") return;
        await VoidNormalFiscalDocumentAsync(document.Id);
    }
    /// <summary>
    /// Processes every pending-like document oldest first, taking a snapshot of ids before any of
    /// them changes.
    /// </summary>
    async Task VoidFiscalPendingsAsync()
    {
        if (Store is null || FiscalTransmitBusy || FiscalPendingBatchBusy) return;
        FiscalPendingBatchBusy = true;
        int inutilized = 0, closed = 0, unresolved = 0;
        try
        {
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            var ids = FiscalDocuments
                .Where(x => x.Status is "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada" or
                    "retorno_desconhecido" or "transmitindo" or "contingencia_sem_resposta" or
                    "contingencia_pendente_envio" or "contingencia_gerada" or
                    "contingencia_inexistente_confirmada" or "normal_inexistente_confirmada" or
                    "normal_inutilizacao_pendente")
                .OrderBy(x => x.CreatedAt)
                .Select(x => x.Id)
                .ToList();
            foreach (var id in ids)
            {
                // The batch flag is cleared only for the duration of each per-document call and
                // set again before counting.
                FiscalPendingBatchBusy = false;
                await ResolveAndVoidFiscalDocumentAsync(id);
                FiscalPendingBatchBusy = true;
                // The count reads the list as reloaded by the inner calls. For example, three ids
                // ending as "inutilizada", "numero_utilizado_outra_chave" and an unchanged
                // "rejeitada" give 1, 1 and 1. A document no longer found counts as unresolved.
                var document = FiscalDocuments.FirstOrDefault(x => x.Id == id);
                if (document?.Status == "inutilizada") inutilized++;
                else if (document?.Status == "numero_utilizado_outra_chave") closed++;
                else unresolved++;
            }
            // If an exception escapes the loop, this summary is replaced by the interruption
            // message and the partial counts are lost.
            FiscalSalesMessage = $"Inutilização em lote concluída: {inutilized} numeração(ões) inutilizada(s), {closed} já utilizada(s) por outra chave e {unresolved} pendência(s) sem conclusão. Nenhuma venda foi apagada.";
        }
        catch (Exception ex)
        {
            FiscalSalesMessage = "A inutilização em lote foi interrompida: " + ex.Message;
        }
        finally
        {
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            await RefreshContingencyStatusAsync();
            FiscalPendingBatchBusy = false;
        }
    }

    /// <summary>
    /// Completed documents get their own refusal. Beyond that, only the listed statuses can be
    /// archived, so "transmitindo" and "normal_inutilizacao_pendente" are refused even though the
    /// batch processes them.
    /// </summary>
    async Task ArchiveFiscalDocumentAsync(string documentId)
    {
        if (Store is null || FiscalTransmitBusy || FiscalPendingBatchBusy) return;
        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        if (document is null) return;
        if (document.Status is "autorizada" or "cancelada" or "inutilizada")
        {
            FiscalSalesMessage = "Documento fiscal concluído não pode ser arquivado como pendência.";
            return;
        }
        if (document.Status is not ("rejeitada" or "erro" or "pendente_ajuste" or
            "contingencia_rejeitada" or "retorno_desconhecido" or
            "contingencia_sem_resposta" or "contingencia_pendente_envio" or
            "contingencia_gerada" or "contingencia_inexistente_confirmada" or
            "normal_inexistente_confirmada" or "numero_utilizado_outra_chave"))
        {
            FiscalSalesMessage = "Esta situação fiscal não pode ser arquivada.";
            return;
        }
        FiscalTransmitBusy = true;
        try
        {
            document.Status = "arquivada";
            // ProcessingStartedAt is cleared along with the status change. The updated document is
            // then written both as the current record and through SaveFiscalAttemptAsync.
            document.ProcessingStartedAt = null;
            await Store.UpdateFiscalDocumentAsync(document);
            await Store.SaveFiscalAttemptAsync(document);
            FiscalSalesMessage = $"Pendência da {(document.DocumentType == "nfe" ? "NF-e" : "NFC-e")} série {document.Series}, nº {document.Number} arquivada somente neste PDV. A venda e o histórico fiscal foram preservados.";
        }
        catch (Exception ex)
        {
            FiscalSalesMessage = "Não foi possível arquivar a pendência: " + ex.Message;
        }
        finally
        {
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            await RefreshContingencyStatusAsync();
            FiscalTransmitBusy = false;
        }
    }

    /// <summary>
    /// The target is either "sale:&lt;id&gt;" or a fiscal document id. For "sale:42", document is
    /// null and saleId is "42". For a document id, saleId comes from the document; if that id is
    /// not found, the target itself is used.
    /// </summary>
    Task RequestSaleCancellationAsync(string target)
    {
        if (CurrentUser is null) return Task.CompletedTask;
        var document = target.StartsWith("sale:", StringComparison.Ordinal) ? null : FiscalDocuments.FirstOrDefault(x => x.Id == target);
        var saleId = document?.SaleId ?? target.Replace("sale:", "", StringComparison.Ordinal);
        // The sale number is zero-padded to six digits, so 42 becomes "000042". An unknown sale
        // produces an empty number.
        var description = $"Cancelar venda #{FiscalSales.FirstOrDefault(x => x.Id == saleId)?.SaleNumber:000000}";
        // Users with "pdv.cancelar_venda" cancel directly. Otherwise a supervisor is asked, and
        // the cancellation runs under the authorizer that approves it.
        if (CurrentUser.Can("pdv.cancelar_venda")) return ExecuteSaleCancellationAsync(saleId, document, CurrentUser);
        return RequestSupervisorPermissionAsync("pdv.cancelar_venda", description,
            authorizer => ExecuteSaleCancellationAsync(saleId, document, authorizer));
    }
}
