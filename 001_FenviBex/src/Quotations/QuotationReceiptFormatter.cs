/*
 * Turns a quotation into monospaced receipt text in two forms: a plain one that the A4 PDF
 * renderer consumes, and a styled thermal one whose lines start with bracketed layout markers for
 * the printing side. The styled builder lays out every row with shared helpers: Wrap breaks text
 * on spaces and splits overlong words, Row right-aligns a value after a label, and Fit truncates
 * with an ellipsis. Money, Percent and most numbers use the cached pt-BR culture.
 */
namespace FenviBex.Quotations;

/// <summary>Normal native-print monospaced budget receipt for non-WebView printers/PDF.</summary>
public static class QuotationReceiptFormatter
{
    /// <summary>Plain text receipt, no logo/styles.</summary>
    public static string Build80Mm(Quotation q, string company)
    {
        var b = new System.Text.StringBuilder();
        // Number pads to six digits, so 42 prints as 000042.
        b.AppendLine(company).AppendLine($"ORÇAMENTO {q.Number:000000}").AppendLine("NÃO É DOCUMENTO FISCAL").AppendLine(new string('-', 48));
        b.AppendLine("Cliente: " + q.CustomerName).AppendLine("Vendedor: " + q.SellerName).AppendLine("Validade: " + (q.ValidUntil?.ToString("dd/MM/yyyy") ?? "—")).AppendLine(new string('-', 48));
        foreach (var i in q.Items) b.AppendLine(i.Name).AppendLine($" {i.Quantity:0.###} {i.Unit} x {Money(i.UnitPrice)}  {Money(i.Total)}");
        b.AppendLine(new string('-', 48)).AppendLine($"Subtotal: {Money(q.Subtotal)}").AppendLine($"Desconto: {Money(q.Discount)}");
        // Surcharge prints only when positive, while the discount line always prints, even at
        // zero.
        if (q.Surcharge > 0) b.AppendLine($"Acréscimo: {Money(q.Surcharge)}");
        b.AppendLine($"TOTAL: {Money(q.Total)}");
        // Whitespace-only notes still print here, since only zero length is skipped.
        if (q.Notes.Length > 0) b.AppendLine("Obs.: " + q.Notes);
        return b.ToString();
    }

