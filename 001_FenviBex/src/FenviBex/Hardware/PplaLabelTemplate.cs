/*
 * Turns a shelf label into printer-ready bytes by filling placeholder tokens in a text template,
 * taken from the built-in default or from a file path. WriteDefaultFile seeds the default on disk
 * for editing. Render reads a template as Latin-1, replaces each token with a cleaned field value
 * and re-encodes as Latin-1, so control bytes in the template pass through unchanged.
 */
using System.Globalization;
using System.Text;

namespace FenviBex.Hardware;

public static class PplaLabelTemplate
{
    /// <summary>
    /// Lines are joined with CR LF, and the empty last entry makes the text end with a line break.
    /// </summary>
    public static readonly string Default = string.Join("\r\n",
        "\u0002n",
        "\u0002M0500",
        "\u0002O0220",
        "\u0002V0",
        "\u0002f220",
        "\u0001D",
        "\u0002L",
        "D11",
        "A2",
        "1912A0800760054{NOME}",
        "1X1100000170056L183039",
        "A1",
        "1922A1200180058R$ {PRECO}",
        "A2",
        "1e4203400350263C{BARRAS}",
        "1911A1200160264{BARRAS}",
        "Q0001",
        "E",
        "");

    public static string DefaultFilePath => Path.Combine(LocalPaths.Data, "etiquetas", "gondola-ppla.txt");

    public static string WriteDefaultFile()
    {
        var path = DefaultFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing file is left untouched, so edits to it survive repeated calls.
        if (!File.Exists(path)) File.WriteAllBytes(path, Encoding.Latin1.GetBytes(Default));
        return path;
    }

    public const string Variables = "{NOME} {PRECO} {BARRAS} {CODIGO} {UNIDADE} {DATA} {QTD}";

    public static byte[] Render(string? templatePath, ShelfLabel label)
    {
        string content;
        if (string.IsNullOrWhiteSpace(templatePath)) content = Default;
        else
        {
            var path = templatePath.Trim();
            if (!File.Exists(path)) throw new InvalidOperationException("O arquivo do modelo de etiqueta não foi encontrado: " + path);
            // PPLA normalmente é ASCII/Latin-1; preserva bytes de controle sem converter para UTF-8.
            content = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        }

        // Tokens match case-insensitively, so {nome} also works, and {QTD} is always 0001. Price
        // uses pt-BR formatting, so 1234.5 becomes 1.234,50. Tokens not listed here stay in the
        // output as written.
        var final = content
            .Replace("{NOME}", Plain(label.Name).ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)
            .Replace("{PRECO}", label.Price.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")), StringComparison.OrdinalIgnoreCase)
            .Replace("{BARRAS}", Plain(label.Barcode), StringComparison.OrdinalIgnoreCase)
            .Replace("{CODIGO}", Plain(label.Code), StringComparison.OrdinalIgnoreCase)
            .Replace("{UNIDADE}", Plain(label.Unit), StringComparison.OrdinalIgnoreCase)
            .Replace("{DATA}", label.PrintedAt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{QTD}", "0001", StringComparison.OrdinalIgnoreCase);
        return Encoding.Latin1.GetBytes(final);
    }

    private static string Plain(string? value)
    {
        // Null becomes empty and line breaks become spaces. FormD then splits accented letters so
        // their marks can be dropped, and anything left outside printable ASCII turns into '?', so
        // 'Pão\nÇ' becomes 'Pao C'.
        var normalized = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c is >= ' ' and <= '~' ? c : '?');
        return sb.ToString();
    }
}
