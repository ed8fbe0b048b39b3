/*
 * Renders plain text as a minimal PDF 1.4 document in monospaced Courier and returns its bytes.
 * Create splits the text into lines and groups them into pages of up to 110 lines. It builds each
 * PDF object as a string, then writes the objects in order while recording their byte offsets for
 * the cross-reference table and trailer. Escape cleans each line before it enters a content
 * stream, and Num formats every coordinate. Latin1 is the one encoding used for both stream
 * lengths and written output, so lengths and offsets agree.
 */
using System.Text;

namespace FenviBex.Hardware;

public static class SimpleTextPdf
{
	private const double FontSize = 9.0;

	private const double Leading = 11.0;

	private const double Margin = 18.0;

	private const int LinesPerPage = 110;

	public static byte[] Create(string text)
	{
		// Carriage returns are dropped so CRLF and LF input split the same way, and trailing
		// spaces on each line are trimmed.
		List<string> lines = (text ?? "").Replace("\r", "").Split('\n', StringSplitOptions.None).Select((l) => l.TrimEnd()).ToList();
		// Trailing blank lines are removed; if nothing is left, one empty line is kept so the
		// document still has one page.
		while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
		{
			lines.RemoveAt(lines.Count - 1);
		}
		if (lines.Count == 0)
		{
			lines.Add("");
		}
		// Courier glyphs are 0.6 em wide, so the page is sized to the longest line plus 36 points,
		// never narrower than 32 characters; e.g. an 80-character line gives 80 × 9 × 0.6 + 36 =
		// 468.
		double pageWidth = Math.Ceiling((double)Math.Max(32, lines.Max((string l) => l.Length)) * FontSize * 0.6 + 36.0);
		List<string[]> pages = lines.Chunk(LinesPerPage).ToList();
		List<string> objects = new List<string>();
		objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
		// Objects 1–3 are the catalog, page tree and font; page i is object 4 + 2i and its content
		// stream is 5 + 2i, so the kids list can be built before the page objects exist.
		string kids = string.Join(" ", pages.Select((string[] _, int i) => (4 + i * 2) + " 0 R"));
		string[] pagesParts = new string[5] { "<< /Type /Pages /Kids [", kids, "] /Count ", null, null };
		pagesParts[3] = pages.Count.ToString();
		pagesParts[4] = " >>";
		objects.Add(string.Concat(pagesParts));
		objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
		foreach (string[] page in pages)
		{
			// Each page is only as tall as its own lines: 110 lines give 110 × 11 + 36 = 1246
			// points.
			double pageHeight = Math.Ceiling((double)page.Length * Leading + 36.0);
			StringBuilder stream = new StringBuilder();
			// The text cursor starts one font size below the top margin, and T* after each line
			// moves down by the leading set with TL.
			stream.Append("BT /F1 ").Append(Num(FontSize)).Append(" Tf ").Append(Num(Leading))
				.Append(" TL ")
				.Append(Num(Margin))
				.Append(' ')
				.Append(Num(pageHeight - Margin - FontSize))
				.Append(" Td\n");
			foreach (string line in page)
			{
				stream.Append('(').Append(Escape(line)).Append(") Tj T*\n");
			}
			stream.Append("ET");
			string content = stream.ToString();
			// pageId is the number this page object will get; its content stream is added right
			// after it, hence pageId + 1.
			int pageId = objects.Count + 1;
			string[] pageParts = new string[7] { "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 ", null, null, null, null, null, null };
			pageParts[1] = Num(pageWidth);
			pageParts[2] = " ";
			pageParts[3] = Num(pageHeight);
			pageParts[4] = "] /Resources << /Font << /F1 3 0 R >> >> /Contents ";
			pageParts[5] = (pageId + 1).ToString();
			pageParts[6] = " 0 R >>";
			objects.Add(string.Concat(pageParts));
			string[] streamParts = new string[5] { "<< /Length ", null, null, null, null };
			// Length is counted in encoded bytes, matching what Write emits.
			streamParts[1] = Latin1(content).Length.ToString();
			streamParts[2] = " >>\nstream\n";
			streamParts[3] = content;
			streamParts[4] = "\nendstream";
			objects.Add(string.Concat(streamParts));
		}
		MemoryStream output = new MemoryStream();
		Write("%PDF-1.4\n");
		List<long> offsets = new List<long>();
		for (int i = 0; i < objects.Count; i++)
		{
			offsets.Add(output.Position);
			Write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
		}
		long xref = output.Position;
		// Entry 0 is the required free-list head; each following entry is a fixed-width ten-digit
		// byte offset in object order.
		Write("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
		foreach (long offset in offsets)
		{
			Write(offset.ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
		}
		string[] trailerParts = new string[5] { "trailer\n<< /Size ", null, null, null, null };
		trailerParts[1] = (objects.Count + 1).ToString();
		trailerParts[2] = " /Root 1 0 R >>\nstartxref\n";
		trailerParts[3] = xref.ToString();
		trailerParts[4] = "\n%%EOF\n";
		Write(string.Concat(trailerParts));
		return output.ToArray();

		void Write(string chunk)
		{
			byte[] bytes = Latin1(chunk);
			output.Write(bytes, 0, bytes.Length);
		}
	}

	private static string Num(double value)
	{
		// Invariant culture keeps '.' as the decimal separator whatever the system locale; at most
		// two decimals are kept.
		return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
	}

	private static string Escape(string line)
	{
		StringBuilder escaped = new StringBuilder(line.Length);
		for (int i = 0; i < line.Length; i++)
		{
			char ch = line[i];
			// Typographic dashes, box lines, bullets and curly quotes are folded to ASCII before
			// the range checks below could turn them into '?'.
			char c = ch switch
			{
				'–' => '-', 
				'—' => '-', 
				'─' => '-', 
				'━' => '-', 
				'•' => '*', 
				'‘' => '\'', 
				'’' => '\'', 
				'“' => '"', 
				'”' => '"', 
				_ => ch, 
			};
			// Parentheses and backslash delimit PDF literal strings, so they are escaped; control
			// characters such as tabs become a space, and anything above U+00FF, which Latin-1
			// cannot hold, becomes '?'.
			if (c == '(' || c == ')' || c == '\\')
			{
				escaped.Append('\\').Append(c);
			}
			else if (c < ' ')
			{
				escaped.Append(' ');
			}
			else if (c > 'ÿ')
			{
				escaped.Append('?');
			}
			else
			{
				escaped.Append(c);
			}
		}
		return escaped.ToString();
	}

	private static byte[] Latin1(string value)
	{
		return Encoding.Latin1.GetBytes(value);
	}
}
