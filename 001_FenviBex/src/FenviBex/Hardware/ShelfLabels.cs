/*
 * Produces shelf labels for a product in three forms. ShelfLabel.From captures the name, price,
 * trimmed EAN, unit and print time. ShelfLabelFormatter turns that into tagged text lines for a
 * receipt printer. ShelfLabelRenderer draws a monochrome bitmap with the name, price, EAN bars and
 * date, and ShelfLabelSpooler scales that bitmap onto a Windows printer page. Bars are drawn only
 * for a code that passes IsValidEan; otherwise any non-blank code is printed as text.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Text;
using FenviBex.Models;

namespace FenviBex.Hardware;

/// <summary>Etiqueta de gôndola de um produto: o que as impressões (cupom, raster, PPLA, spooler) mostram.</summary>
public sealed record ShelfLabel(string Name, decimal Price, string Barcode, string Code, string Unit, DateTimeOffset PrintedAt)
{
    /// <summary>
    /// Only the EAN is trimmed, so a whitespace-only EAN ends up blank and is skipped later.
    /// </summary>
    public static ShelfLabel From(Product product, string code, DateTimeOffset printedAt)
        => new(product.Name, product.Price, product.Ean.Trim(), code, product.Unit, printedAt);
}

/// <summary>Etiqueta em texto marcado ([[...]]) para a impressora de cupom.</summary>
public static class ShelfLabelFormatter
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public static string Format(ShelfLabel label, int paperWidth)
    {
        // Characters per line: 58 mm paper gives 32, any other width gives 48.
        var width = paperWidth == 58 ? 32 : 48;
        var sb = new StringBuilder();
        // Only the first two wrapped lines are kept, so any further part of a long name is
        // dropped.
        foreach (var line in Wrap(label.Name.ToUpperInvariant(), width).Take(2))
            sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]" + line);
        sb.AppendLine("[[NORMAL]][[CENTER]][[TRIPLE]]R$ " + label.Price.ToString("N2", Br));
        sb.AppendLine($"[[NORMAL]][[CENTER]]{label.Unit}  COD. {label.Code}");
        // The barcode tag is added for any non-blank text; its digits are not checked here.
        if (!string.IsNullOrWhiteSpace(label.Barcode))
            sb.AppendLine($"[[BARCODE:{label.Barcode}]]");
        sb.AppendLine("[[NORMAL]][[CENTER]]" + label.PrintedAt.LocalDateTime.ToString("dd/MM/yyyy", Br));
        return sb.ToString();
    }

    public static bool IsValidEan(string value)
    {
        // Weights alternate 3, 1, 3… leftward from the second-to-last digit. For "96385074":
        // 7·3+0+5·3+8+3·3+6+9·3 = 86, and (10 − 6) % 10 = 4, which matches the last digit.
        if (value.Length is not (8 or 13) || !value.All(char.IsAsciiDigit)) return false;
        var sum = 0;
        for (var i = value.Length - 2; i >= 0; i--)
            sum += (value[i] - '0') * ((value.Length - 2 - i) % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10 == value[^1] - '0';
    }

    /// <summary>
    /// A word longer than the width is cut to the width. A line is emitted when adding a space and
    /// the next word would exceed the width. With width 10, "ARROZ TIPO 1 PACOTE" yields "ARROZ
    /// TIPO" and "1 PACOTE".
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, int width)
    {
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = word.Length > width ? word[..width] : word;
            if (line.Length > 0 && line.Length + 1 + part.Length > width) { yield return line; line = ""; }
            line = line.Length == 0 ? part : line + " " + part;
        }
        if (line.Length > 0) yield return line;
    }
}

public static class ShelfLabelRenderer
{
    /// <summary>
    /// Left holds one seven-module pattern per digit, indexed by the digit. Parity holds, for each
    /// first digit of an EAN-13, whether each left-half digit uses the L or the G form.
    /// </summary>
    private static readonly string[] Left = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] Parity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    public static Bitmap Render(string name, decimal price, string barcode, DateTime printedAt, int paperWidth)
    {
        // The bitmap is 384 pixels wide for 58 mm paper, otherwise 576, and always 300 high.
        var width = paperWidth == 58 ? 384 : 576;
        var bitmap = new Bitmap(width, 300);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        using var nameFont = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold, GraphicsUnit.Pixel);
        using var priceFont = new Font(FontFamily.GenericSansSerif, 56, FontStyle.Bold, GraphicsUnit.Pixel);
        using var smallFont = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Regular, GraphicsUnit.Pixel);
        using var center = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString((name ?? "").ToUpperInvariant(), nameFont, Brushes.Black, new RectangleF(4, 4, width - 8, 48), center);
        g.DrawString("R$ " + price.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")), priceFont, Brushes.Black, new RectangleF(0, 54, width, 70), center);
        var modules = Ean(barcode ?? "");
        if (modules.Length > 0)
        {
            // Bars get the widest whole-pixel module that fits width minus 40. An EAN-13 has 95
            // modules, so at 576 px each is 5 px (475 px, starting at x = 50); an EAN-8 has 67
            // modules and gets 8 px.
            var module = Math.Max(1, (width - 40) / modules.Length);
            var x = (width - module * modules.Length) / 2;
            for (var i = 0; i < modules.Length; i++)
                if (modules[i] == '1') g.FillRectangle(Brushes.Black, x + i * module, 132, module, 100);
        }
        if (!string.IsNullOrWhiteSpace(barcode))
            g.DrawString(barcode, smallFont, Brushes.Black, new RectangleF(0, modules.Length > 0 ? 236 : 140, width, 22), center);
        g.DrawString(printedAt.ToString("dd/MM/yyyy"), smallFont, Brushes.Black, new RectangleF(0, 266, width, 22), center);
        return bitmap;
    }

    // Barras do EAN-13/EAN-8 em módulos ('1' = barra); vazio se o código não é EAN válido.
    private static string Ean(string code)
    {
        if (!ShelfLabelFormatter.IsValidEan(code)) return "";
        string L(char digit) => Left[digit - '0'];
        // R inverts every module of L, and G is R reversed.
        string R(char digit) => new(L(digit).Select(c => c == '0' ? '1' : '0').ToArray());
        string G(char digit) => new(R(digit).Reverse().ToArray());
        var sb = new StringBuilder("101");
        // An EAN-13 draws digits 1–6 on the left, choosing L or G by the parity row of digit 0,
        // which is never drawn as bars. An EAN-8 draws digits 0–3 with L only. The right half
        // always uses R.
        var half = code.Length == 13 ? 7 : 4;
        for (var i = code.Length == 13 ? 1 : 0; i < half; i++)
            sb.Append(code.Length == 13 && Parity[code[0] - '0'][i - 1] == 'G' ? G(code[i]) : L(code[i]));
        sb.Append("01010");
        for (var i = half; i < code.Length; i++) sb.Append(R(code[i]));
        return sb.Append("101").ToString();
    }
}

public static class ShelfLabelSpooler
{
    public static void Print(string printerName, ShelfLabel label, int widthMm, int heightMm)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printerName;
        // IsValid is false when no installed printer has that name, so a wrong name fails before
        // anything is queued.
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException($"A impressora de etiquetas '{printerName}' não foi encontrada no Windows.");
        document.DocumentName = "Etiqueta " + label.Code;
        document.PrintController = new StandardPrintController();
        // PaperSize takes hundredths of an inch, so millimetres are divided by 0.254: 60 mm
        // becomes 236 and 40 mm becomes 157.
        document.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", (int)Math.Round(widthMm / 0.254), (int)Math.Round(heightMm / 0.254));
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, e) =>
        {
            // The bitmap always uses the 80 mm layout (576 px). It is then scaled uniformly to fit
            // the page, centred horizontally and aligned to the top.
            using var bitmap = ShelfLabelRenderer.Render(label.Name, label.Price, label.Barcode, label.PrintedAt.LocalDateTime, 80);
            var page = e.PageBounds;
            var scale = Math.Min(page.Width / (float)bitmap.Width, page.Height / (float)bitmap.Height);
            e.Graphics!.DrawImage(bitmap, (page.Width - bitmap.Width * scale) / 2, 0, bitmap.Width * scale, bitmap.Height * scale);
            e.HasMorePages = false;
        };
        document.Print();
    }
}
