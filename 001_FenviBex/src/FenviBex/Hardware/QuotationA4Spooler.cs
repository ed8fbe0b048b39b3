/*
 * Prints a quotation onto A4 paper by drawing text in millimetre coordinates with System.Drawing.
 * Print checks the printer, sets portrait A4 with zero margins and hooks PrintPage. Each PrintPage
 * call runs DrawPage against one shared PrintState, which records the page count and the next item
 * to print, so the item table carries over between pages until DrawPage returns false. The company
 * header and quotation box repeat on every page, the customer block appears on page 1 only, and
 * totals and notes appear on the last page only. Any exception raised while drawing is captured
 * and rethrown once Print returns.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using FenviBex.Quotations;

namespace FenviBex.Hardware;

// Imprime o orçamento A4 com PrintDocument + StandardPrintController.
// O texto é desenhado direto na página, sem rasterização de PDF.
public static class QuotationA4Spooler
{
    /// <summary>
    /// Culture for currency, quantities, percentages and the validity date.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static void Print(string printerName, Quotation quotation, QuotationPrintHeader header)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printerName;
        // IsValid is false when no installed printer has this name, so the method throws before
        // any job is created.
        if (!document.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException(
                $"A impressora do orçamento '{printerName}' não foi encontrada no Windows.");
        }

        // The number is padded to six digits, so 42 becomes "Orçamento 000042".
        document.DocumentName = $"Orçamento {quotation.Number:000000}";
        document.PrintController = new StandardPrintController();
        // papel A4 informado pelo driver; sem ele, A4 em centésimos de polegada.
        var paperA4 = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4);
        // 827 x 1169 hundredths of an inch is 8.27 x 11.69 in, which is 210 x 297 mm.
        document.DefaultPageSettings.PaperSize = paperA4 ?? new PaperSize("A4", 827, 1169);
        document.DefaultPageSettings.Landscape = false;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // With OriginAtMargins false, the graphics origin sits at the corner of the printable
        // area, which the translation in PrintPage corrects.
        document.OriginAtMargins = false;

        // One state object per job, shared by every PrintPage call so pagination can resume.
        var state = new PrintState(quotation, header);
        Exception? failure = null;  // o motor de impressão engole exceção do PrintPage e aborta em silêncio
        document.PrintPage += (_, e) =>
        {
            try
            {
                var g = e.Graphics ?? throw new InvalidOperationException("O driver não forneceu a página de impressão.");
                g.PageUnit = GraphicsUnit.Millimeter;
                // Hard margins are in hundredths of an inch; multiplying by 0.254 gives
                // millimetres (25 becomes 6.35 mm). Shifting back by them makes the layout
                // coordinates measure from the paper edge.
                g.TranslateTransform(-e.PageSettings.HardMarginX * 0.254f, -e.PageSettings.HardMarginY * 0.254f);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // While DrawPage returns true, the engine raises PrintPage again with the same
                // state.
                e.HasMorePages = DrawPage(g, state);
            }
            catch (Exception ex)
            {
                // The failure is stored and page output stops; it is rethrown after Print returns,
                // with the original as the inner exception.
                failure = ex;
                e.HasMorePages = false;
            }
        };
        document.Print();
        if (failure is not null)
        {
            throw new InvalidOperationException($"Não foi possível desenhar o orçamento: {failure.Message}", failure);
        }
    }

    // layout em milímetros (página A4 = 210 x 297); uso entre 12 e 198 mm.
    private const float Margin = 12;
    private const float PageWidth = 210;
    private const float PageHeight = 297;
    private const float RowHeight = 6;

    /// <summary>
    /// The fixed widths add up to 128 mm, so on the 186 mm usable width the description column gets
    /// 58 mm. Right marks right-aligned numeric columns. DrawRow looks up this array by cell
    /// position, so every row must follow this order.
    /// </summary>
    private static readonly (string Label, float Width, bool Right)[] Columns =
    [
        ("#", 8, false),
        ("Código", 22, false),
        ("Descrição", 0, false),   // 0 = preenche o restante
        ("Un", 10, false),
        ("Qtd.", 16, true),
        ("Preço unit.", 24, true),
        ("Desconto", 22, true),
        ("Total", 26, true)
    ];

    private sealed class PrintState
    {
        public PrintState(Quotation quotation, QuotationPrintHeader header)
        {
            Quotation = quotation;
            Header = header;
        }

        public Quotation Quotation { get; }
        public QuotationPrintHeader Header { get; }
        /// <summary>
        /// Advanced only after a row has been drawn, so a row that does not fit is retried on the
        /// next page.
        /// </summary>
        public int NextItem { get; set; }   // índice do próximo item a imprimir
        public int Page { get; set; }
    }

    // true quando ainda há itens para imprimir.
    private static bool DrawPage(Graphics g, PrintState state)
    {
        // Incremented before drawing, so the first page is 1.
        var page = ++state.Page;
        var q = state.Quotation;
        using var titleFont = new Font("Arial", 15, FontStyle.Bold, GraphicsUnit.Point);
        using var labelFont = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Point);
        using var smallFont = new Font("Arial", 9, FontStyle.Regular, GraphicsUnit.Point);
        using var tinyFont = new Font("Arial", 7.5f, FontStyle.Regular, GraphicsUnit.Point);
        using var numberFont = new Font("Arial", 13, FontStyle.Bold, GraphicsUnit.Point);
        using var line = new Pen(Color.FromArgb(170, 180, 195), 0.2f);
        using var shade = new SolidBrush(Color.FromArgb(236, 241, 248));
        var left = Margin;
        var right = PageWidth - Margin;
        // 198 - 12 gives a usable width of 186 mm.
        var width = right - left;
        var y = Margin;

        // ---------------- cabeçalho da empresa + caixa do orçamento ---------------
        const float box = 62;
        // The name is limited to 186 - 62 - 4 = 120 mm so it stays clear of the quotation box.
        g.DrawString(Fit(g, state.Header.Name, titleFont, width - box - 4), titleFont, Brushes.Black, left, y);
        var infoY = y + 8;
        // Blank header lines are skipped, and each line drawn moves infoY down 4 mm.
        foreach (var part in new[] { state.Header.Document, state.Header.Address, state.Header.Contact }
                     .Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            g.DrawString(Fit(g, part, tinyFont, width - box - 4), tinyFont, Brushes.Black, left, infoY);
            infoY += 4;
        }

        var boxRect = new RectangleF(right - box, y, box, 24);
        g.FillRectangle(shade, boxRect);
        g.DrawRectangle(line, boxRect.X, boxRect.Y, boxRect.Width, boxRect.Height);
        DrawCentered(g, "ORÇAMENTO", labelFont, boxRect.X, boxRect.Y + 1.5f, boxRect.Width);
        DrawCentered(g, $"Nº {q.Number:000000}", numberFont, boxRect.X, boxRect.Y + 6, boxRect.Width);
        // A missing creation date falls back to the current time, and a missing validity date
        // shows a dash.
        DrawCentered(g, $"Emissão {q.CreatedAt ?? DateTime.Now:dd/MM/yyyy}  ·  Validade {q.ValidUntil?.ToString("dd/MM/yyyy", PtBr) ?? "—"}",
            tinyFont, boxRect.X, boxRect.Y + 13.5f, boxRect.Width);
        DrawCentered(g, $"Página {state.Page}", tinyFont, boxRect.X, boxRect.Y + 18, boxRect.Width);

        // Continues below the taller of the info lines and the box. With three info lines infoY is
        // 32, the box bottom is 36, so y becomes 39.
        y = Math.Max(infoY, boxRect.Bottom) + 3;
        g.DrawLine(line, left, y, right, y);
        y += 2;

        // ---------------- cliente / vendedor (só na primeira página) -------------
        if (state.Page == 1)
        {
            g.DrawString("CLIENTE", tinyFont, Brushes.DimGray, left, y);
            g.DrawString("VENDEDOR", tinyFont, Brushes.DimGray, right - 60, y);
            y += 3.8f;
            // The seller takes a 60 mm column on the right, and the customer gets width - 64 = 122
            // mm.
            g.DrawString(Fit(g, q.CustomerName, labelFont, width - 64), labelFont, Brushes.Black, left, y);
            g.DrawString(Fit(g, q.SellerName, labelFont, 60), labelFont, Brushes.Black, right - 60, y);
            y += 4.6f;
            var sub = string.Join("  ·  ", new[] { Document(q.CustomerDocument), q.CustomerPhone, q.CustomerEmail }
                .Where(t => !string.IsNullOrWhiteSpace(t)));
            if (sub.Length > 0)
            {
                g.DrawString(Fit(g, sub, smallFont, width - 64), smallFont, Brushes.Black, left, y);
            }

            // The advance happens even when the contact line is empty, so the block's height stays
            // the same.
            y += 5.5f;
            g.DrawLine(line, left, y, right, y);
            y += 3;
        }

        // ---------------- tabela de itens ---------------
        var descriptionWidth = width - Columns.Where(c => c.Width > 0).Sum(c => c.Width);
        var widths = Columns.Select(c => c.Width > 0 ? c.Width : descriptionWidth).ToArray();
        g.FillRectangle(shade, left, y, width, RowHeight);
        DrawRow(g, Columns.Select(c => c.Label).ToArray(), widths, labelFont, left, y);
        y += RowHeight;

        // rodapé (condições) na última página carrega dados que precisam caber
        const float footerTop = 279;
        const float footerReserve = 52;   // condições + rodapé
        var items = q.Items;

        while (state.NextItem < items.Count)
        {
            var isLast = state.NextItem == items.Count - 1;
            // Only the last item must leave room for the totals (52 mm) plus the notes. Other rows
            // may reach 279 mm. With no notes, the last row fits only if y + 6 <= 227.
            var bottomLimit = footerTop - (isLast ? footerReserve + NotesHeight(g, q.Notes, smallFont, width) : 0);
            if (y + RowHeight > bottomLimit)
            {
                break; // não cabe — continua na próxima página
            }

            var item = items[state.NextItem];
            // Rounded half away from zero: 3 x 1.335 = 4.005 becomes 4.01.
            var gross = Math.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero);
            // The percentage is measured against the row's gross amount. A discount of 5 on a
            // gross of 40 shows as "-R$ 5,00 (12,5%)". It is omitted when the gross is zero, which
            // avoids dividing by zero.
            var discount = item.Discount > 0
                ? $"-{Money(item.Discount)}" + (gross > 0 ? $" ({Math.Round(item.Discount * 100 / gross, 2).ToString("0.##", PtBr)}%)" : "")
                : "";
            string[] cells =
            [
                (state.NextItem + 1).ToString(PtBr),
                item.Code,
                item.Name,
                item.Unit,
                item.Quantity.ToString("0.###", PtBr),
                Money(item.UnitPrice),
                discount,
                Money(item.Total)
            ];
            DrawRow(g, cells, widths, smallFont, left, y);
            g.DrawLine(line, left, y + RowHeight, right, y + RowHeight);
            y += RowHeight;
            state.NextItem++;
        }

        // With no items the loop never runs, so this placeholder takes up one row.
        if (items.Count == 0)
        {
            g.DrawString("Nenhum item.", smallFont, Brushes.DimGray, left + 2, y + 1);
            y += RowHeight;
        }

        // Items are still left, so this page gets only the footer, and the totals wait for the
        // page where the table ends.
        if (state.NextItem < items.Count)
        {
            g.DrawString("continua na próxima página…", tinyFont, Brushes.DimGray, left, y + 1.5f);
            DrawFooter(g, q, tinyFont, left, right, footerTop);
            return true;
        }

        // ---------------- totais (última página) ---------------
        y += 3;
        var labelX = right - 80;
        var labelWidth = 80f;
        // The local function captures y and moves it down 5 mm for each total line.
        void Total(string label, string value, Font font)
        {
            g.DrawString(label, font, Brushes.Black, labelX, y);
            DrawRight(g, value, font, labelX + labelWidth, y);
            y += 5;
        }

        // memória de cálculo: soma bruta dos itens → descontos → subtotal → total
        var itemsGross = items.Sum(i => Math.Round(i.Quantity * i.UnitPrice, 2, MidpointRounding.AwayFromZero));
        var itemsDiscount = items.Sum(i => i.Discount);
        Total("Total dos produtos", Money(itemsGross), smallFont);
        if (itemsDiscount > 0)
        {
            Total("Descontos nos itens", $"-{Money(itemsDiscount)}", smallFont);
        }

        Total("Subtotal", Money(q.Subtotal), labelFont);
        if (q.Discount > 0)
        {
            // The percentage is relative to Subtotal and is left out when Subtotal is zero.
            Total($"Desconto no orçamento{(q.Subtotal > 0 ? $" ({Math.Round(q.Discount * 100 / q.Subtotal, 2).ToString("0.##", PtBr)}%)" : "")}", $"-{Money(q.Discount)}", smallFont);
        }

        if (q.Surcharge > 0)
        {
            Total($"Acréscimo{(q.Subtotal > 0 ? $" ({Math.Round(q.Surcharge * 100 / q.Subtotal, 2).ToString("0.##", PtBr)}%)" : "")}", $"+{Money(q.Surcharge)}", smallFont);
        }

        y += 1;
        g.FillRectangle(shade, labelX - 2, y - 1, labelWidth + 4, 9);
        g.DrawString("TOTAL DO ORÇAMENTO", labelFont, Brushes.Black, labelX, y + 1.2f);
        DrawRight(g, Money(q.Total), numberFont, labelX + labelWidth, y);
        y += 12;

        if (!string.IsNullOrWhiteSpace(q.Notes))
        {
            g.DrawString("OBSERVAÇÕES", tinyFont, Brushes.DimGray, left, y);
            y += 4;
            // Casting the width to an int makes the text wrap within the column. The height is
            // clipped at 2 mm above the footer line so long notes cannot cover the footer.
            var notesBox = g.MeasureString(q.Notes.Trim(), smallFont, (int)Math.Ceiling(width));
            g.DrawString(q.Notes.Trim(), smallFont, Brushes.Black,
                new RectangleF(left, y, width, Math.Min(notesBox.Height, footerTop - y - 2)));
        }

        DrawFooter(g, q, tinyFont, left, right, footerTop);
        return false;
    }

    private static float NotesHeight(Graphics g, string? notes, System.Drawing.Font font, float width)
    {
        // Adds 6 mm for the label and gap to the wrapped text height, capped at 60 mm. This is the
        // space the last item row reserves.
        return string.IsNullOrWhiteSpace(notes)
            ? 0
            : 6 + Math.Min(60, g.MeasureString(notes.Trim(), font, (int)Math.Ceiling(width)).Height);
    }

    private static void DrawFooter(Graphics g, Quotation q, System.Drawing.Font font, float left, float right, float top)
    {
        using var line = new Pen(Color.FromArgb(170, 180, 195), 0.2f);
        g.DrawLine(line, left, top, right, top);
        var note = $"Documento sem valor fiscal. Preços e condições válidos até {q.ValidUntil?.ToString("dd/MM/yyyy", PtBr) ?? "—"}.";
        g.DrawString(note, font, Brushes.DimGray, left, top + 1.2f);
        // The footer shows the print time, not the quotation date.
        DrawRight(g, $"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm} · {q.OperatorName}", font, right, top + 1.2f);
    }

    private static void DrawRow(Graphics g, string[] cells, float[] widths, System.Drawing.Font font, float x, float y)
    {
        // Centres the text vertically in the 6 mm row. GetHeight returns millimetres because
        // PageUnit is set to millimetres.
        var textY = y + (RowHeight - font.GetHeight(g)) / 2;
        for (var i = 0; i < cells.Length; i++)
        {
            var pad = 1.2f;
            // Each cell keeps 1.2 mm of padding on both sides, so the 16 mm quantity column has
            // 13.6 mm for text.
            var maxWidth = widths[i] - pad * 2;
            var text = Fit(g, cells[i] ?? "", font, maxWidth);
            if (Columns[i].Right)
            {
                DrawRight(g, text, font, x + widths[i] - pad, textY);
            }
            else
            {
                g.DrawString(text, font, Brushes.Black, x + pad, textY);
            }

            x += widths[i];
        }
    }

    private static void DrawRight(Graphics g, string text, System.Drawing.Font font, float right, float y)
    {
        var size = g.MeasureString(text, font);
        g.DrawString(text, font, Brushes.Black, right - size.Width, y);
    }

    private static void DrawCentered(Graphics g, string text, System.Drawing.Font font, float x, float y, float width)
    {
        var size = g.MeasureString(text, font);
        g.DrawString(text, font, Brushes.Black, x + (width - size.Width) / 2, y);
    }

    private static string Fit(Graphics g, string? text, System.Drawing.Font font, float maxWidth)
    {
        // Null becomes an empty string, so callers can pass optional fields directly.
        text = (text ?? "").Trim();
        if (g.MeasureString(text, font).Width <= maxWidth)
        {
            return text;
        }

        // Removes one character at a time until the text plus an ellipsis fits, always keeping at
        // least one character. Trailing spaces are trimmed so the ellipsis sits right after the
        // last letter.
        while (text.Length > 1 && g.MeasureString(text + "…", font).Width > maxWidth)
        {
            text = text[..^1];
        }

        return text.TrimEnd() + "…";
    }

    /// <summary>
    /// Currency in pt-BR, for example 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", PtBr);

    // formata CPF/CNPJ pelos dígitos; texto que não é documento passa intacto.
    private static string Document(string? document)
    {
        var digits = new string((document ?? "").Where(char.IsAsciiDigit).ToArray());
        // The text is only reformatted when it consists solely of 11 or 14 digits. "12345678909"
        // becomes "CPF 123.456.789-09", while text with punctuation or other characters is
        // returned unchanged, and null returns an empty string.
        return digits switch
        {
            { Length: 11 } when digits == document => $"CPF {digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}",
            { Length: 14 } when digits == document => $"CNPJ {digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}",
            _ => document ?? ""
        };
    }
}
