/*
 * Closes a table's bill for a waiter. It checks the table, the open cash session and the
 * consumption, makes the service charge match the request if needed, recomputes the total, and
 * rejects the close if that total differs from the one the waiter sent. Payments are rebuilt from
 * locally configured methods; then a closing is reserved, the sale is saved, and the closing is
 * attached to the sale and confirmed. Failures before the sale is saved cancel the reservation and
 * surface as WaiterRequestException. Failures after it are logged and returned as follow-up
 * messages instead of thrown. Fiscal emission or a non-fiscal print follows, and then the
 * workstation's shared state is refreshed.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Components;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main
{
    private async Task<WaiterCloseResult> CloseWaiterTableCoreAsync(WaiterSeller seller, int number, WaiterCloseRequest request)
    {
        // An unknown table number stops the close immediately, before any other lookup.
        TableSummary? summary = await WaiterFindTableAsync(number, SyncCancellation.Token) ?? throw new WaiterRequestException(404, $"Mesa {number} não existe no PDV.");
        // A table currently selected on the cashier's screen cannot be closed from the waiter
        // side, which keeps two closes of the same attendance from running at once.
        if (SelectedTableAttendance?.TableId == summary.TableId)
            throw new WaiterRequestException(409, $"A mesa {number} está aberta na tela do caixa. Feche por lá ou peça para o caixa liberar a mesa.");
        FenviBex.Models.CashSession? session = await Store.ReadOpenCashSessionAsync(Settings.TerminalId) ?? throw new WaiterRequestException(409, "Sem caixa aberto no PDV. Peça para abrirem o caixa antes de fechar a conta.");

        // A table in Free status has no attendance to load, so it goes straight to the "no
        // consumption" rejection below.
        var attendance = summary.Status == TableStatus.Free
            ? null
            : await CreateTableService().LoadAsync(summary.TableId, SyncCancellation.Token);

        // A table whose items are all cancelled counts as having nothing to close, the same as a
        // missing attendance.
        if (attendance is null || attendance.Items.All(item => item.Cancelled))
            throw new WaiterRequestException(409, $"A mesa {number} não tem consumo para fechar.");
        if (!TableStatePolicy.CanStartClosing(attendance.Status))
            throw new WaiterRequestException(409, $"A mesa {number} já está em fechamento no PDV.");

        var actor = WaiterActor(seller);

        // The charge is changed only when it differs from the request. For example, a request with
        // ServiceCharge true on an attendance with Removed true sets Removed to false; when the
        // two already agree, nothing is written.
        if (attendance.ServiceCharge.Percentage > 0m && attendance.ServiceCharge.Removed == request.ServiceCharge)
        {
            var serviceChargeResult = await new TableItemService(CreateTableRepository())
                .SetServiceChargeRemovedAsync(attendance.Id, !request.ServiceCharge, Guid.NewGuid().ToString(), actor, SyncCancellation.Token);
            if (!serviceChargeResult.Success)
                throw new WaiterRequestException(409, serviceChargeResult.Message);
            // The attendance is reloaded after the change so that the totals below use the updated
            // service charge; a null here means the table closed meanwhile.
            attendance = await CreateTableService().LoadAsync(summary.TableId, SyncCancellation.Token);
            if (attendance is null)
                throw new WaiterRequestException(409, $"A mesa {number} foi fechada no PDV.");
        }

        // Comanda não sabe de taxa nem de desconto. Isso é regra do PDV, mais uma vez.
        var cart = WaiterSaleCart(attendance, out decimal tableDiscount);
        decimal subtotal = cart.Sum(item => item.Total);
        // The table discount is passed in "value" mode only when it is positive; otherwise no mode
        // is given.
        decimal discount = CalculateDiscount(subtotal, tableDiscount > 0m ? "value" : null, tableDiscount);
        var serviceCharge = ServiceChargePolicy.Calculate(subtotal, discount, attendance!.ServiceCharge.Percentage, attendance.ServiceCharge.Removed);
        decimal total = SaleMoney.Total(subtotal, discount) + serviceCharge.Amount;

        // Any difference above half a cent rejects the close. For example, a recomputed 57.50
        // against an expected 57.49 differs by 0.01 and is refused with the current total shown.
        if (Math.Abs(total - request.ExpectedTotal) > 0.005m)
            throw new WaiterRequestException(409, "A conta mudou (total atual " + total.ToString("C2", CultureInfo.GetCultureInfo("pt-BR")) + "). Confira e feche de novo.");

        // Payment method names are local configuration. Rebuild the local fiscal
        // payment code here instead of trusting a display text from the phone.
        var paymentOptions = AvailablePaymentMethods
            .Where(method => method.Id != CreditSaleMethodId)
            .GroupBy(method => method.Id)
            .ToDictionary(group => group.Key, group => group.First());

        var salePayments = new List<SalePayment>();
        // Payments of zero or less are ignored rather than rejected, so they never reach the sale.
        foreach (var payment in request.Payments.Where(payment => payment.Amount > 0m))
        {
            // An unknown or credit-sale method id fails the whole request; the credit-sale method
            // was removed from paymentOptions above.
            if (!paymentOptions.TryGetValue(payment.MethodId, out var method))
                throw new WaiterRequestException(409, "Forma de pagamento indisponível no PDV. Saia e entre de novo na comanda.");
            // Amounts are rounded to two decimals away from zero, so 10.005 becomes 10.01.
            salePayments.Add(new SalePayment(method.Id, method.Name, method.FiscalCode, decimal.Round(payment.Amount, 2, MidpointRounding.AwayFromZero)));
        }

        if (salePayments.Count == 0)
            throw new WaiterRequestException(400, "Informe a forma de pagamento.");

        decimal received = salePayments.Sum(payment => payment.Amount);
        // Only payments with this fiscal code count as cash, and cash is the only amount allowed
        // to produce change.
        decimal cash = salePayments.Where(payment => payment.FiscalCode == "01").Sum(payment => payment.Amount);
        if (received < total)
            throw new WaiterRequestException(400, "Pagamento menor que o total.");
        // The overpayment must fit inside the cash paid. For example, with a total of 50 and 60
        // received of which 20 is cash, the excess of 10 is accepted; with only 5 in cash it is
        // refused.
        if (received - total > cash)
            throw new WaiterRequestException(400, "Só o dinheiro pode passar do total (troco).");

        var closing = new TableClosingCoordinator(CreateTableRepository(), Store);
        // The reservation is keyed by request.CloseId. Every later step of the closing (cancel,
        // attach, confirm) uses the same id, so it must be taken before anything is saved.
        var reservation = await closing.ReserveAsync(attendance.Id, request.CloseId, actor, SyncCancellation.Token);
        if (!reservation.Success)
            throw new WaiterRequestException(409, reservation.Message);

        string fiscalType = FiscalDocumentSelectionPolicy.SelectForSaleCompletion(Settings.Fiscal.SaleDocumentType, null);
        var fiscalDocument = Settings.Fiscal.GetDocument(fiscalType);
        SaleSnapshot sale;
        try
        {
            TableCloseSnapshot? current = reservation.Snapshot;
            // The reserved snapshot's total is checked against the freshly computed one with the
            // same half-cent tolerance, which catches changes made between loading and reserving.
            if (current is not null && Math.Abs(current.Total - total) > 0.005m)
                throw new WaiterRequestException(409, "A conta mudou no PDV. Confira e feche de novo.");

            // Subtotal and Discount here use gross item totals plus combo discounts, while Total
            // is the net figure validated above. Change is the overpayment that the cash check
            // allowed.
            sale = new SaleSnapshot
            {
                Origin = "table",
                TableAttendanceId = attendance.Id,
                TableClosingId = request.CloseId,
                SellerId = seller.Id,
                SellerName = seller.Name,
                ServiceChargePercentage = attendance.ServiceCharge.Percentage,
                ServiceChargeBase = SaleMoney.Total(subtotal, discount),
                ServiceChargeAmount = serviceCharge.Amount,
                DocumentType = fiscalDocument.Key,
                DocumentName = fiscalDocument.Name,
                DocumentModel = fiscalDocument.Model,
                Series = fiscalDocument.Series,
                SaleNumber = await Store.NextDocumentNumberAsync(fiscalDocument),
                TerminalNumber = Settings.TerminalNumber,
                CashSessionId = session.Id,
                OperatorId = session.OpenedById,
                Operator = session.OpenedByName,
                Payments = salePayments,
                Date = DateTime.Now,
                PaymentMethod = salePayments[0].Name,
                Items = cart.Select(item => new SaleSnapshotItem
                {
                    Name = item.Product.Name,
                    ProductId = item.Product.Id,
                    Fiscal = item.Product.EffectiveFiscal,
                    FiscalJson = item.Product.EffectiveFiscal.ToJson(),
                    Ean = item.Product.Ean,
                    Quantity = item.Quantity,
                    UnitPrice = item.Product.Price,
                    Total = item.GrossTotal,
                    ItemDiscount = item.ComboDiscount,
                    ComboProductId = item.ComboProductId,
                    ComboInstanceId = item.ComboInstanceId,
                    ComboName = item.ComboName,
                    Complements = item.Complements.Select(c => new SaleItemComplementSnapshot(c.ProductId, c.Name, c.Price, c.Cost)).ToList(),
                    Inputs = item.Inputs.Select(input => new SaleItemInputConsumption(input.ProductId, input.Name, input.Unit, input.Quantity, input.Cost)).ToList()
                }).ToList(),
                Subtotal = cart.Sum(item => item.GrossTotal),
                Discount = discount + cart.Sum(item => item.ComboDiscount),
                Total = total,
                CashReceived = cash,
                Change = received - total
            };

            // Once this save succeeds, the sale exists; every failure after it is reported but not
            // thrown.
            await Store.SaveSaleAsync(sale);
        }
        catch (Exception ex)
        {
            // Cancelling the reservation is best-effort: a failure to cancel is only logged, so
            // the original exception still decides the response.
            try { await closing.CancelBeforeEffectsAsync(request.CloseId, actor, SyncCancellation.Token); } catch (Exception cancelEx) { AppErrorLog.Write(cancelEx, "Comanda - cancelar reserva da mesa"); }
            // Validation errors keep their own code and message; any other error is logged and
            // wrapped with code 500.
            if (ex is WaiterRequestException) throw;
            AppErrorLog.Write(ex, "Comanda - gravar venda");
            throw new WaiterRequestException(500, "Venda não concluída: " + ex.Message);
        }

        var followUpProblems = new List<string>();
        try
        {
            // Attach and confirm run in order, and a failed transition is turned into an exception
            // so that both are handled by the single catch below.
            var transition = await closing.AttachLocalSaleAsync(request.CloseId, sale.Id, actor, SyncCancellation.Token);
            if (!transition.Success) throw new InvalidOperationException(transition.Message);
            transition = await closing.ConfirmAsync(request.CloseId, sale.Id, actor, SyncCancellation.Token);
            if (!transition.Success) throw new InvalidOperationException(transition.Message);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, $"Comanda - liberar mesa {number} após a venda #{sale.SaleNumber:000000}");
            // The waiter is told that the sale exists, so the table is not charged twice while it
            // waits for reconciliation.
            followUpProblems.Add("Venda salva; a mesa ficou aguardando reconciliação no PDV. Não cobre de novo.");
        }
        try
        {
            PendingTableClosings = await Store.ReadPendingTableClosingsAsync();
            PendingCount = await Store.PendingCountAsync();
        }
        catch (Exception ex) { AppErrorLog.Write(ex, "Comanda - pendências após a venda"); }
        // The returned task is not awaited, so synchronization runs on its own.
        RequestSynchronizationAsync();

        bool printed = false;
        if (sale.DocumentType is "nfce" or "nfe")
        {
            // This print choice belongs to this close only and is reset to null in the finally
            // block, even if emission fails.
            WaiterFiscalPrint = request.Print;
            try
            {
                // Only this close may print its FISCAL DANFCE. Hold the
                // workstation briefly so a concurrent local checkout in
                // CloseSaleAsync cannot copy this flag. A later emission must
                // have no stranger's print choice.
                await WaitForFiscalIdleAsync();
                // Sales and fiscal documents are reread after waiting, so that transmission sees
                // the sale saved above.
                FiscalSales = await Store.ReadSalesAsync();
                FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
                FiscalSalesMessage = "";
                await TransmitFiscalSaleAsync(sale.Id, "");
                // The sale counts as printed only when transmission did not throw and the waiter
                // asked for a print.
                printed = request.Print;
            }
            catch (Exception ex)
            {
                AppErrorLog.Write(ex, $"Comanda - emissão da venda #{sale.SaleNumber:000000}");
                followUpProblems.Add("Venda salva; a emissão fiscal ficou pendente no PDV: " + ex.Message);
            }
            finally { WaiterFiscalPrint = null; }
            // Transmission can leave a message without throwing; a non-blank message is passed
            // back to the waiter.
            if (!string.IsNullOrWhiteSpace(FiscalSalesMessage)) followUpProblems.Add(FiscalSalesMessage);
        }
        else if (request.Print)
        {
            try
            {
                // Non-fiscal sales print a styled receipt only when requested, and a print failure
                // keeps the sale and only adds a message.
                await Printer.ImprimirConferenciaMesaAsync(FiscalReceiptFormatter.BuildNonFiscalStyled(Settings, sale), Settings.Receipt.PrinterName, ReceiptPaperWidth(), Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
                printed = true;
            }
            catch (Exception ex)
            {
                followUpProblems.Add("Venda salva. Falha de impressão: " + ex.Message);
            }
        }

        // Take the next sale number while no sale is in progress.
        if (Cart.Count == 0)
        {
            // A number for the next non-fiscal sale is reserved only when the local cart is empty;
            // a failure here is logged and does not affect this close.
            try { SaleNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nao_fiscal")); }
            catch (Exception ex) { AppErrorLog.Write(ex, "Comanda - número da próxima venda"); }
        }

        // The table map refresh is queued and not awaited.
        if (TableMapOpen) _ = InvokeAsync(() => RefreshTableMapAsync(true));
        await ShowToast($"Comanda: mesa {number} fechada por {seller.Name} · {total.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))}.");

        // All follow-up problems are joined into one message, which is empty when every post-sale
        // step succeeded.
        return await WaiterCloseResultOfAsync(sale, printed, string.Join(" ", followUpProblems));
    }
}
