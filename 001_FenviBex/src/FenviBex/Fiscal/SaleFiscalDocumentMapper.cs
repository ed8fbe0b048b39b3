/*
 * Builds a new SaleSnapshot for transmission by copying each property of the given sale. It takes
 * the document type, name, model and series from the chosen DocumentSequence instead of from the
 * sale. Payments, Items and Customer are assigned as-is rather than rebuilt, so only the top-level
 * object is new.
 */
using FenviBex.Models;

namespace FenviBex.Fiscal;

/// <summary>
/// Copia uma venda e aplica a sequência fiscal escolhida sem mutar instâncias compartilhadas.
/// </summary>
public static class SaleFiscalDocumentMapper
{
    /// <summary>
    /// A property added to SaleSnapshot must be added here too, or the transmitted copy carries its
    /// default value. DocumentType comes from document.Key, so a sequence meant for NF-e needs the
    /// key nfe to pass NfeSaleValidator.
    /// </summary>
    public static SaleSnapshot ForTransmission(SaleSnapshot sale, DocumentSequence document) => new()
    {
        Id = sale.Id,
        Origin = sale.Origin,
        TableAttendanceId = sale.TableAttendanceId,
        TableClosingId = sale.TableClosingId,
        ServiceChargePercentage = sale.ServiceChargePercentage,
        ServiceChargeBase = sale.ServiceChargeBase,
        ServiceChargeAmount = sale.ServiceChargeAmount,
        SurchargeAmount = sale.SurchargeAmount,
        TerminalNumber = sale.TerminalNumber,
        CashSessionId = sale.CashSessionId,
        OperatorId = sale.OperatorId,
        Operator = sale.Operator,
        FiscalStatus = sale.FiscalStatus,
        NatureOperation = sale.NatureOperation,
        Note = sale.Note,
        DocumentType = document.Key,
        DocumentName = document.Name,
        DocumentModel = document.Model,
        Series = document.Series,
        Payments = sale.Payments,
        SaleNumber = sale.SaleNumber,
        Date = sale.Date,
        PaymentMethod = sale.PaymentMethod,
        Items = sale.Items,
        Customer = sale.Customer,
        Subtotal = sale.Subtotal,
        Discount = sale.Discount,
        Total = sale.Total,
        CashReceived = sale.CashReceived,
        Change = sale.Change,
        Status = sale.Status,
        CancelledAt = sale.CancelledAt,
        CancellationReason = sale.CancellationReason
    };
}
