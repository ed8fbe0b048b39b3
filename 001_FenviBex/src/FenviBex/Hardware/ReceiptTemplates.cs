/*
 * Lays out sale and cancellation receipts as plain text, 32 columns when the paper width is "58"
 * and 48 otherwise. Build collects lines for a fiscal or non-fiscal sale receipt and can embed the
 * NFC-e QR payload read from the document's XML file as a [[QRCODE:...]] line.
 * BuildNonFiscalStyled and BuildCancellationStyled instead prefix lines with bracketed tags such
 * as [[CENTER]], [[BOLD]] or [[DOUBLE]]. ForPreview turns the QR line into readable text. Wrap
 * does the line breaking for every builder, and money is formatted with pt-BR culture.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using FenviBex.Models;

namespace FenviBex.Hardware;

public static class FiscalReceiptFormatter
{
    public static string Build(TerminalSettings settings, SaleSnapshot sale, FiscalDocument? document)
    {
        // Only the exact string "58" selects 32 columns; null, empty or any other value gives 48.
        var width = settings.Receipt.PaperWidth == "58" ? 32 : 48;
        var divider = new string('-', width);
        var lines = new List<string>();
        AddCentered(lines, settings.Company.TradeName, width);
        AddCentered(lines, settings.Company.LegalName, width);
        AddCentered(lines, "CNPJ " + TerminalSettings.NormalizeDocument(settings.BranchDocument), width);
        AddCentered(lines, settings.Company.Street + ", " + settings.Company.Number, width);
        lines.Add(divider);
        // Status is tested before emission mode, so a contingency document that has since been
        // authorized gets the authorized header.
        if (document == null)
        {
            AddCentered(lines, "DOCUMENTO NAO FISCAL", width);
            AddCentered(lines, $"VENDA {sale.SaleNumber:000000}", width);
        }
        else if (document.Status == "autorizada")
        {
            AddCentered(lines, "DANFE NFC-e", width);
            AddCentered(lines, "DOCUMENTO AUXILIAR DA NOTA FISCAL", width);
            AddCentered(lines, "AUTORIZADA PELA SEFAZ", width);
            lines.Add($"SERIE {document.Series}  NUMERO {document.Number}");
        }
        else if (document.EmissionMode == "contingencia")
        {
            AddCentered(lines, "DANFE NFC-e EM CONTINGENCIA", width);
            AddCentered(lines, "PENDENTE DE AUTORIZACAO", width);
            AddCentered(lines, "SEM PROTOCOLO DA SEFAZ", width);
            lines.Add($"SERIE {document.Series}  NUMERO {document.Number}");
            if (document.ContingencyAt.HasValue)
                lines.Add("CONTINGENCIA: " + document.ContingencyAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));
            // Wrap may return several lines joined by newlines; they go in as one list entry, and
            // the final Join still prints them as separate lines.
            if (!string.IsNullOrWhiteSpace(document.ContingencyReason)) lines.Add(Wrap("MOTIVO: " + document.ContingencyReason, width));
        }
        else
        {
            AddCentered(lines, "NFC-e NAO AUTORIZADA", width);
            AddCentered(lines, "PENDENTE DE AJUSTE", width);
            lines.Add($"SERIE {document.Series}  NUMERO {document.Number}");
        }
        lines.Add(divider);
        lines.Add(sale.Date.ToString("dd/MM/yyyy HH:mm:ss"));
        // A customer is shown only when a CPF/CNPJ is set; a named customer with no document
        // prints as unidentified.
        lines.Add(sale.Customer == null || string.IsNullOrWhiteSpace(sale.Customer.Document) ? "CONSUMIDOR NAO IDENTIFICADO" : Wrap("CLIENTE: " + sale.Customer.Name, width));
        if (sale.Customer != null && !string.IsNullOrWhiteSpace(sale.Customer.Document)) lines.Add("CPF/CNPJ: " + sale.Customer.Document);
        lines.Add(divider);
        var sequence = 1;
        foreach (var item in sale.Items)
        {
            lines.Add(Wrap($"{sequence:000} {item.FiscalName}", width));
            // The left part is padded so the item total ends at the last column: at width 32 with
            // total "12,50", the left part is padded to 27. PadRight never truncates, so a longer
            // left part pushes the total further right. Quantity and unit price use the current
            // culture, and only the total uses pt-BR.
            lines.Add($"  {item.Quantity:0.###} x {item.UnitPrice:N2}".PadRight(Math.Max(1, width - FormatMoney(item.Total).Length)) + FormatMoney(item.Total));
            sequence++;
        }
        lines.Add(divider);
        AddMoney(lines, "SUBTOTAL", sale.Subtotal, width);
        // The discount is passed negated so it prints with a minus sign, e.g. "-5,00".
        if (sale.Discount > 0) AddMoney(lines, "DESCONTO", -sale.Discount, width);
        // When no service charge was applied but a table sale carries a percentage, a line records
        // that the charge was removed.
        if (sale.ServiceChargeAmount > 0) AddMoney(lines, $"TAXA DE SERVICO ({sale.ServiceChargePercentage:0.##}%)", sale.ServiceChargeAmount, width);
        else if (sale.Origin == "table" && sale.ServiceChargePercentage > 0) lines.Add("TAXA DE SERVICO: REMOVIDA");
        if (sale.SurchargeAmount > 0) AddMoney(lines, "ACRESCIMO", sale.SurchargeAmount, width);
        AddMoney(lines, "TOTAL", sale.Total, width);
        foreach (var payment in sale.Payments) AddMoney(lines, payment.Name.ToUpperInvariant(), payment.Amount, width);
        if (sale.Change > 0) AddMoney(lines, "TROCO", sale.Change, width);
        if (document != null)
        {
            lines.Add(divider);
            if (!string.IsNullOrWhiteSpace(document.AccessKey)) lines.Add(Wrap("CHAVE: " + document.AccessKey, width));
            if (document.Status == "autorizada" && !string.IsNullOrWhiteSpace(document.Protocol)) lines.Add(Wrap("PROTOCOLO: " + document.Protocol, width));
            // ReadQrCode returns an empty string when no readable XML or qrCode element exists, so
            // no QR line is added.
            var qr = ReadQrCode(document);
            if (!string.IsNullOrWhiteSpace(qr)) lines.Add("[[QRCODE:" + qr + "]]");
        }
        lines.Add(divider);
        AddCentered(lines, settings.Receipt.Footer, width);
        return string.Join(Environment.NewLine, lines.Where(line => line != null));
    }

    public static string BuildNonFiscalStyled(TerminalSettings settings, SaleSnapshot sale)
    {
        // Pads between label and value so the row is exactly `by` characters, keeping at least one
        // space: Row("SUBTOTAL", "R$ 10,00", 32) puts 16 spaces between them. Rows longer than
        // `by` simply overrun.
        string Row(string label, string value, int by) =>
            label + new string(' ', Math.Max(1, by - label.Length - value.Length)) + value;

        var width = settings.Receipt.PaperWidth == "58" ? 32 : 48;
        // Half the width, used only as the row length of the TOTAL line, which carries the
        // [[DOUBLE]] tag.
        var by = width / 2;
        var br = CultureInfo.GetCultureInfo("pt-BR");
        string Money(decimal value) => "R$ " + value.ToString("N2", br);
        var dashLine = new string('-', width);
        var sb = new StringBuilder();

        sb.AppendLine("[[LOGO:]]");
        var name = string.IsNullOrWhiteSpace(settings.Company.TradeName) ? settings.Company.LegalName : settings.Company.TradeName;
        // Append, not AppendLine, so the [[NORMAL]] tag sits at the start of the first name line.
        sb.Append("[[NORMAL]]");
        // RemoveEmptyEntries means a blank company name produces no lines at all.
        foreach (var line in Wrap((name ?? "").ToUpperInvariant(), width).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
            sb.AppendLine("[[CENTER]][[BOLD]]" + line);
        // Blank street or number parts are dropped, so a missing number leaves no trailing ", ".
        var addr = string.Join(", ", new[] { settings.Company.Street, settings.Company.Number }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // City and UF combine as "CITY/UF", and district and city are joined with " - ". Blank
        // parts are skipped.
        var cityLine = string.Join(" - ", new[]
        {
            settings.Company.District,
            string.IsNullOrWhiteSpace(settings.Company.City) ? "" : settings.Company.City + (string.IsNullOrWhiteSpace(settings.Company.Uf) ? "" : "/" + settings.Company.Uf)
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // An address or city line that came out empty is skipped instead of printing a blank
        // centered line.
        foreach (var let in new[] { addr, cityLine }.Where(x => x.Length > 0))
            foreach (var line in Wrap(let.ToUpperInvariant(), width).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("[[CENTER]]" + line);
        // Only digits are kept. Eleven digits format as "(11) 91234-5678" and ten as "(11)
        // 3456-7890". Any other non-zero count prints the raw digits.
        var phone = new string((settings.Company.Phone ?? "").Where(char.IsDigit).ToArray());
        if (phone.Length >= 10)
            phone = phone.Length == 11 ? $"({phone[..2]}) {phone.Substring(2, 5)}-{phone[7..]}" : $"({phone[..2]}) {phone.Substring(2, 4)}-{phone[6..]}";
        if (phone.Length > 0)
            sb.AppendLine("[[CENTER]]TEL: " + phone);
        sb.AppendLine("[[LEFT]]" + dashLine);
        sb.AppendLine("[[CENTER]][[BOLD]][[DOUBLE]]CUPOM NAO FISCAL");
        sb.AppendLine("[[NORMAL]][[CENTER]]SEM VALOR FISCAL");
        // The sale date uses pt-BR culture here, so the date separators don't depend on the
        // machine's culture.
        sb.AppendLine($"[[NORMAL]][[CENTER]][[BOLD]]VENDA {sale.SaleNumber:000000}   {sale.Date.ToString("dd/MM/yyyy HH:mm", br)}");
        sb.AppendLine("[[LEFT]][[NORMAL]]" + dashLine);
        if (sale.Customer != null)
        {
            foreach (var line in Wrap("CLIENTE: " + sale.Customer.Name.ToUpperInvariant(), width).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine(line);
            if (!string.IsNullOrWhiteSpace(sale.Customer.Document)) sb.AppendLine("CPF/CNPJ: " + sale.Customer.Document);
        }
        else sb.AppendLine("CONSUMIDOR NAO IDENTIFICADO");
        if (!string.IsNullOrWhiteSpace(sale.Operator))
            sb.AppendLine("OPERADOR: " + sale.Operator.ToUpperInvariant() + (string.IsNullOrWhiteSpace(sale.TerminalNumber) ? "" : "   CAIXA " + sale.TerminalNumber));
        sb.AppendLine(dashLine);
        sb.AppendLine("[[BOLD]]" + Row("ITEM / DESCRICAO", "TOTAL", width));
        sb.AppendLine("[[NORMAL]]" + dashLine);
        var seq = 1;
        foreach (var item in sale.Items)
        {
            // Wrapped to width - 4 because every line is prefixed with four characters: "001 " on
            // the first and four spaces on continuation lines.
            var lines = Wrap(item.FiscalName.ToUpperInvariant(), width - 4)
                .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            for (var line = 0; line < lines.Length; line++)
                sb.AppendLine("[[BOLD]]" + (line == 0 ? seq.ToString("000") + " " : "    ") + lines[line]);
            sb.AppendLine("[[NORMAL]]" + Row("    " + item.Quantity.ToString("0.###", br) + " x " + item.UnitPrice.ToString("N2", br), item.Total.ToString("N2", br), width));
            seq++;
        }
        sb.AppendLine(dashLine);
        sb.AppendLine(Row("SUBTOTAL", Money(sale.Subtotal), width));
        if (sale.Discount > 0) sb.AppendLine(Row("DESCONTO", "-" + Money(sale.Discount), width));
        if (sale.ServiceChargeAmount > 0) sb.AppendLine(Row($"TAXA DE SERVICO ({sale.ServiceChargePercentage:0.##}%)", Money(sale.ServiceChargeAmount), width));
        else if (sale.Origin == "table" && sale.ServiceChargePercentage > 0) sb.AppendLine("TAXA DE SERVICO: REMOVIDA");
        if (sale.SurchargeAmount > 0) sb.AppendLine(Row("ACRESCIMO", Money(sale.SurchargeAmount), width));
        // The TOTAL row is laid out over `by` columns instead of the full width.
        sb.AppendLine("[[REVERSE]][[BOLD]][[DOUBLE]]" + Row("TOTAL", Money(sale.Total), by));
        sb.AppendLine("[[NORMAL]]");
        foreach (var payment in sale.Payments)
            sb.AppendLine("[[BOLD]]" + Row(payment.Name.ToUpperInvariant(), Money(payment.Amount), width));
        if (sale.Change > 0) sb.AppendLine("[[BOLD]]" + Row("TROCO", Money(sale.Change), width));
        // A null or whitespace-only note prints no observation block.
        var note = (sale.Note ?? "").Trim();
        if (note.Length > 0)
        {
            sb.AppendLine("[[NORMAL]][[LEFT]]" + dashLine);
            sb.AppendLine("[[LEFT]][[BOLD]]OBSERVACAO");
            foreach (var line in Wrap(note, width).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("[[NORMAL]][[LEFT]]" + line);
        }
        sb.AppendLine("[[NORMAL]][[CENTER]]" + dashLine);
        var footer = (settings.Receipt.Footer ?? "").Trim();
        if (footer.Length > 0)
            foreach (var line in Wrap(footer.ToUpperInvariant(), width).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("[[CENTER]][[BOLD]]" + line);
        return sb.ToString();
    }

    public static string BuildCancellationStyled(TerminalSettings settings, SaleCancellationReceipt data)
    {
        var width = settings.Receipt.PaperWidth == "58" ? 32 : 48;
        // Same layout as the Row in BuildNonFiscalStyled, but always over the full paper width
        // captured from the enclosing method.
        string Row(string label, string value) =>
            label + new string(' ', Math.Max(1, width - label.Length - value.Length)) + value;
        // Wraps text to the paper width and writes each resulting line with the given tag prefix.
        // Blank text writes nothing.
        void Write(StringBuilder target, string prefix, string text)
        {
            foreach (var line in Wrap(text, width).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                target.AppendLine(prefix + line);
        }

        var br = CultureInfo.GetCultureInfo("pt-BR");
        var dash = new string('-', width);
        var sb = new StringBuilder();
        sb.AppendLine("[[LOGO:]]");
        var name = string.IsNullOrWhiteSpace(settings.Company.TradeName) ? settings.Company.LegalName : settings.Company.TradeName;
        sb.Append("[[NORMAL]]");
        Write(sb, "[[CENTER]][[BOLD]]", (name ?? "").ToUpperInvariant());
        sb.AppendLine("[[LEFT]]" + dash);
        // CurrentSale selects the wording for a sale cancelled while still in progress versus a
        // completed sale.
        if (data.CurrentSale)
        {
            sb.AppendLine("[[CENTER]][[BOLD]][[DOUBLE]]CUPOM CANCELADO");
            sb.AppendLine("[[NORMAL]][[CENTER]]VENDA EM ANDAMENTO CANCELADA");
        }
        else
        {
            sb.AppendLine("[[CENTER]][[BOLD]][[DOUBLE]]VENDA CANCELADA");
            sb.AppendLine("[[NORMAL]][[CENTER]]COMPROVANTE DE CANCELAMENTO");
        }
        sb.AppendLine("[[NORMAL]][[LEFT]]" + dash);
        sb.AppendLine("[[BOLD]]" + Row("VENDA", data.SaleNumber.ToString("000000")));
        sb.Append("[[NORMAL]]");
        if (data.SaleDate.HasValue) sb.AppendLine(Row("DATA DA VENDA", data.SaleDate.Value.ToString("dd/MM/yyyy HH:mm", br)));
        // The item count is formatted with up to three decimals, so fractional quantities print as
        // e.g. "2,5".
        if (data.ItemCount > 0) sb.AppendLine(Row("ITENS", data.ItemCount.ToString("0.###", br)));
        sb.AppendLine("[[BOLD]]" + Row("VALOR CANCELADO", "R$ " + data.Total.ToString("N2", br)));
        sb.AppendLine("[[NORMAL]]" + dash);
        // The fiscal block appears only when a document label is set. Without one, the "no fiscal
        // value" notice is printed only for completed sales.
        if (data.DocumentLabel.Length > 0)
        {
            sb.AppendLine("[[BOLD]]" + data.DocumentLabel.ToUpperInvariant());
            sb.Append("[[NORMAL]]");
            if (data.AccessKey.Length > 0)
            {
                sb.AppendLine("CHAVE DE ACESSO:");
                // Splits the access key into groups of four; (length + 3) / 4 rounds up, so a
                // 10-character key gives "ABCD EFGH IJ". Write can then break the key at the
                // spaces between groups.
                Write(sb, "", string.Join(" ",
                    Enumerable.Range(0, (data.AccessKey.Length + 3) / 4)
                        .Select(i => data.AccessKey.Substring(i * 4, Math.Min(4, data.AccessKey.Length - i * 4)))));
            }
            if (data.Protocol.Length > 0)
            {
                sb.AppendLine("[[BOLD]]" + data.ProtocolLabel.ToUpperInvariant() + ":");
                sb.AppendLine("[[DOUBLE]]" + data.Protocol);
                sb.Append("[[NORMAL]]");
            }
            if (data.FiscalNote.Length > 0) Write(sb, "", data.FiscalNote.ToUpperInvariant());
            sb.AppendLine("[[NORMAL]]" + dash);
        }
        else if (!data.CurrentSale)
        {
            sb.AppendLine("CUPOM NAO FISCAL - SEM VALOR FISCAL");
            sb.AppendLine(dash);
        }
        // The cancellation time is converted to local time before formatting.
        sb.AppendLine(Row("CANCELADO EM", data.CanceledAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", br)));
        if (data.OperatorName.Length > 0) Write(sb, "", "OPERADOR: " + data.OperatorName.ToUpperInvariant());
        // When no authorizer name is given, the operator's name is printed as the authorizer.
        Write(sb, "[[BOLD]]", "AUTORIZADO POR: " + (data.AuthorizerName.Length > 0 ? data.AuthorizerName : data.OperatorName).ToUpperInvariant());
        sb.Append("[[NORMAL]]");
        if (data.TerminalName.Length > 0) Write(sb, "", "CAIXA: " + data.TerminalName.ToUpperInvariant());
        if (data.Reason.Length > 0) Write(sb, "", "MOTIVO: " + data.Reason);
        sb.AppendLine("[[NORMAL]][[CENTER]]" + dash);
        sb.AppendLine("[[CENTER]]");
        // The 32-character signature line fits even the narrow paper.
        sb.AppendLine("[[CENTER]]________________________________");
        sb.AppendLine("[[CENTER]]ASSINATURA DO RESPONSAVEL");
        return sb.ToString();
    }

    private static void AddMoney(List<string> lines, string label, decimal value, int width)
    {
        var money = FormatMoney(value);
        // The label is cut so at least one space remains before the amount. At width 32 with money
        // "1.234,56" (8 chars), labels are cut to 23 characters, padded to 24, and the amount
        // fills columns 25–32. Math.Max keeps one character even when the amount alone fills the
        // width.
        var left = label.Length > width - money.Length - 1 ? label[..Math.Max(1, width - money.Length - 1)] : label;
        lines.Add(left.PadRight(Math.Max(left.Length, width - money.Length)) + money);
    }

    /// <summary>
    /// Gives thousands separators and a decimal comma ("1.234,56") but no "R$", unlike the Money
    /// helper in the styled receipt.
    /// </summary>
    private static string FormatMoney(decimal value) =>
        value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Accepts both CRLF and LF line endings. A marker line becomes a heading plus its payload,
    /// where [9..^2] strips the 9-character "[[QRCODE:" prefix and the trailing "]]". The inserted
    /// break is "\n", not Environment.NewLine.
    /// </summary>
    public static string ForPreview(string value)
    {
        var lines = value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        return string.Join(Environment.NewLine, lines.Select(line =>
            line.StartsWith("[[QRCODE:", StringComparison.Ordinal) && line.EndsWith("]]", StringComparison.Ordinal)
                ? "QR CODE DA NFC-e\n" + line[9..^2]
                : line));
    }

    private static string ReadQrCode(FiscalDocument document)
    {
        // XmlPath is preferred when it names an existing file; otherwise SignedXmlPath is tried.
        var path = !string.IsNullOrWhiteSpace(document.XmlPath) && File.Exists(document.XmlPath)
            ? document.XmlPath
            : document.SignedXmlPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
        try
        {
            var root = XDocument.Load(path);
            // The element is matched by local name only, so any namespace prefix is ignored. The
            // first match wins.
            return root.Descendants().FirstOrDefault(x => x.Name.LocalName == "qrCode")?.Value.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Pads each wrapped line on the left by half the spare columns, e.g. a 20-character line at
    /// width 32 gets 6 spaces. Splitting with None means an empty value still adds one blank line.
    /// </summary>
    private static void AddCentered(List<string> lines, string value, int width)
    {
        foreach (var line in Wrap(value, width).Split(Environment.NewLine, StringSplitOptions.None))
            lines.Add(line.PadLeft(line.Length + Math.Max(0, (width - line.Length) / 2)));
    }

    /// <summary>
    /// Breaks only at spaces, and words longer than the width are cut into width-sized pieces. At
    /// width 5, "ABCDEFGHIJ KL" becomes "ABCDE", "FGHIJ", "KL". Lines are joined with
    /// Environment.NewLine, which is what callers split on. Null or whitespace input returns an
    /// empty string.
    /// </summary>
    private static string Wrap(string value, int width)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var words = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        var current = 0;
        foreach (var word in words)
        {
            for (var start = 0; start < word.Length; start += width)
            {
                var part = word.Substring(start, Math.Min(width, word.Length - start));
                // Starts a new line when the piece plus its separating space would exceed the
                // width. A line's first piece never gets a leading space.
                if (current > 0 && current + 1 + part.Length > width) { sb.AppendLine(); current = 0; }
                if (current > 0) { sb.Append(' '); current++; }
                sb.Append(part);
                current += part.Length;
            }
        }
        return sb.ToString();
    }
}
