/*
 * Builds the text of a simplified DANFE from an NF-e XML as lines prefixed with [[...]] style tags
 * for alignment, bold, double size, reverse and barcode. Build finds the infNFe, ide, emit, dest,
 * total and protocol nodes by local name, so namespaced and bare documents both work. It then
 * writes sections in a fixed order: header, barcode and key, authorization or contingency, issuer,
 * note data, recipient, items, totals, additional info and footer. Local functions share the
 * StringBuilder and the column width, and Wrap breaks every text line to fit that width.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace FenviBex.Hardware;

public static class NfeSimplifiedDanfeFormatter
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public static string Build(string xml, int paperWidth)
    {
        var doc = XDocument.Parse(xml);
        var inf = Descendant(doc, "infNFe") ?? throw new InvalidOperationException("O XML não contém a NF-e.");
        var ide = Child(inf, "ide");
        var emit = Child(inf, "emit");
        var dest = Child(inf, "dest");
        var total = Descendant(Child(inf, "total"), "ICMSTot");
        var protocol = Descendant(doc, "infProt");
        // Only the digits of the Id attribute are kept, so an Id of a prefix plus 44 digits yields
        // the key, and any other digit count is rejected.
        var key = new string(((string?)inf.Attribute("Id") ?? "").Where(char.IsAsciiDigit).ToArray());
        if (key.Length != 44) throw new InvalidOperationException("A chave de acesso da NF-e não foi encontrada no XML.");

        // 58 mm paper gets 32 columns and any other width gets 48. big is half of that and is used
        // to size the lines that carry [[DOUBLE]].
        var width = paperWidth == 58 ? 32 : 48;
        var big = width / 2;
        var rule = new string('-', width);
        var sb = new StringBuilder();

        sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]][[DOUBLE]]DANFE");
        sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]DANFE SIMPLIFICADO - ETIQUETA");
        sb.AppendLine("[[NORMAL]][[CENTER]]Documento auxiliar da NF-e");
        // A tpAmb of 2 prints the no-fiscal-value warning.
        if (Text(ide, "tpAmb") == "2")
            Append("EMITIDA EM HOMOLOGACAO - SEM VALOR FISCAL", "[[NORMAL]][[CENTER]][[BOLD]]");
        Divider();

        // CODE-128 é ASCII; a chave de acesso já inclui os dígitos verificadores.
        sb.AppendLine($"[[BARCODE:{key}]]");
        sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]CHAVE DE ACESSO");
        // The 44-digit key is split 24/20 and grouped by four, giving six groups on the first line
        // and five on the second.
        sb.AppendLine($"[[NORMAL]][[CENTER]]{FormatKey(key[..24])}");
        sb.AppendLine($"[[NORMAL]][[CENTER]]{FormatKey(key[24..])}");

        // With a protocol, its number and receipt time are shown. Without one, any tpEmis other
        // than 1 is flagged as contingency, and a missing tpEmis prints nothing.
        if (protocol != null)
        {
            var status = Text(protocol, "nProt");
            var date = FormatDate(Text(protocol, "dhRecbto"));
            sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]PROTOCOLO DE AUTORIZACAO");
            Append(status + (date.Length > 0 ? " " + date : ""), "[[NORMAL]][[CENTER]]");
        }
        else
        {
            var tpEmis = Text(ide, "tpEmis");
            if (tpEmis.Length > 0 && tpEmis != "1")
                sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]EMITIDA EM CONTINGENCIA");
        }

        Section("EMITENTE");
        Append(Text(emit, "xNome").ToUpperInvariant(), "[[NORMAL]][[LEFT]][[BOLD]]");
        Append($"{DocumentLabel(emit)}   IE: {Fallback(Text(emit, "IE"))}   UF: {Text(Child(emit, "enderEmit"), "UF")}",
            "[[NORMAL]][[LEFT]]");

        Section("DADOS DA NF-E");
        Append($"TIPO: {(Text(ide, "tpNF") == "0" ? "0 - ENTRADA" : "1 - SAIDA")}", "[[NORMAL]][[LEFT]][[BOLD]]");
        Append($"NUMERO: {FormatNumber(Text(ide, "nNF"))}   SERIE: {Text(ide, "serie")}", "[[NORMAL]][[LEFT]]");
        Append($"EMISSAO: {FormatDate(Text(ide, "dhEmi"))}", "[[NORMAL]][[LEFT]]");
        var nature = Text(ide, "natOp");
        if (nature.Length > 0) Append($"NATUREZA: {nature.ToUpperInvariant()}", "[[NORMAL]][[LEFT]]");

        Section("DESTINATARIO");
        if (dest == null)
        {
            Append("DESTINATARIO NAO IDENTIFICADO", "[[NORMAL]][[LEFT]]");
        }
        else
        {
            Append(Text(dest, "xNome").ToUpperInvariant(), "[[NORMAL]][[LEFT]][[BOLD]]");
            var ie = Text(dest, "IE");
            Append($"{DocumentLabel(dest)}{(ie.Length > 0 ? $"   IE: {ie}" : "")}   UF: {Fallback(Text(Child(dest, "enderDest"), "UF"))}",
                "[[NORMAL]][[LEFT]]");
        }

        // Only direct det children of infNFe count as items.
        var items = inf.Elements().Where(x => x.Name.LocalName == "det").ToList();
        if (items.Count > 0)
        {
            Section("ITENS");
            foreach (var item in items)
            {
                var prod = Child(item, "prod");
                // Item numbers are zero-padded to three digits, so 7 becomes 007. The description
                // wraps at width - 4 so the four-character prefix keeps each line within width.
                var no = ((string?)item.Attribute("nItem") ?? "").PadLeft(3, '0');
                var first = true;
                foreach (var chunk in Wrap(Text(prod, "cProd") + " " + Text(prod, "xProd").ToUpperInvariant(), width - 4))
                {
                    sb.AppendLine("[[NORMAL]][[LEFT]][[BOLD]]" + (first ? $"{no} " : "    ") + chunk);
                    first = false;
                }
                // Quantity drops trailing zeros, so 2.5000 becomes 2,5, while prices keep two
                // decimals. Values that do not parse are printed as they are.
                Row($"    {Number(Text(prod, "qCom"), "0.####")} {Text(prod, "uCom")} x {Number(Text(prod, "vUnCom"), "N2")}",
                    Number(Text(prod, "vProd"), "N2"));
            }
        }

        Divider();
        var discount = Decimal(Text(total, "vDesc"));
        var freight = Decimal(Text(total, "vFrete"));
        var others = Decimal(Text(total, "vOutro"));
        // The breakdown lines appear only when a discount, freight or other charge is positive.
        // Otherwise only the total line follows the divider.
        if (discount > 0 || freight > 0 || others > 0)
        {
            Row("PRODUTOS", "R$ " + Number(Text(total, "vProd"), "N2"));
            if (discount > 0) Row("DESCONTO", "-R$ " + discount.ToString("N2", Br));
            if (freight > 0) Row("FRETE", "R$ " + freight.ToString("N2", Br));
            if (others > 0) Row("OUTRAS DESPESAS", "R$ " + others.ToString("N2", Br));
        }
        var finalValue = "R$ " + Number(Text(total, "vNF"), "N2");
        // Fits the total into big columns. 'TOTAL' plus padding is used when the value leaves room
        // for it and a space. Otherwise the value is right-aligned, and if it is longer than big
        // it is printed alone without [[DOUBLE]]. With big 24, 'R$ 1.234,56' (11 chars) gives
        // 'TOTAL' + 8 spaces + value = 24.
        var totalLine = 6 + finalValue.Length <= big
            ? "TOTAL" + new string(' ', big - 5 - finalValue.Length) + finalValue
            : finalValue.Length <= big ? finalValue.PadLeft(big) : finalValue;
        sb.AppendLine("[[NORMAL]][[LEFT]][[REVERSE]][[BOLD]]" +
                      (finalValue.Length <= big ? "[[DOUBLE]]" : "") + totalLine);
        sb.AppendLine("[[NORMAL]] ");

        var note = Text(Child(inf, "infAdic"), "infCpl");
        if (note.Length > 0)
        {
            sb.AppendLine("[[NORMAL]][[LEFT]][[BOLD]]INFORMACOES COMPLEMENTARES");
            Append(note, "[[NORMAL]][[LEFT]]");
        }

        Divider();
        sb.AppendLine("[[NORMAL]][[CENTER]]Consulte pela chave de acesso em");
        sb.AppendLine("[[NORMAL]][[CENTER]]www.nfe.fazenda.gov.br/portal");
        return sb.ToString();

        void Append(string text, string style = "[[NORMAL]][[LEFT]]")
        {
            // Every wrapped line gets the same style prefix.
            foreach (var line in Wrap(text, width)) sb.AppendLine(style + line);
        }
        void Row(string label, string value)
        {
            // The value is right-aligned with at least one space before it, so an over-long pair
            // runs past width instead of being cut.
            sb.AppendLine("[[NORMAL]][[LEFT]]" + label + new string(' ', Math.Max(1, width - label.Length - value.Length)) + value);
        }
        void Divider() => sb.AppendLine("[[NORMAL]][[LEFT]]" + rule);
        void Section(string title)
        {
            // Titles longer than big are cut, and the rest is centered with any odd space on the
            // right. 'ITENS' in 16 columns gets 5 spaces before it and 6 after.
            if (title.Length > big) title = title[..big];
            var pad = (big - title.Length) / 2;
            sb.AppendLine("[[NORMAL]][[LEFT]][[REVERSE]][[BOLD]][[DOUBLE]]" + new string(' ', pad) + title + new string(' ', big - title.Length - pad));
        }
    }

    /// <summary>
    /// CNPJ takes precedence over CPF, which takes precedence over idEstrangeiro. Only a 14-digit
    /// CNPJ or an 11-character CPF is punctuated, so 12345678000190 becomes 12.345.678/0001-90.
    /// </summary>
    private static string DocumentLabel(XElement? party)
    {
        var cnpj = Text(party, "CNPJ");
        if (cnpj.Length == 14 && cnpj.All(char.IsAsciiDigit))
            return $"CNPJ: {cnpj[..2]}.{cnpj[2..5]}.{cnpj[5..8]}/{cnpj[8..12]}-{cnpj[12..]}";
        if (cnpj.Length > 0) return "CNPJ: " + cnpj;
        var cpf = Text(party, "CPF");
        if (cpf.Length == 11)
            return $"CPF: {cpf[..3]}.{cpf[3..6]}.{cpf[6..9]}-{cpf[9..]}";
        var id = Text(party, "idEstrangeiro");
        return id.Length > 0 ? "ID ESTRANGEIRO: " + id : "CPF/CNPJ: -";
    }
    /// <summary>
    /// Spaces groups of four, with a shorter last group, so 'ABCDEF' becomes 'ABCD EF'.
    /// </summary>
    public static string FormatKey(string key)
        => string.Join(' ', Enumerable.Range(0, (key.Length + 3) / 4).Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4))));
    /// <summary>
    /// The note number is padded to nine digits with dots, so 1234 becomes 000.001.234. Text that
    /// does not parse is returned unchanged.
    /// </summary>
    private static string FormatNumber(string number) => long.TryParse(number, out var n) ? n.ToString("000\\.000\\.000", CultureInfo.InvariantCulture) : number;
    /// <summary>
    /// The date is parsed with invariant culture and shown with its own offset as day/month/year
    /// and time. Unparsable values pass through.
    /// </summary>
    private static string FormatDate(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date.ToString("dd/MM/yyyy HH:mm:ss", Br) : value;
    private static string Fallback(string value) => value.Length == 0 ? "-" : value;
    /// <summary>
    /// XML numbers use a dot decimal, hence the invariant parse. Decimal yields 0 on failure, so a
    /// missing charge counts as absent.
    /// </summary>
    private static decimal Decimal(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0;
    private static string Number(string value, string format) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n.ToString(format, Br) : value;

    /// <summary>
    /// Greedy wrap on spaces that collapses repeated spaces and returns nothing for empty text. A
    /// word longer than width first flushes the current line, then is cut into width-sized pieces.
    /// With width 5, 'ab cdefgh' gives 'ab', 'cdefg', 'h'.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();
        foreach (var item in words)
        {
            var word = item;
            while (word.Length > width)
            {
                if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                yield return word[..width];
                word = word[width..];
            }
            if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    // Busca elemento pelo nome local (sem namespace) — funciona para nfeProc e NFe.
    private static XElement? Descendant(XContainer? parent, string name)
        => parent?.Descendants().FirstOrDefault(x => x.Name.LocalName == name);
    private static XElement? Child(XContainer? parent, string name)
        => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    /// <summary>
    /// Returns an empty string when the parent or child is missing, so callers can chain through
    /// absent sections such as dest, total or infAdic.
    /// </summary>
    private static string Text(XContainer? parent, string name) => Child(parent, name)?.Value.Trim() ?? "";
}
