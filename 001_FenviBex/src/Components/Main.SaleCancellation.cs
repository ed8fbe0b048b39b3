/*
 * Cancels a sale after the operator's request has been authorized, and settles its fiscal document
 * with SEFAZ first when there is one. An authorized NFC-e is cancelled; a number that was never
 * authorized is voided; an unknown outcome is queried, and the method then calls itself again with
 * the updated document. Only after the fiscal side is confirmed does the store reverse the sale
 * and a receipt get printed. Every failure path leaves the sale untouched and puts the reason in
 * FiscalSalesMessage. FiscalTransmitBusy is held for the whole operation and is released in the
 * finally block.
 */
namespace FenviBex.Components;

using FenviBex.Models;

public partial class Main
{
    private async Task ExecuteSaleCancellationAsync(string saleId, FiscalDocument? document, PdvUser authorizer)
    {
        // FiscalTransmitBusy also stops re-entry, which is why it is lowered before each recursive
        // call below.
        if (Store is null || CurrentUser is null || FiscalTransmitBusy)
        {
            return;
        }

        // The sale is looked up in the in-memory FiscalSales list, so it has to be loaded before
        // this is called.
        var sale = FiscalSales.FirstOrDefault(x => x.Id == saleId);
        if (sale is null)
        {
            FiscalSalesMessage = "Venda não encontrada no banco local.";
            return;
        }

        if (sale.Status == "cancelada")
        {
            FiscalSalesMessage = "Esta venda já está cancelada.";
            return;
        }

        if (await Store.SaleHasExchangeAsync(saleId))
        {
            FiscalSalesMessage = "Esta venda já teve troca e não pode ser cancelada.";
            return;
        }

        // Stay empty when no fiscal event is issued, for example when the document is null or
        // already cancelled, and are passed as they are to the receipt.
        var eventProtocol = "";
        var eventLabel = "";
        FiscalTransmitBusy = true;
        try
        {
            if (document is not null)
            {
                if (document.Status is "autorizada" or "normal_cancelamento_pendente")
                {
                    // The pending status is saved before contacting SEFAZ. If the request throws,
                    // the document keeps that status, and the pending batch can retry the
                    // cancellation later.
                    document.Status = "normal_cancelamento_pendente";
                    await Store.UpdateFiscalDocumentAsync(document);
                    Fiscal.FiscalOperationResult result;
                    try
                    {
                        result = await Fiscal.FiscalOperationService.CancelAsync(
                            Settings,
                            document,
                            "Cancelamento da venda solicitado pelo operador do PDV.",
                            SyncCancellation.Token);
                    }
                    catch (Exception exception)
                    {
                        document.ErrorMessage = exception.Message;
                        await Store.UpdateFiscalDocumentAsync(document);
                        FiscalSalesMessage = "A SEFAZ não confirmou o cancelamento. Nenhum estorno foi realizado: " + exception.Message;
                        return;
                    }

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
                    // A rejected cancellation puts the document back to "autorizada", so the sale
                    // stays valid and can be cancelled again.
                    document.Status = result.Authorized ? "cancelada" : "autorizada";
                    document.CancellationJustification = "Cancelamento da venda solicitado pelo operador do PDV.";
                    document.ErrorCode = result.Code.ToString();
                    document.ErrorMessage = result.Message;
                    await Store.UpdateFiscalDocumentAsync(document);
                    if (!result.Authorized)
                    {
                        FiscalSalesMessage = $"A SEFAZ não autorizou o cancelamento ({result.Code} — {result.Message}). Nenhum estorno foi realizado.";
                        return;
                    }

                    eventProtocol = result.Protocol;
                    eventLabel = "Protocolo de cancelamento";
                }
                else if (document.Status is "normal_inexistente_confirmada" or "normal_inutilizacao_pendente" or "preparada"
                    || Fiscal.FiscalCancellationPolicy.CanVoidRejected(document.Status, document.ErrorCode))
                {
                    var previousStatus = document.Status;
                    document.Status = "normal_inutilizacao_pendente";
                    await Store.UpdateFiscalDocumentAsync(document);
                    Fiscal.FiscalOperationResult result;
                    try
                    {
                        result = await Fiscal.FiscalOperationService.VoidNumberAsync(
                            Settings,
                            document,
                            "Numeração reservada para venda cancelada e não autorizada.",
                            SyncCancellation.Token);
                    }
                    catch (Exception exception)
                    {
                        document.ErrorMessage = exception.Message;
                        await Store.UpdateFiscalDocumentAsync(document);
                        FiscalSalesMessage = "A SEFAZ não confirmou a inutilização. Nenhum estorno foi realizado: " + exception.Message;
                        return;
                    }

                    var xmlPath = SaveFiscalOperationXml(document, "eventos", "inutilizacao", result.Xml);
                    await Store.SaveFiscalEventAsync(new FiscalEventRecord
                    {
                        FiscalDocumentId = document.Id,
                        Type = "inutilizacao",
                        Status = result.Authorized ? "homologada" : "rejeitada",
                        Code = result.Code.ToString(),
                        Message = result.Message,
                        Protocol = result.Protocol,
                        XmlPath = xmlPath
                    });
                    // A rejected void restores the status the document had before, rather than
                    // leaving it pending.
                    document.Status = result.Authorized ? "inutilizada" : previousStatus;
                    document.Protocol = result.Protocol;
                    document.ErrorCode = result.Code.ToString();
                    document.ErrorMessage = result.Message;
                    await Store.UpdateFiscalDocumentAsync(document);
                    // Some reply codes mean the number is already in use, so the outcome is
                    // queried. The busy flag is lowered around the query and restored afterwards.
                    // If the query finds the document authorized, the recursive call takes the
                    // cancel branch; if it finds it cancelled or voided, the call goes straight to
                    // cancelling the sale.
                    if (Fiscal.FiscalCancellationPolicy.RequiresQueryAfterVoid(result.Code))
                    {
                        document.Status = "retorno_desconhecido";
                        await Store.UpdateFiscalDocumentAsync(document);
                        FiscalTransmitBusy = false;
                        await QueryFiscalDocumentAsync(document.Id);
                        FiscalTransmitBusy = true;
                        document = FiscalDocuments.FirstOrDefault(x => x.Id == document.Id);
                        if (document is null || document.Status is not ("autorizada" or "inutilizada" or "cancelada"))
                        {
                            FiscalSalesMessage = "O número está utilizado, mas a consulta não confirmou uma situação que permita concluir o cancelamento. Nenhum estorno foi realizado.";
                            return;
                        }

                        FiscalTransmitBusy = false;
                        await ExecuteSaleCancellationAsync(saleId, document, authorizer);
                        return;
                    }

                    if (!result.Authorized)
                    {
                        FiscalSalesMessage = $"A SEFAZ não autorizou a inutilização ({result.Code} — {result.Message}). Nenhum estorno foi realizado.";
                        return;
                    }

                    eventProtocol = result.Protocol;
                    eventLabel = "Protocolo de inutilização";
                }
                else if (document.Status is "retorno_desconhecido" or "transmitindo" or "contingencia_sem_resposta")
                {
                    FiscalTransmitBusy = false;
                    await QueryFiscalDocumentAsync(document.Id);
                    FiscalTransmitBusy = true;
                    document = FiscalDocuments.FirstOrDefault(x => x.Id == document.Id);
                    if (document is null
                        || document.Status is not ("autorizada" or "normal_inexistente_confirmada" or "inutilizada" or "cancelada"))
                    {
                        FiscalSalesMessage = "A situação fiscal não foi confirmada pela SEFAZ. Nenhum estorno foi realizado.";
                        return;
                    }

                    FiscalTransmitBusy = false;
                    await ExecuteSaleCancellationAsync(saleId, document, authorizer);
                    return;
                }
                else if ((document.ErrorCode != "539"
                    || document.Status is not ("rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada"))
                    && document.Status is not ("cancelada" or "inutilizada"))
                {
                    FiscalSalesMessage = "Este documento fiscal ainda não permite cancelar a venda com segurança. Nenhum estorno foi realizado.";
                    return;
                }
            }

            // A null document yields empty fiscal fields, so a sale without any NFC-e is reversed
            // with no fiscal reference.
            var cancellation = new SaleCancellation
            {
                SaleId = sale.Id,
                OperatorId = CurrentUser.Id,
                OperatorName = CurrentUser.Name,
                AuthorizerId = authorizer.Id,
                AuthorizerName = authorizer.Name,
                Reason = "Cancelamento da venda solicitado pelo operador do PDV.",
                FiscalDocumentId = document?.Id ?? "",
                FiscalProtocol = document?.Protocol ?? ""
            };
            // The store reversal runs only after the fiscal side is settled. Then the pending
            // count, the lists and the cash totals are refreshed so the screens show the reversal.
            await Store.CancelSaleAsync(cancellation);
            PendingCount = await Store.PendingCountAsync();
            RequestSynchronizationAsync();
            FiscalSales = await Store.ReadSalesAsync();
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            if (CurrentCashSession is not null) CashExpectedTotals = await BuildCashExpectedTotalsAsync(CurrentCashSession);
            FiscalSalesMessage = $"Venda #{sale.SaleNumber:000000} cancelada. Estoque, pagamentos e caixa foram estornados; o cancelamento será sincronizado com a retaguarda.";
            await PrintSaleCancellationReceiptAsync(sale, document, authorizer, "Cancelamento da venda solicitado pelo operador do PDV.", eventLabel, eventProtocol);
        }
        catch (Exception exception)
        {
            FiscalSalesMessage = "Não foi possível cancelar a venda: " + exception.Message;
        }
        finally
        {
            // Also runs after the early returns inside the try. Those returns leave a failure
            // message and no reversal.
            FiscalTransmitBusy = false;
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            await RefreshContingencyStatusAsync();
        }
    }
}