    /// <summary>
    /// Styled thermal receipt for a <paramref name="paperWidth"/> mm printer (32 columns for 58 mm,
    /// 48 otherwise). Lines carry layout markers such as [[CENTER]], [[BOLD]], [[DOUBLE]] and
    /// [[LOGO:]] that the printing side turns into printer commands or page styles.
    /// </summary>
    public static string BuildStyled(Quotation q, QuotationPrintHeader header, int paperWidth)
    {
        // Any width other than 58 lays out at 48 columns; half (16 or 24) sizes the total row,
        // which carries the [[DOUBLE]] marker.
        int w = paperWidth == 58 ? 32 : 48;
        int half = w / 2;
        string rule = new string('-', w);
        var s = new System.Text.StringBuilder();

        s.AppendLine("[[LOGO:]]");
        s.AppendLine("[[NORMAL]][[CENTER]] ");

        // Each wrapped piece is prefixed again because markers apply per line.
        foreach (var n in Wrap(header.Name.ToUpperInvariant(), w)) s.AppendLine("[[CENTER]][[BOLD]]" + n);
        // Null or blank parts are filtered out first, which the null-forgiving operator below
        // relies on.
        foreach (var part in new[] { header.Document, header.Address, header.Contact }
                     .Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            foreach (var chunk in Wrap(part!.ToUpperInvariant(), w)) s.AppendLine("[[CENTER]]" + chunk);
        }
        s.AppendLine("[[LEFT]]" + rule);

        // Document title, then issue date and validity on one row.
        s.AppendLine("[[CENTER]][[BOLD]][[DOUBLE]]ORCAMENTO " + q.Number.ToString("000000"));
        s.AppendLine("[[NORMAL]][[CENTER]]SEM VALOR FISCAL");
        // CreatedAt null falls back to the current local time. At 32 columns the 24-char issue
        // label plus the 19-char validity value overflow, so Row cuts the label to 12 chars
        // ("EMISSAO 01/…") with one space between.
        s.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]" + Row(
            "EMISSAO " + (q.CreatedAt ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm", PtBr),
            "VALIDADE " + (q.ValidUntil?.ToString("dd/MM/yyyy", PtBr) ?? "-"), w));
        s.AppendLine("[[LEFT]][[NORMAL]]" + rule);
        foreach (var l in Wrap("CLIENTE: " + (string.IsNullOrWhiteSpace(q.CustomerName)
                     ? "NAO INFORMADO" : q.CustomerName.Trim().ToUpperInvariant()), w))
            s.AppendLine("[[BOLD]]" + l);
        // Append without a newline makes the marker prefix whichever line comes next, the rule
        // below if no customer detail follows.
        s.Append("[[NORMAL]]");
        if (!string.IsNullOrWhiteSpace(q.CustomerDocument))
            s.AppendLine("CPF/CNPJ: " + QuotationSearch.FormatDocument(q.CustomerDocument));
        if (!string.IsNullOrWhiteSpace(q.CustomerPhone))
            s.AppendLine("TELEFONE: " + QuotationSearch.FormatPhone(q.CustomerPhone));
        if (!string.IsNullOrWhiteSpace(q.CustomerEmail))
            foreach (var l in Wrap("E-MAIL: " + q.CustomerEmail!.Trim(), w)) s.AppendLine(l);
        if (!string.IsNullOrWhiteSpace(q.SellerName))
            s.AppendLine("VENDEDOR: " + Fit(q.SellerName!.Trim().ToUpperInvariant(), w - 10));

        // Items: sequence number, optional code and description, then quantity x unit price and line total.
        s.AppendLine(rule);
        s.AppendLine("[[BOLD]]" + Row("ITEM / DESCRICAO", "TOTAL", w));
        s.AppendLine("[[NORMAL]]" + rule);
        int seq = 1;
        foreach (var i in q.Items)
        {
            // Wrapping at w - 4 leaves room for the "001 " sequence prefix or the four-space
            // indent on continuation lines.
            var lines = Wrap((string.IsNullOrWhiteSpace(i.Code) ? "" : i.Code!.Trim() + " ")
                + i.Name.Trim().ToUpperInvariant(), w - 4).ToArray();
            for (int l = 0; l < lines.Length; l++)
                s.AppendLine("[[BOLD]]" + (l == 0 ? seq.ToString("000") + " " : "    ") + lines[l]);
            // The line total is recomputed and rounded half away from zero to cents, e.g. 3 ×
            // 0.335 = 1.005 gives 1.01.
            decimal lineTotal = Math.Round(i.Quantity * i.UnitPrice, 2, MidpointRounding.AwayFromZero);
            string unit = string.IsNullOrWhiteSpace(i.Unit) ? "" : " " + i.Unit.Trim().ToUpperInvariant();
            s.AppendLine("[[NORMAL]]" + Row($"    {i.Quantity.ToString("0.###", PtBr)}{unit} x {i.UnitPrice.ToString("N2", PtBr)}",
                lineTotal.ToString("N2", PtBr), w));
            // A discount of 5 on a line total of 40 shows " (12,5%)".
            if (i.Discount > 0)
                s.AppendLine(Row($"    DESCONTO{Percent(i.Discount, lineTotal)}",
                    "-" + i.Discount.ToString("N2", PtBr), w));
            seq++;
        }
        s.AppendLine(rule);

        // Totals block: item count, product total, item discount, subtotal, quote discount/surcharge,
        // highlighted total, saving.
        var productTotal = q.Items.Sum(i => Math.Round(i.Quantity * i.UnitPrice, 2, MidpointRounding.AwayFromZero));
        var discountTotal = q.Items.Sum(i => i.Discount);
        s.AppendLine(Row("QTDE. ITENS", q.Items.Count.ToString(PtBr), w));
        // Product total and item discounts appear only when some item has a discount; otherwise
        // subtotal stands alone.
        if (discountTotal > 0)
        {
            s.AppendLine(Row("TOTAL DOS PRODUTOS", Money(productTotal), w));
            s.AppendLine(Row("DESCONTOS NOS ITENS", "-" + Money(discountTotal), w));
        }
        s.AppendLine(Row("SUBTOTAL", Money(q.Subtotal), w));
        // Quote discount and surcharge percentages are taken against the subtotal.
        if (q.Discount > 0)
            s.AppendLine(Row("DESCONTO NO ORCAMENTO" + Percent(q.Discount, q.Subtotal),
                "-" + Money(q.Discount), w));
        if (q.Surcharge > 0)
            s.AppendLine(Row("ACRESCIMO" + Percent(q.Surcharge, q.Subtotal),
                "+" + Money(q.Surcharge), w));
        s.AppendLine("[[REVERSE]][[BOLD]][[DOUBLE]]" + Row("TOTAL", Money(q.Total), half));
        s.AppendLine("[[NORMAL]]");
        // Saving counts item and quote discounts; the surcharge does not reduce it.
        var saving = discountTotal + q.Discount;
        if (saving > 0) s.AppendLine("[[CENTER]][[BOLD]]VOCE ECONOMIZA " + Money(saving));

        if (!string.IsNullOrWhiteSpace(q.Notes))
        {
            s.AppendLine("[[LEFT]][[NORMAL]]" + rule);
            s.AppendLine("[[BOLD]]OBSERVACOES");
            s.Append("[[NORMAL]]");
            // Lines split on CRLF or LF, but Wrap yields nothing for an empty line, so blank note
            // lines are dropped.
            foreach (var raw in q.Notes.Trim().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                foreach (var l in Wrap(raw, w)) s.AppendLine(l);
        }
        s.AppendLine("[[LEFT]][[NORMAL]]" + rule);
        s.AppendLine("[[CENTER]]PRECOS VALIDOS ATE " + (q.ValidUntil?.ToString("dd/MM/yyyy", PtBr) ?? "-"));
        s.AppendLine("[[CENTER]]SUJEITO A DISPONIBILIDADE DE ESTOQUE");
        if (!string.IsNullOrWhiteSpace(q.OperatorName))
            s.AppendLine("[[CENTER]]EMITIDO POR " + Fit(q.OperatorName!.Trim().ToUpperInvariant(), w - 12));
        s.AppendLine("[[NORMAL]][[CENTER]]" + rule);

        // A null footer counts as empty and adds nothing.
        var footer = (header.Footer ?? "").Trim();
        if (footer.Length > 0) foreach (var l in Wrap(footer.ToUpperInvariant(), w)) s.AppendLine("[[CENTER]][[BOLD]]" + l);
        return s.ToString();
    }

    /// <summary>
    /// pt-BR N2 gives a dot thousands separator and a comma decimal, e.g. 1234.5 becomes "R$
    /// 1.234,50".
    /// </summary>
    private static string Money(decimal v) => "R$ " + v.ToString("N2", PtBr);

    /// <summary>" (12,5%)" suffix relative to the amount it applies to; blank when N/A.</summary>
    private static string Percent(decimal discount, decimal @base) =>
        @base > 0 ? " (" + Math.Round(discount * 100m / @base, 2).ToString("0.##", PtBr) + "%)" : "";

    /// <summary>Two-column row, value right-aligned within <paramref name="width"/> chars
    /// (label truncated first; a very long value may push the row past width).</summary>
    private static string Row(string label, string value, int width)
    {
        // Label 10 chars, value 8, width 16: 19 > 16, so the label is cut to 7 (6 chars plus "…")
        // and one space fills the row to 16.
        if (label.Length + value.Length + 1 > width)
            label = Fit(label, Math.Max(1, width - value.Length - 1));
        return label + new string(' ', Math.Max(1, width - label.Length - value.Length)) + value;
    }

    /// <summary>
    /// When cutting, keeps width - 1 chars plus the ellipsis, so the result is exactly width long
    /// for widths of 2 or more.
    /// </summary>
    private static string Fit(string value, int width) => value.Length <= width ? value : value.Substring(0, Math.Max(1, width - 1)) + "…";

    /// <summary>
    /// Lazy iterator; splitting on single spaces collapses runs of spaces, and null or empty input
    /// yields no lines. With width 5, "ab cdefghijk" yields "ab", "cdefg", "hijk": the long word
    /// flushes the pending line, is cut into width-sized pieces, and its remainder starts the next
    /// line.
    /// </summary>
    private static IEnumerable<string> Wrap(string value, int width)
    {
        var line = new System.Text.StringBuilder();
        foreach (var raw in (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = raw;
            while (w.Length > width)
            {
                if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                yield return w[..width]; w = w[width..];
            }
            // Flushes when a space plus the word would exceed width.
            if (line.Length > 0 && line.Length + 1 + w.Length > width) { yield return line.ToString(); line.Clear(); }
            if (line.Length > 0) line.Append(' ');
            line.Append(w);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>
    /// Cached once and shared by all formatting in the styled receipt and the money and percent
    /// helpers.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
