/*
 * Turns table attendances into waiter-sale cart lines and builds the close result shown to the
 * waiter. It also drives the WhatsApp integration: starting a delivery from the open chat, writing
 * the current cart as a text list, notifying delivery customers at each stage, and attaching a
 * sale PDF to the open conversation. All WhatsApp access goes through WhatsAppBridge, and its
 * failures are caught and turned into toasts or panel messages instead of being thrown on. Phone
 * numbers pass through three digit-only helpers with different goals: a matching key, a display
 * format and a WhatsApp-ready number with country code. Sale PDFs go into a fresh folder under a
 * temp root, and folders older than a day are removed first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IDisposable, IWaiterBackend
{
    /// <summary>
    /// Builds one cart line per non-cancelled attendance item, keeping the table item id and the
    /// parsed composition. The sale-level discount is returned through saleDiscount as the sum of
    /// the discounts of lines that are not part of a combo.
    /// </summary>
    private List<CartItem> WaiterSaleCart(TableAttendance attendance, out decimal saleDiscount)
    {
        List<CartItem> cart = [];
        saleDiscount = 0m;
        foreach (TableAttendanceItem item in attendance.Items.Where(item => !item.Cancelled))
        {
            Product product = Products.FirstOrDefault(entry => entry.Id == item.ProductId)
                ?? new Product { Id = item.ProductId, Name = item.Name, Ean = "", Unit = item.Unit, Price = item.UnitPrice, Stock = 0 };
            TableItemCompositionSnapshot? composition = null;
            if (!string.IsNullOrWhiteSpace(item.CompositionJson))
            {
                // Malformed composition JSON is treated as no composition, and the item becomes a
                // plain line with empty complements and inputs.
                try { composition = JsonSerializer.Deserialize<TableItemCompositionSnapshot>(item.CompositionJson); }
                catch (JsonException) { composition = null; }
            }
            // A line belongs to a combo when its composition carries a combo instance id; its
            // discount travels in ComboDiscount instead.
            bool comboParent = !string.IsNullOrEmpty(composition?.ComboInstanceId);
            cart.Add(new CartItem
            {
                Product = ProductWithChosenPrice(product, item.UnitPrice),
                Quantity = item.Quantity,
                TableItemId = item.Id,
                CompositionIdentity = composition?.Identity ?? "",
                Complements = composition?.Complements ?? [],
                Inputs = composition?.Inputs ?? [],
                ComboInstanceId = composition?.ComboInstanceId ?? "",
                ComboProductId = composition?.ComboProductId ?? 0,
                ComboName = composition?.ComboName ?? "",
                ComboDiscount = composition?.ComboDiscount ?? 0m
            });
            // Only non-combo lines add Item.Discount here, e.g. items with discounts 2 and 3 where
            // the second is a combo line give saleDiscount 2.
            if (!comboParent) saleDiscount += item.Discount;
        }
        return cart;
    }

    /// <summary>
    /// Caches the result by close id and returns it so callers can return it directly. Once the
    /// cache holds more than 500 entries it is emptied whole before storing, so after any call it
    /// holds at most 501 entries.
    /// </summary>
    private WaiterCloseResult WaiterRemember(string closeId, WaiterCloseResult result)
    {
        if (WaiterClosedResults.Count > 500) WaiterClosedResults.Clear();
        WaiterClosedResults[closeId] = result;
        return result;
    }

    private async Task<WaiterCloseResult> WaiterCloseResultOfAsync(SaleSnapshot sale, bool printed, string message)
    {
        // Non-fiscal sales report the sale number padded to six digits, e.g. sale 42 gives
        // "000042", with status "Concluída".
        if (sale.DocumentType is not ("nfce" or "nfe"))
            return new WaiterCloseResult(sale.DocumentName,
                sale.SaleNumber.ToString("000000", CultureInfo.InvariantCulture), "Concluída", sale.Change, printed, message);
        List<FiscalDocument> documents = Store == null
            ? [] : [.. (await Store.ReadFiscalDocumentsAsync()).Where(document => document.SaleId == sale.Id)];
        // Among the sale's fiscal documents an authorized one wins, then one in contingency, then
        // the last one read; with no Store the list is empty.
        FiscalDocument? fiscal = documents.FirstOrDefault(document => document.Status == "autorizada")
            ?? documents.FirstOrDefault(document => document.EmissionMode == "contingencia")
            ?? documents.LastOrDefault();
        string name = sale.DocumentType == "nfe" ? "NF-e" : "NFC-e";
        // With no fiscal document yet the status is pending emission; any other status that is
        // neither authorized nor contingency is shown in parentheses.
        string status = fiscal == null ? "Emissão pendente"
            : fiscal.Status == "autorizada" ? "Autorizada"
            : fiscal.EmissionMode == "contingencia" ? "Em contingência" : "Pendente (" + fiscal.Status + ")";
        // Uses the fiscal document number when there is one, otherwise the unpadded sale number.
        string number = fiscal?.Number.ToString(CultureInfo.InvariantCulture) ?? sale.SaleNumber.ToString(CultureInfo.InvariantCulture);
        return new WaiterCloseResult(name, number, status, sale.Change, printed, message);
    }

    /// <summary>
    /// The open chat is checked before anything changes, so the tab switch and new delivery order
    /// happen only for a one-to-one conversation. Customer fields are set after the new order is
    /// begun.
    /// </summary>
    private async Task StartDeliveryFromWhatsAppAsync()
    {
        if (!DeliveryTabAvailable) return;
        WhatsAppChat? chat;
        try { chat = await WhatsAppBridge.ReadOpenChatAsync(); }
        catch { chat = null; }
        if (chat is null)
        {
            await ShowToast("Abra a conversa do cliente no WhatsApp antes de iniciar o delivery.", 1800);
            return;
        }
        if (chat.IsGroup)
        {
            await ShowToast("A conversa aberta é um grupo. Abra a conversa do cliente.", 1800);
            return;
        }
        await SelectAppTabAsync("delivery");
        await BeginDeliveryNewOrder();
        string key = PhoneKey(chat.Phone);
        // An empty key skips the lookup, since every known customer whose phone is too short also
        // has an empty key and would match.
        CustomerData? match = key.Length == 0 ? null
            : KnownCustomers.FirstOrDefault(c => PhoneKey(c.Phone) == key);
        if (match is not null)
        {
            SelectKnownCustomer(match);
            await ShowToast("Cliente " + match.Name + " encontrado pelo telefone. Confira o endereço e inicie o pedido.", 1800);
        }
        else
        {
            Customer.Name = chat.Name;
            Customer.Phone = FormatPhone(chat.Phone);
            // With no usable phone, the chat name is put in the customer search so the operator
            // can look the customer up by name.
            if (key.Length == 0 && chat.Name.Length > 0) CustomerSearch = chat.Name;
            await ShowToast(key.Length == 0
                ? "O WhatsApp não mostrou o telefone desta conversa. Confira a busca pelo nome ou informe o telefone."
                : "Cliente novo: nome e telefone preenchidos. Informe o CEP e o número do endereço.", 1800);
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reduces a phone to a key for matching: the two-digit area code plus the last eight digits.
    /// "+55 (11) 98765-4321" gives 5511987654321, then 11987654321, then "1187654321", the same key
    /// as "(11) 8765-4321". Fewer than ten digits left gives "".
    /// </summary>
    private static string PhoneKey(string? phone)
    {
        string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length >= 12 && digits.StartsWith("55")) digits = digits[2..];
        // Drops a leading trunk zero, so "011 8765-4321" (11 digits) also gives "1187654321".
        if (digits.Length >= 11 && digits.StartsWith('0')) digits = digits[1..];
        return digits.Length < 10 ? "" : digits[..2] + digits[^8..];
    }

    /// <summary>
    /// Formats 10 or 11 digits as "(11) 8765-4321" or "(11) 98765-4321" after dropping a leading 55
    /// country code; any other length is returned as bare digits.
    /// </summary>
    private static string FormatPhone(string? phone)
    {
        string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length >= 12 && digits.StartsWith("55")) digits = digits[2..];
        return digits.Length switch
        {
            10 => "(" + digits[..2] + ") " + digits.Substring(2, 4) + "-" + digits[6..],
            11 => "(" + digits[..2] + ") " + digits.Substring(2, 5) + "-" + digits[7..],
            _ => digits
        };
    }

    /// <summary>
    /// The list is first written into the WhatsApp message box; if the bridge reports false or
    /// throws, it is copied to the clipboard instead.
    /// </summary>
    private async Task SendListToWhatsAppAsync()
    {
        if (Cart.Count == 0) { await ShowToast("Não há itens na venda para enviar.", 1800); return; }
        string text = BuildWhatsAppList();
        bool sent;
        try { sent = await WhatsAppBridge.InsertTextAsync(text); }
        catch { sent = false; }
        if (sent)
        {
            await ShowToast("Lista escrita na conversa. Confira e envie.", 1800);
            return;
        }
        try
        {
            await Clipboard.Default.SetTextAsync(text);
            await ShowToast("Não achei a caixa de mensagem. A lista foi copiada: abra a conversa e cole com Ctrl+V.", 1800);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Copiar lista para o WhatsApp");
            await ShowToast("Não foi possível escrever nem copiar a lista.", 1800);
        }
    }

    /// <summary>
    /// Text for the current cart using WhatsApp asterisk bold and pt-BR numbers, so quantity 1.5
    /// prints "1,5x". Subtotal and discount lines appear only when a discount exists, and TrimEnd
    /// drops the final line break.
    /// </summary>
    private string BuildWhatsAppList()
    {
        CultureInfo pt = CultureInfo.GetCultureInfo("pt-BR");
        System.Text.StringBuilder message = new();
        string shopName = string.IsNullOrWhiteSpace(Settings.Company.TradeName)
            ? Settings.Company.LegalName : Settings.Company.TradeName;
        if (SaleCustomer != null && !string.IsNullOrWhiteSpace(SaleCustomer.Name))
            message.AppendLine("Olá, " + SaleCustomer.Name.Trim() + "!");
        message.AppendLine("*Seu pedido" + (string.IsNullOrWhiteSpace(shopName) ? "" : " - " + shopName.Trim()) + "*");
        message.AppendLine();
        foreach (CartItem item in Cart)
            message.AppendLine(item.Quantity.ToString("0.###", pt) + "x " + item.Product.Name + " - " + Money(item.Total));
        message.AppendLine();
        if (DiscountAmount > 0) message.AppendLine("Subtotal: " + Money(Subtotal));
        if (DiscountAmount > 0) message.AppendLine("Desconto: -" + Money(DiscountAmount));
        if (CurrentTableCharge > 0) message.AppendLine("Taxa de serviço: " + Money(CurrentTableCharge));
        if (QuotationSurcharge > 0) message.AppendLine("Acréscimo: " + Money(QuotationSurcharge));
        message.AppendLine("*Total: " + Money(Total) + "*");
        return message.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds a number with Brazil's country code: leading zeros are removed, 10 or 11 digits get
    /// "55" in front, and only 12 or 13 digits starting with 55 are accepted. "011 98765-4321"
    /// gives "5511987654321"; "123" gives null.
    /// </summary>
    private static string? NormalizeWhatsAppPhone(string? raw)
    {
        string digits = new string((raw ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
        if (digits.Length is 10 or 11) digits = "55" + digits;
        return digits.StartsWith("55") && digits.Length is 12 or 13 ? digits : null;
    }

    private async Task NotifyDeliveryAsync(DeliveryOrder order, string stage)
    {
        // Notifications are skipped silently when the setting is off or the WhatsApp tab is
        // unavailable.
        if (!Settings.DeliveryWhatsAppNotify || !WhatsAppTabAvailable) return;
        string number = "#" + order.Number.ToString("000");
        string? phone = NormalizeWhatsAppPhone(order.Phone);
        if (phone == null)
        {
            await ShowToast("Pedido " + number + ": telefone do cliente inválido, não foi avisado pelo WhatsApp.", 1800);
            return;
        }
        string error;
        // SendMessageAsync reports success with an empty string and otherwise returns the error
        // text shown in the toast.
        try { error = await WhatsAppBridge.SendMessageAsync(phone, BuildDeliveryMessage(order, stage)); }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Aviso do delivery pelo WhatsApp");
            error = "erro ao enviar.";
        }
        await ShowToast(error.Length == 0 ? "Pedido " + number + ": cliente avisado pelo WhatsApp."
            : "Pedido " + number + ": WhatsApp não enviado (" + error + ")", 1800);
    }

    /// <summary>
    /// Customer message for a delivery stage: "preparing" lists items, totals, payment, address and
    /// expected time, "out" names the courier and amount due, and any other stage says the order
    /// was delivered. The greeting uses only the first word of the customer name.
    /// </summary>
    private string BuildDeliveryMessage(DeliveryOrder order, string stage)
    {
        CultureInfo culture = CultureInfo.GetCultureInfo("pt-BR");
        string shopName = string.IsNullOrWhiteSpace(Settings.Company.TradeName)
            ? Settings.Company.LegalName : Settings.Company.TradeName;
        string first = (order.CustomerName ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        string opening = first.Length > 0 ? "Olá, " + first + "!" : "Olá!";
        // The order number is padded to three digits, e.g. 7 gives "#007".
        string number = "#" + order.Number.ToString("000");
        System.Text.StringBuilder message = new();
        switch (stage)
        {
            case "preparing":
                message.AppendLine(opening + " Recebemos o seu pedido *" + number + "*"
                    + (string.IsNullOrWhiteSpace(shopName) ? "" : " - " + shopName.Trim()) + ".");
                message.AppendLine();
                foreach (DeliveryOrderItem item in order.Items)
                    message.AppendLine(item.Quantity.ToString("0.###", culture) + "x " + item.Name + " - " + Money(item.Total));
                if (order.Discount > 0) message.AppendLine("Desconto: -" + Money(order.Discount));
                if (order.Fee > 0) message.AppendLine("Taxa de entrega: " + Money(order.Fee));
                message.AppendLine("*Total: " + Money(order.Total) + "*");
                if (!string.IsNullOrWhiteSpace(order.PaymentMethod))
                    message.AppendLine("Pagamento: " + order.PaymentMethod + (order.ChangeFor > 0 ? " (troco para " + Money(order.ChangeFor) + ")" : ""));
                if (!string.IsNullOrWhiteSpace(order.Address)) message.AppendLine("Entrega em: " + order.Address);
                // Expected time is shown as hours and minutes only.
                if (order.ExpectedAt.HasValue) message.AppendLine("Previsão: " + order.ExpectedAt.Value.ToString("HH:mm", culture));
                message.AppendLine();
                message.Append("Já estamos preparando. Avisaremos quando o pedido sair para entrega.");
                break;
            case "out":
                message.AppendLine(opening + " O seu pedido *" + number + "* saiu para entrega"
                    + (string.IsNullOrWhiteSpace(order.CourierName) ? "" : " com " + order.CourierName.Trim()) + ".");
                if (!string.IsNullOrWhiteSpace(order.Address)) message.AppendLine("Endereço: " + order.Address);
                message.Append("Total a pagar na entrega: *" + Money(order.Total) + "*");
                break;
            default:
                message.AppendLine(opening + " O seu pedido *" + number + "* foi entregue.");
                message.Append("Obrigado pela preferência!" + (string.IsNullOrWhiteSpace(shopName) ? "" : " - " + shopName.Trim()));
                break;
        }
        return message.ToString();
    }

    private async Task SendLastSaleToWhatsAppAsync()
    {
        // Exits while another WhatsApp sale send is running or when there is no Store.
        if (WhatsAppSaleBusy || Store is null) return;
        string target;
        try
        {
            List<SaleSnapshot> sales = await Store.ReadSalesAsync();
            // Takes the first non-cancelled sale in the order ReadSalesAsync returns them.
            SaleSnapshot? sale = sales.FirstOrDefault(x => x.Status != "cancelada");
            if (sale is null)
            {
                await ShowToast("Nenhuma venda encontrada neste PDV para enviar.", 1800);
                return;
            }
            // Picks the sale's most recently emitted fiscal document that is authorized or in
            // contingency and not cancelled, voided or denied; documents with no emission time
            // sort last.
            FiscalDocument? fiscal = (await Store.ReadFiscalDocumentsAsync())
                .Where(x => x.SaleId == sale.Id
                    && (x.Status == "autorizada" || x.EmissionMode == "contingencia")
                    && x.Status is not ("cancelada" or "inutilizada" or "denegada"))
                .OrderByDescending(x => x.EmissionTime ?? DateTimeOffset.MinValue)
                .FirstOrDefault();
            // Without such a document the target names the sale itself with a "sale:" prefix.
            target = fiscal?.Id ?? "sale:" + sale.Id;
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Enviar última venda pelo WhatsApp");
            await ShowToast("Não foi possível localizar a última venda: " + ex.Message, 1800);
            return;
        }
        await SendSaleToWhatsAppAsync(target);
    }

    /// <summary>
    /// Resolves the sale, builds its PDF and attaches it to the open WhatsApp chat.
    /// WhatsAppSaleBusy blocks reentry and is reset in finally on every path after it is set.
    /// </summary>
    private async Task SendSaleToWhatsAppAsync(string target)
    {
        if (WhatsAppSaleBusy) return;
        if (!WhatsAppTabAvailable)
        {
            // O envio por WhatsApp roda dentro da aba embutida: sem ela não há para onde mandar o PDF.
            FiscalSalesMessage = "Ative a aba WhatsApp nas configurações do terminal para enviar por WhatsApp.";
            return;
        }
        // Captured before the panel is closed further down, so the early messages go to the panel
        // when the send started there and to toasts otherwise.
        bool fromPanel = FiscalSalesOpen;
        WhatsAppSaleBusy = true;
        try
        {
            WhatsAppChat? chat;
            try { chat = await WhatsAppBridge.ReadOpenChatAsync(); }
            catch { chat = null; }
            if (chat is null)
            {
                if (fromPanel) FiscalSalesMessage = "Abra a conversa do cliente na aba WhatsApp e tente de novo.";
                else await ShowToast("Abra a conversa do cliente na aba WhatsApp e tente de novo.", 1800);
                return;
            }
            if (fromPanel)
            {
                FiscalSalesMessage = "Gerando o PDF da venda...";
                await InvokeAsync(StateHasChanged);
            }
            else ShowToast("Gerando o PDF da venda...", 1800);
            (SaleSnapshot sale, FiscalDocument? document) = await ResolveFiscalReceiptAsync(target);
            string filePath = await BuildSaleWhatsAppPdfAsync(sale, document);
            FiscalSalesOpen = false;
            FiscalSalesMessage = "";
            await SelectAppTabAsync("whatsapp");
            // Polls every 150 ms, at most FiscalBatchLimit times, until the bridge reports the tab
            // visible, then waits one more interval before attaching.
            for (int attempt = 0; attempt < FiscalBatchLimit && !WhatsAppBridge.State.Visible; attempt++)
                await Task.Delay(150);
            await Task.Delay(150);
            string error = await WhatsAppBridge.AttachFileAsync(filePath);
            // Names the contact by chat name, or by the formatted phone when the name is empty.
            string who = chat.Name.Length > 0 ? chat.Name : FormatPhone(chat.Phone);
            await ShowToast(error.Length == 0
                ? "PDF anexado na conversa" + (who.Length > 0 ? " de " + who : "") + ". Confira e aperte Enviar."
                : "Não foi possível anexar o PDF no WhatsApp (" + error + ").", 1800);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Enviar venda pelo WhatsApp");
            string message = "Não foi possível preparar o envio pelo WhatsApp: " + ex.Message;
            // The panel is closed once the PDF is built, so errors after that point are shown as
            // toasts.
            if (FiscalSalesOpen) FiscalSalesMessage = message;
            else await ShowToast(message, 1800);
        }
        finally
        {
            WhatsAppSaleBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Writes the PDF to send into a new GUID folder under the temp root, so equal file names from
    /// different calls never collide. A fiscal document is rendered as a DANFE when its XML is
    /// available, otherwise as a plain-text receipt PDF.
    /// </summary>
    private async Task<string> BuildSaleWhatsAppPdfAsync(SaleSnapshot sale, FiscalDocument? document)
    {
        string root = Path.Combine(Path.GetTempPath(), "PDVControl-whatsapp");
        CleanOldWhatsAppFiles(root);
        string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string saleTag = sale.SaleNumber.ToString("000000");
        if (document != null)
        {
            FiscalDocument printable = ResolvePrintableFiscalDocument(document);
            string type = printable.DocumentType == "nfe" ? "NF-e" : "NFC-e";
            // A readable file name such as "NFC-e 1-123 Venda 000042.pdf", which is what the chat
            // shows.
            string name = type + " " + printable.Series + "-" + printable.Number + " Venda " + saleTag + ".pdf";
            if (HasFiscalXmlForDanfe(printable))
            {
                try
                {
                    // Cancellation from SyncCancellation is thrown on; any other failure is logged
                    // and falls through to the plain-text PDF.
                    string xmlPath = await Printer.CriarPdfFiscalAsync(
                        FiscalXmlForDanfe(printable),
                        printable.DocumentType == "nfe" ? FiscalPrintFormat.NfeA4 : FiscalPrintFormat.NfceThermal,
                        Settings.Receipt.LogoDataUrl, SyncCancellation.Token);
                    string fiscalPdf = Path.Combine(folder, name);
                    // Copies the generated file into the per-call folder under the readable name,
                    // overwriting if present.
                    File.Copy(xmlPath, fiscalPdf, true);
                    return fiscalPdf;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppErrorLog.Write(ex, "PDF fiscal para o WhatsApp (enviado o cupom em PDF simples)");
                }
            }
            // Sem o XML para gerar o DANFE, ou se a geração falhar, o cupom fiscal vai em PDF simples.
            string fallback = Path.Combine(folder, name);
            FiscalReceipt preview = FiscalReceiptFormatter.Build(Settings, sale, printable);
            await File.WriteAllBytesAsync(fallback, SimpleTextPdf.Create(FiscalReceiptFormatter.ForPreview(preview)));
            return fallback;
        }
        // A sale without a fiscal document is sent as a plain receipt named after the sale number.
        string receipt = Path.Combine(folder, "Venda " + saleTag + ".pdf");
        FiscalReceipt simple = FiscalReceiptFormatter.Build(Settings, sale, null);
        await File.WriteAllBytesAsync(receipt, SimpleTextPdf.Create(FiscalReceiptFormatter.ForPreview(simple)));
        return receipt;
    }

    /// <summary>
    /// Deletes subfolders created more than a day ago; any error, including a folder still in use,
    /// is ignored so building the new PDF goes on.
    /// </summary>
    private static void CleanOldWhatsAppFiles(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            foreach (string sub in Directory.GetDirectories(folder))
                if (Directory.GetCreationTime(sub) < DateTime.Now.AddDays(-1)) Directory.Delete(sub, true);
        }
        catch { }
    }
}
