/*
 * Handles the delivery side of the Main component: it loads the delivery fee product into the
 * local catalog, settles a delivery order with its planned payment or another one, and prints
 * production tickets, cancellation notices and delivery coupons. Production printing runs through
 * PrintProductionTicketsAsync, which groups lines by resolved printer name and formats each ticket
 * with FormatProductionTicket and WrapText. Settlement shares state through DeliverySettling,
 * DeliverySettleAskOpen and DeliveryError. Print and save failures are caught and turned into
 * problem text or log entries instead of propagating, and an empty problem string means success.
 */
using System.Globalization;
using System.Text;
using FenviBex.Models;
using FenviBex.Sync;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : IWaiterBackend, IDisposable
{
    #region Delivery

    /// <summary>
    /// Garante o produto da taxa de entrega no retaguarda e o traz para o
    /// catálogo local.
    /// </summary>
    private async Task<Product> FetchDeliveryFeeProductAsync(decimal fee)
    {
        // DeliveryApp returns the fee product's id; the full product is then fetched by that id
        // through a short-lived PdvSyncClient built from Settings.
        long productId = await DeliveryApp.EnsureFeeProductAsync(fee);
        using PdvSyncClient client = new(Settings, null);
        // A null fetch result becomes an InvalidOperationException, so callers get either a
        // product or an exception, never null.
        Product product = await client.FetchProductAsync(productId, CancellationToken.None)
            ?? throw new InvalidOperationException("o produto não voltou do retaguarda.");
        // Adds the product only when no entry with the same Id exists, so repeated fees do not
        // duplicate the catalog entry.
        if (Products.All(p => p.Id != product.Id))
        {
            Products.Add(product);
        }
        // Not awaited, so the product is returned without waiting for the synchronization to
        // finish.
        RequestSynchronizationAsync();
        return product;
    }

    private async Task SettleSamePaymentAsync()
    {
        DeliveryOrder? order = DeliverySettling;
        // Returns when no order is being settled or a sale is still saving, so a repeated click
        // during a save does not start a second receipt.
        if (order is null || SaleSaving)
        {
            return;
        }

        // Matches the payment method planned on the order to the current options by name, ignoring
        // case.
        PaymentOption? method = AvailablePaymentMethods.FirstOrDefault(m => m.Name.Equals(order.PaymentMethod, StringComparison.OrdinalIgnoreCase));
        if (method is null)
        {
            DeliveryError = "A forma prevista não está mais disponível. Escolha outra forma.";
            return;
        }

        DeliverySettleAskOpen = false;
        DeliveryError = "";
        // Clears earlier payment entries so the receipt starts from the planned payment only.
        PaymentEntries.Clear();
        // Dinheiro recebe o valor do troco previsto no pedido (nunca menos que o total).
        decimal amount = method.FiscalCode == "01"
            ? (order.ChangeFor >= Total ? order.ChangeFor : Total)
            : 0m;
        // Example: for cash with Total 42.50 and ChangeFor 50, the amount is 50; with ChangeFor 0
        // it is 42.50. Any other method passes 0. The method name goes upper-cased along with its
        // id.
        await StartReceipt(method.Name.ToUpperInvariant(), amount, method.Id);
    }

    private async Task SettleOtherPaymentAsync()
    {
        // Closes the question and opens the general payment flow; DeliverySettling stays set, so
        // the sale remains linked to the order.
        DeliverySettleAskOpen = false;
        await OpenPayment();
    }

    private async Task CancelDeliverySettleAsync()
    {
        DeliverySettleAskOpen = false;
        // Drops the link to the order before resetting the sale and returning to the delivery tab.
        DeliverySettling = null;
        ResetCurrentSale(false);
        await SelectAppTabAsync("delivery");
    }

    private async Task MarkDeliverySettledAsync()
    {
        DeliveryOrder? order = DeliverySettling;
        if (order is null)
        {
            return;
        }

        // The link is cleared before saving, so a failed save still releases it; the failure is
        // only logged, and the in-memory order keeps Status "paid".
        DeliverySettling = null;
        order.Status = "paid";
        try
        {
            await DeliveryStore.SaveAsync(order);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Delivery: marcar pedido como pago");
        }
    }

    #endregion

    #region Production tickets

    /// <summary>
    /// Agrupa as linhas por impressora de produção e imprime um pedido em cada
    /// uma. Devolve quantas impressoras receberam o pedido e os problemas
    /// encontrados (texto vazio quando tudo saiu).
    /// </summary>
    private async Task<(int Printed, string Problems)> PrintProductionTicketsAsync(
        string title,
        string reference,
        string customer,
        string phone,
        string notes,
        string operatorName,
        IEnumerable<(Product Product, decimal Quantity, string Name, string Group)> lines)
    {
        // Keyed by resolved printer name, ignoring case, so different keys that resolve to the
        // same printer share one ticket.
        Dictionary<string, List<(decimal Quantity, string Name, string Group)>> byPrinter = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> unresolved = new(StringComparer.OrdinalIgnoreCase);
        foreach ((Product product, decimal quantity, string name, string group) in lines)
        {
            // A product names up to four printer keys; blank keys are dropped and the rest are
            // trimmed and made distinct, ignoring case.
            IEnumerable<string> printerKeys = new[] { product.ProductionPrinter1, product.ProductionPrinter2, product.ProductionPrinter3, product.ProductionPrinter4 }
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => key.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string key in printerKeys)
            {
                string printer = Settings.Tables.ResolveProductionPrinter(key);
                // A key with no configured printer is recorded for the problem message, and the
                // line is skipped for that key only.
                if (string.IsNullOrWhiteSpace(printer))
                {
                    unresolved.Add(key);
                    continue;
                }

                if (!byPrinter.TryGetValue(printer, out List<(decimal Quantity, string Name, string Group)>? items))
                {
                    byPrinter[printer] = items = [];
                }
                items.Add((quantity, name, group));
            }
        }

        List<string> problems = [];
        if (unresolved.Count > 0)
        {
            problems.Add("Configure a impressora de produção de: " + string.Join(", ", unresolved) + ".");
        }

        int printed = 0;
        // Each printer is tried on its own; a failure adds a problem and the loop moves on.
        foreach ((string printerName, List<(decimal Quantity, string Name, string Group)> items) in byPrinter)
        {
            try
            {
                string ticket = FormatProductionTicket(title, reference, customer, phone, notes, operatorName, items, ReceiptPaperWidth());
                await Printer.ImprimirConferenciaMesaAsync(ticket, printerName, ReceiptPaperWidth(), null, CancellationToken.None);
                printed++;
            }
            catch (Exception ex)
            {
                problems.Add("Falha ao imprimir em " + printerName + ": " + ex.Message);
            }
        }

        // Example: three printers with one failure gives Printed 2 and a non-empty Problems text.
        return (printed, string.Join(" ", problems));
    }

    private static string FormatProductionTicket(
        string title,
        string reference,
        string customer,
        string phone,
        string notes,
        string operatorName,
        IEnumerable<(decimal Quantity, string Name, string Group)> items,
        int paperWidth)
    {
        // Plain decomposes to FormD, drops non-spacing marks and upper-cases, so "Açaí" becomes
        // "ACAI"; null becomes "".
        string Plain(string value) => new string((value ?? "").Normalize(NormalizationForm.FormD)
            .Where(ch => char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToUpperInvariant();

        // A 58 paper width gives 32 columns, and any other width gives 48. Medium-size lines wrap
        // at two thirds of that: 21 or 32 columns.
        int width = paperWidth == 58 ? 32 : 48;
        int mediumWidth = width * 2 / 3;
        string separator = new('-', width);
        StringBuilder text = new();

        foreach (string line in WrapText(Plain(title + " " + reference), mediumWidth))
        {
            text.AppendLine("[[CENTER]][[BOLD]][[MEDIUM]]" + line);
        }
        text.AppendLine("[[NORMAL]][[CENTER]]PEDIDO DE PRODUCAO");
        text.AppendLine("[[NORMAL]][[CENTER]]SEM VALOR FISCAL");
        text.AppendLine("[[NORMAL]][[CENTER]]" + DateTimeOffset.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")));
        text.AppendLine("[[LEFT]]" + separator);

        if (!string.IsNullOrWhiteSpace(customer))
        {
            // Prints at most two wrapped lines of the customer name. The phone appears only when a
            // customer name is present.
            foreach (string line in WrapText(Plain(customer), mediumWidth).Take(2))
            {
                text.AppendLine("[[BOLD]][[MEDIUM]]" + line);
            }
            if (!string.IsNullOrWhiteSpace(phone))
            {
                text.AppendLine("[[NORMAL]]TEL: " + phone);
            }
            text.AppendLine("[[NORMAL]]" + separator);
        }

        // Itens avulsos primeiro; cada combo vem depois, com o próprio cabeçalho.
        List<IGrouping<string, (decimal Quantity, string Name, string Group)>> groups = items
            .GroupBy(item => item.Group)
            .OrderBy(group => group.Key.Length > 0)
            .ToList();
        // The group with an empty key, the loose items, sorts first because false orders before
        // true. OrderBy is stable, so combo groups keep the order in which they first appear.
        for (int index = 0; index < groups.Count; index++)
        {
            if (groups[index].Key.Length > 0)
            {
                // A separator goes before a combo header unless that combo is the first group,
                // which happens when there are no loose items.
                if (index > 0)
                {
                    text.AppendLine("[[NORMAL]]" + separator);
                }
                foreach (string line in WrapText("** " + Plain(groups[index].Key) + " **", mediumWidth))
                {
                    text.AppendLine("[[CENTER]][[BOLD]][[MEDIUM]]" + line);
                }
            }

            foreach ((decimal quantity, string name, _) in groups[index])
            {
                // The 0.### format prints a quantity of 2 as "2X" and keeps at most three
                // decimals.
                foreach (string line in WrapText($"{quantity:0.###}X {Plain(name)}", mediumWidth))
                {
                    text.AppendLine("[[LEFT]][[BOLD]][[MEDIUM]]" + line);
                }
            }
        }

        text.AppendLine("[[NORMAL]]" + separator);
        if (!string.IsNullOrWhiteSpace(notes))
        {
            // Notes are printed in normal size, so they wrap at the full width instead of the
            // medium width.
            foreach (string line in WrapText("OBS: " + Plain(notes), width))
            {
                text.AppendLine("[[NORMAL]][[BOLD]]" + line);
            }
        }
        if (!string.IsNullOrWhiteSpace(operatorName))
        {
            text.AppendLine("[[NORMAL]]ATEND.: " + Plain(operatorName));
        }

        return text.ToString();
    }

    private async Task<string> PrintDeliveryProductionAsync(DeliveryOrder order)
    {
        List<(Product Product, decimal Quantity, string Name, string Group)> lines = [];
        // One labeler per order, so combo numbering restarts for each ticket batch.
        Func<string, string, string> comboLabel = ProductionComboLabeler();
        foreach (DeliveryOrderItem item in order.Items)
        {
            // Items whose ProductId does not parse as an int are left off the ticket.
            if (!int.TryParse(item.ProductId, out int id))
            {
                continue;
            }

            Product? product = Products.FirstOrDefault(p => p.Id == id);
            // Marketplace combos are split into their component products, and each component is
            // labelled with its own combo instance.
            if (product is not null && product.IsCombo && order.IsApiMarketplace)
            {
                try
                {
                    foreach (CartItem component in ExpandMarketplaceCombo(product, item))
                    {
                        lines.Add((component.Product, component.Quantity, component.Product.Name, comboLabel(component.ComboInstanceId, component.ComboName)));
                    }
                    // After a successful expansion the combo line itself is skipped. If expansion
                    // throws InvalidOperationException, the code falls through and prints the
                    // combo as one line.
                    continue;
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (product is not null)
            {
                // Items whose product is not in the local catalog are not printed. Details are
                // added in parentheses after the name.
                lines.Add((product, item.Quantity, item.Details.Length > 0 ? item.Name + " (" + item.Details + ")" : item.Name, comboLabel(item.ComboInstanceId, item.ComboName)));
            }
        }

        string title;
        string reference;
        // Own orders print as "DELIVERY" with "#007"; marketplace orders print the platform name
        // with "Nº <external> (#007)".
        if (!order.IsApiMarketplace)
        {
            reference = "#" + order.Number.ToString("000");
            title = "DELIVERY";
        }
        else
        {
            title = order.PlatformName.ToUpperInvariant();
            reference = "Nº " + order.ExternalNumber + " (#" + order.Number.ToString("000") + ")";
        }

        (int printed, string problems) = await PrintProductionTicketsAsync(title, reference, order.CustomerName, order.Phone, order.Notes, order.CreatedBy, lines);
        // The order is marked printed only when at least one printer got it and nothing failed, so
        // a partial failure leaves ProductionPrinted false. That flag later decides whether
        // cancellation notices go to the production printers.
        if (printed > 0 && problems.Length == 0)
        {
            order.ProductionPrinted = true;
            order.ProductionPrintedAt = DateTimeOffset.Now;
            try
            {
                await DeliveryStore.SaveAsync(order);
            }
            catch (Exception ex)
            {
                AppErrorLog.Write(ex, "Delivery: registrar impressão de produção");
            }
        }

        return problems;
    }

    private async Task PrintCounterProductionAsync()
    {
        try
        {
            // Skips table sales and sales that settle a delivery order.
            if (TableSaleContext == SaleContextKind.Table)
            {
                return;
            }
            if (DeliverySettling is not null)
            {
                return;
            }

            Func<string, string, string> comboLabel = ProductionComboLabeler();
            // Prefers the catalog copy of each product so its printer keys are current, and falls
            // back to the cart's product. The name always comes from the cart item.
            List<(Product Product, decimal Quantity, string Name, string Group)> lines = Cart
                .Select(i => (Products.FirstOrDefault(p => p.Id == i.Product.Id) ?? i.Product, i.Quantity, i.Product.Name, comboLabel(i.ComboInstanceId, i.ComboName)))
                .ToList();
            // Only the problem text is kept; a non-empty result is shown through
            // ProductionWarning.
            string problems = (await PrintProductionTicketsAsync("VENDA", "#" + SaleNumber.ToString("000000"), SaleCustomer?.Name ?? "", "", "", CurrentUser?.Name ?? "", lines)).Problems;
            if (problems.Length > 0)
            {
                ProductionWarning = problems;
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged instead of thrown, so a printing problem does not interrupt
            // the sale.
            AppErrorLog.Write(ex, "Impressão de produção da venda direta");
        }
    }

    /// <summary>
    /// Numera os combos do pedido na ordem em que aparecem, para o cabeçalho
    /// de cada grupo no pedido de produção.
    /// </summary>
    private static Func<string, string, string> ProductionComboLabeler()
    {
        // The dictionary is captured by the returned closure, so numbering lives as long as that
        // one delegate.
        Dictionary<string, int> numbers = new(StringComparer.Ordinal);
        return (instanceId, comboName) =>
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                return "";
            }
            if (!numbers.TryGetValue(instanceId, out int number))
            {
                // Example: instance ids "a", "b", "a" give COMBO 1, COMBO 2, COMBO 1. An empty id
                // returns "", which marks a loose item.
                numbers[instanceId] = number = numbers.Count + 1;
            }
            return $"COMBO {number} - {comboName}";
        };
    }

    #endregion

    #region Delivery printing

    private async Task ReprintDeliveryAsync(DeliveryOrder order)
    {
        string number = "Pedido #" + order.Number.ToString("000");
        // Orders in "preparing" are resent to production; any other status reprints the delivery
        // coupon.
        string problems = order.Status == "preparing"
            ? await PrintDeliveryProductionAsync(order)
            : await PrintDeliveryCouponAsync(order);
        await ShowToast(string.IsNullOrEmpty(problems)
            ? number + (order.Status == "preparing" ? " reenviado para a produção." : ": comanda de entrega reimpressa.")
            : problems, 1800);
    }

    private async Task<string> PrintDeliveryCancellationAsync(DeliveryOrder order)
    {
        CultureInfo culture = CultureInfo.GetCultureInfo("pt-BR");
        StringBuilder text = new();
        // The layout uses fixed 32-column separators whatever the paper width.
        text.AppendLine("******** PEDIDO CANCELADO ********");
        text.AppendLine(order.PlatformName.ToUpperInvariant() + " Nº " + order.ExternalNumber + " (#" + order.Number.ToString("000") + ")");
        if (!string.IsNullOrWhiteSpace(order.CustomerName))
        {
            text.AppendLine("CLIENTE: " + order.CustomerName);
        }
        text.AppendLine("CANCELADO EM: " + DateTimeOffset.Now.ToString("dd/MM/yyyy HH:mm", culture));
        text.AppendLine(new string('-', 32));
        foreach (DeliveryOrderItem item in order.Items)
        {
            text.AppendLine($"{item.Quantity:0.###} UN  {item.Name}");
        }
        text.AppendLine(new string('-', 32));
        text.AppendLine("NAO PREPARAR / NAO ENTREGAR");
        text.AppendLine("SEM VALOR FISCAL");

        // The set ignores case, so the receipt printer and any production printers resolving to
        // the same name each get only one notice.
        HashSet<string> printers = new(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(Settings.Receipt.PrinterName))
        {
            printers.Add(Settings.Receipt.PrinterName);
        }

        // O aviso também vai às impressoras de produção que já receberam o pedido.
        if (order.ProductionPrinted)
        {
            // Unparseable ids, unknown products and unresolved keys add no printer.
            foreach (DeliveryOrderItem item in order.Items)
            {
                if (!int.TryParse(item.ProductId, out int id))
                {
                    continue;
                }

                Product? product = Products.FirstOrDefault(p => p.Id == id);
                if (product is null)
                {
                    continue;
                }

                foreach (string key in new[] { product.ProductionPrinter1, product.ProductionPrinter2, product.ProductionPrinter3, product.ProductionPrinter4 })
                {
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    string printer = Settings.Tables.ResolveProductionPrinter(key);
                    if (printer is { Length: > 0 })
                    {
                        printers.Add(printer);
                    }
                }
            }
        }

        // With no printer at all, the method returns a configuration message and prints nothing.
        if (printers.Count == 0)
        {
            return "Configure a impressora do cupom para imprimir o aviso de cancelamento.";
        }

        List<string> problems = [];
        // Every printer is tried, and failures are collected into one problem string.
        foreach (string printer in printers)
        {
            try
            {
                await Printer.ImprimirTextoAsync(text.ToString(), printer, CancellationToken.None);
            }
            catch (Exception ex)
            {
                problems.Add("Falha ao imprimir o cancelamento em " + printer + ": " + ex.Message);
            }
        }

        return string.Join(" ", problems);
    }

    private async Task PrintDeliveryCouponFromBoardAsync(DeliveryOrder order)
    {
        string problems = await PrintDeliveryCouponAsync(order);
        await ShowToast(string.IsNullOrEmpty(problems) ? "Pedido #" + order.Number.ToString("000") + ": cupom impresso." : problems, 1800);
    }

    private async Task DeliveryDispatchedAsync(DeliveryOrder order)
    {
        string problems = await PrintDeliveryCouponAsync(order);
        await ShowToast(string.IsNullOrEmpty(problems)
            ? "Pedido #" + order.Number.ToString("000") + " saiu para entrega com " + order.CourierName + "."
            : problems, 1800);
        // Notification is started through InvokeAsync and not awaited, after the toast has been
        // shown.
        _ = InvokeAsync(() => NotifyDeliveryAsync(order, "out"));
    }

    private Task DeliveryDeliveredAsync(DeliveryOrder order)
    {
        // Returns a completed task at once; the notification runs on its own.
        _ = InvokeAsync(() => NotifyDeliveryAsync(order, "delivered"));
        return Task.CompletedTask;
    }

    private async Task<string> PrintDeliveryCouponAsync(DeliveryOrder order)
    {
        try
        {
            // Prints on the receipt printer. Success returns "", which callers test with
            // IsNullOrEmpty.
            await Printer.ImprimirConferenciaMesaAsync(FormatDeliveryCoupon(order), Settings.Receipt.PrinterName, ReceiptPaperWidth(), null, CancellationToken.None);
            return "";
        }
        catch (Exception ex)
        {
            return "Falha ao imprimir o cupom de entrega: " + ex.Message;
        }
    }

    /// <summary>
    /// Quebra o texto em linhas de até <paramref name="width"/> caracteres;
    /// palavras maiores que a largura são cortadas.
    /// </summary>
    private static List<string> WrapText(string text, int width)
    {
        // Example with width 5 and "ab abcdefghijk x": "ab" is flushed, then "abcde" and "fghij"
        // are cut off, and "k x" is joined, giving four lines.
        List<string> lines = [];
        string current = "";
        // Splitting drops empty entries, so runs of spaces collapse, and null or blank text yields
        // an empty list.
        foreach (string word in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string rest = word;
            // Each full-width piece of a long word becomes its own line, after any pending line
            // has been flushed; the remainder stays to be joined with the following words.
            for (; rest.Length > width; rest = rest.Substring(width))
            {
                if (current.Length > 0)
                {
                    lines.Add(current);
                    current = "";
                }
                lines.Add(rest.Substring(0, width));
            }

            if (current.Length == 0)
            {
                current = rest;
            }
            else if (current.Length + 1 + rest.Length <= width)
            {
                current = current + " " + rest;
            }
            else
            {
                lines.Add(current);
                current = rest;
            }
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    #endregion
}
