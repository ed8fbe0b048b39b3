/*
 * Hand-writes a PDF 1.4 file from the plain receipt text, split into lines and grouped into pages.
 * Object numbers follow list position: 1 catalog, 2 page tree, 3 font, then a page and
 * content-stream pair per page from 4 on. The xref table records each object's byte offset as it
 * is written.
 */
using System.Text;

namespace FenviBex.Quotations;

/// <summary>
/// Renders the budget receipt as an A4 PDF, <see cref="LinesPerPage"/> lines a page. Plain text output with the
/// Helvetica base font, one PDF text line per receipt line, no logo/fiscal header.
/// Deterministic, no external dependency.
/// </summary>
public static class QuotationPdfRenderer
{
    private const int LinesPerPage = 58;

    /// <param name="company">Resolved trade/legal name heading the first page.</param>
    public static byte[] CreateA4(Quotation q, string company)
    {
        string txt = QuotationReceiptFormatter.Build80Mm(q, company)
            .Replace("\r", "", StringComparison.Ordinal);
        // Build80Mm ends with a newline, so the split leaves a final empty line; every text yields
        // at least one page, and 59 lines become pages of 58 and 1.
        string[][] pages = txt.Split('\n').Chunk(LinesPerPage).ToArray();
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (4 + i * 2) + " 0 R")) + "] /Count " + pages.Length + " >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        foreach (string[] lines in pages)
        {
            // Text starts at x 42, y 800 with 13-point leading, so the 58th line lands at 800 −
            // 57×13 = 59, still on the 842-point page.
            var content = new StringBuilder("BT /F1 10 Tf 13 TL 42 800 Td\n");
            foreach (string l in lines)
            {
                content.Append('(').Append(Escape(l)).Append(") Tj T*\n");
            }
            content.Append("ET");
            string stream = content.ToString();
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] "
                + "/Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
            objects.Add("<< /Length " + Latin(stream).Length + " >>\nstream\n" + stream + "\nendstream");
        }

        using var output = new MemoryStream();

        void W(string s)
        {
            byte[] b = Latin(s);
            output.Write(b, 0, b.Length);
        }

        W("%PDF-1.4\n");
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.Position);
            W((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }

        long startxref = output.Position;
        // Entry 0 is the required free entry; each later entry is 20 bytes, with its offset
        // zero-padded to ten digits.
        W("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long o in offsets)
        {
            W(o.ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture)
                + " 00000 n \n");
        }
        W("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\n"
            + "startxref\n" + startxref + "\n%%EOF\n");
        return output.ToArray();
    }

    private static string Escape(string s) => string.Concat(s.Select(c => c switch
    {
        '\\' => "\\\\", '(' => "\\(", ')' => "\\)",
        '–' => "-", '—' => "-",
        _ => c <= 255 ? c.ToString() : "?",
    }));

    private static byte[] Latin(string s) => Encoding.Latin1.GetBytes(s);
}
