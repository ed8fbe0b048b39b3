// Stand-in for Gerene.DFe.EscPos (not served): the members SystemPrinterService calls. NFCePrinter
// reads the NFC-e XML, lays out its DANFE (emitter, items, totals, payments, access key, consumer,
// protocol, QR code, taxes, additional information) in ESC/POS for a 58 or 80 mm printer and sends
// it as one RAW job through the Windows spooler API (winspool.drv; stubs/native on Linux).
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Gerene.DFe.EscPos;

public enum TipoConexao { Impressora }

public enum TipoPapel { _58mm, _80mm }

public sealed class NFCePrinter : IDisposable
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public TipoConexao TipoConexao { get; set; }
    public string Impressora { get; set; } = "";
    public TipoPapel TipoPapel { get; set; } = TipoPapel._80mm;
    public bool ProdutoDuasLinhas { get; set; }
    public bool CortarPapel { get; set; } = true;
    public bool QrCodeLateral { get; set; }
    public bool RemoverAcentos { get; set; }
    public bool ImprimirDeOlhoNoImposto { get; set; }
    public byte[]? Logotipo { get; set; }

    public void Imprimir(string xml) => Spooler.Print(Impressora, Build(xml));

    public void Dispose() { }

    private byte[] Build(string xml)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding encoding = Encoding.GetEncoding(850, new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));
        int width = TipoPapel == TipoPapel._58mm ? 32 : 48;
        XDocument document = XDocument.Parse(xml);
        XElement inf = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFe")
            ?? throw new InvalidOperationException("O XML não contém a NFC-e (infNFe).");
        XElement? ide = Child(inf, "ide"), emit = Child(inf, "emit"), address = Child(emit, "enderEmit"), dest = Child(inf, "dest");
        XElement? total = Child(Child(inf, "total"), "ICMSTot"), pag = Child(inf, "pag");
        XElement? supl = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFeSupl");
        XElement? protocol = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infProt");
        string key = new(((string?)inf.Attribute("Id") ?? "").Where(char.IsAsciiDigit).ToArray());

        var output = new MemoryStream();
        void Raw(params byte[] bytes) => output.Write(bytes);
        void Line(string text = "") { output.Write(encoding.GetBytes(RemoverAcentos ? Plain(text) : text)); output.WriteByte(10); }
        void Center(string text) { Raw(0x1B, 0x61, 1); foreach (string part in Wrap(text, width)) Line(part); Raw(0x1B, 0x61, 0); }
        void Bold(bool on) => Raw(0x1B, 0x45, (byte)(on ? 1 : 0));
        void Pair(string label, string value) => Line(label + new string(' ', Math.Max(1, width - label.Length - value.Length)) + value);
        string Rule() => new('-', width);

        Raw(0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 2);
        if (Logotipo is { Length: > 0 }) Logo(output, Logotipo, width == 32 ? 384 : 576);
        Bold(true);
        Center(Text(emit, "xFant") is { Length: > 0 } fantasy ? fantasy : Text(emit, "xNome"));
        Bold(false);
        Center(Text(emit, "xNome"));
        Center($"CNPJ: {Text(emit, "CNPJ")}  IE: {Text(emit, "IE")}");
        Center(string.Join(", ", new[] { Text(address, "xLgr"), Text(address, "nro"), Text(address, "xBairro"), Text(address, "xMun") + "-" + Text(address, "UF") }.Where(x => x.Trim('-').Length > 0)));
        Line(Rule());
        Bold(true);
        Center("DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica");
        Bold(false);
        Center("Não permite aproveitamento de crédito de ICMS");
        if (Text(ide, "tpAmb") == "2") Center("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
        if (Text(ide, "tpEmis") == "9") Center(protocol is null ? "EMITIDA EM CONTINGÊNCIA - Pendente de autorização" : "EMITIDA EM CONTINGÊNCIA");
        Line(Rule());
        Pair("# CÓDIGO DESCRIÇÃO", "QTD UN x VL.UNIT = TOTAL");
        int index = 0;
        List<XElement> items = inf.Elements().Where(x => x.Name.LocalName == "det").ToList();
        foreach (XElement? prod in items.Select(det => Child(det, "prod")))
        {
            string description = $"{++index:000} {Text(prod, "cProd")} {Text(prod, "xProd")}";
            string values = $"{Money(Text(prod, "qCom")).ToString("0.###", Br)} {Text(prod, "uCom")} x {Money(Text(prod, "vUnCom")).ToString("N2", Br)} = {Money(Text(prod, "vProd")).ToString("N2", Br)}";
            if (ProdutoDuasLinhas || description.Length + values.Length + 1 > width)
            {
                foreach (string part in Wrap(description, width)) Line(part);
                Line(values.PadLeft(width));
            }
            else Pair(description, values);
        }
        Line(Rule());
        Pair("Qtd. total de itens", items.Count.ToString(Br));
        Pair("Valor total R$", Money(Text(total, "vProd")).ToString("N2", Br));
        if (Money(Text(total, "vDesc")) > 0) Pair("Desconto R$", Money(Text(total, "vDesc")).ToString("N2", Br));
        if (Money(Text(total, "vOutro")) > 0) Pair("Acréscimos R$", Money(Text(total, "vOutro")).ToString("N2", Br));
        Bold(true);
        Pair("Valor a pagar R$", Money(Text(total, "vNF")).ToString("N2", Br));
        Pair("FORMA DE PAGAMENTO", "VALOR PAGO R$");
        Bold(false);
        foreach (XElement payment in pag?.Elements().Where(x => x.Name.LocalName == "detPag") ?? [])
            Pair(Payment(Text(payment, "tPag"), Text(payment, "xPag")), Money(Text(payment, "vPag")).ToString("N2", Br));
        if (Money(Text(pag, "vTroco")) > 0) Pair("Troco R$", Money(Text(pag, "vTroco")).ToString("N2", Br));
        Line(Rule());
        Bold(true);
        Center("Consulte pela Chave de Acesso em");
        Bold(false);
        Center(Text(supl, "urlChave"));
        Center(string.Join(" ", Enumerable.Range(0, (key.Length + 3) / 4).Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4)))));
        Line(Rule());
        string consumer = Text(dest, "CPF") is { Length: > 0 } cpf ? "CPF: " + cpf : Text(dest, "CNPJ") is { Length: > 0 } cnpj ? "CNPJ: " + cnpj : "";
        Bold(true);
        Center(consumer.Length > 0 ? "CONSUMIDOR " + consumer + " " + Text(dest, "xNome") : "CONSUMIDOR NÃO IDENTIFICADO");
        Center($"NFC-e nº {Text(ide, "nNF")} Série {Text(ide, "serie")} {Date(Text(ide, "dhEmi"))}");
        Bold(false);
        if (protocol is not null)
        {
            Center("Protocolo de autorização: " + Text(protocol, "nProt"));
            Center("Data de autorização: " + Date(Text(protocol, "dhRecbto")));
        }
        if (Text(supl, "qrCode") is { Length: > 0 } qrCode) QrCode(output, qrCode);
        if (ImprimirDeOlhoNoImposto)
            Center("Tributos totais incidentes (Lei Federal 12.741/2012): R$ " + Money(Text(total, "vTotTrib")).ToString("N2", Br));
        if (Text(Child(inf, "infAdic"), "infCpl") is { Length: > 0 } additional)
        {
            Line(Rule());
            foreach (string part in Wrap(additional, width)) Line(part);
        }
        Raw(10, 10, 10, 10, 10);
        if (CortarPapel) Raw(0x1D, 0x56, 0);
        return output.ToArray();
    }

    private static void QrCode(Stream output, string value)
    {
        byte[] data = Encoding.UTF8.GetBytes(value);
        int length = data.Length + 3;
        output.Write([0x1B, 0x61, 1, 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, 4,
            0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31, 0x1D, 0x28, 0x6B, (byte)(length & 0xFF), (byte)(length >> 8), 0x31, 0x50, 0x30]);
        output.Write(data);
        output.Write([0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30, 10, 0x1B, 0x61, 0]);
    }

    // The logo as a centred GS v 0 raster, at most the paper's dot width.
    private static void Logo(Stream output, byte[] png, int maxWidth)
    {
        using var source = new System.Drawing.Bitmap(new MemoryStream(png));
        int width = Math.Min(maxWidth, source.Width);
        int height = Math.Max(1, source.Height * width / source.Width);
        using var bitmap = new System.Drawing.Bitmap(source, width, height);
        int row = (width + 7) / 8;
        byte[] image = new byte[row * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                System.Drawing.Color pixel = bitmap.GetPixel(x, y);
                if (pixel.A > 0 && (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000 < 175) image[y * row + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        output.Write([0x1B, 0x61, 1, 0x1D, 0x76, 0x30, 0, (byte)(row & 0xFF), (byte)(row >> 8), (byte)(height & 0xFF), (byte)(height >> 8)]);
        output.Write(image);
        output.Write([10, 0x1B, 0x61, 0]);
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        string line = "";
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            for (string rest = word; ; )
            {
                string candidate = line.Length == 0 ? rest : line + " " + rest;
                if (candidate.Length <= width) { line = candidate; break; }
                if (line.Length > 0) { yield return line; line = ""; continue; }
                yield return rest[..width];
                rest = rest[width..];
            }
        }
        if (line.Length > 0) yield return line;
    }

    private static string Plain(string text)
        => new(text.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

    private static string Payment(string code, string description) => code switch
    {
        "01" => "Dinheiro", "02" => "Cheque", "03" => "Cartão de Crédito", "04" => "Cartão de Débito", "05" => "Crédito Loja",
        "10" => "Vale Alimentação", "11" => "Vale Refeição", "12" => "Vale Presente", "13" => "Vale Combustível",
        "15" => "Boleto Bancário", "16" => "Depósito Bancário", "17" => "PIX", "18" => "Transferência bancária",
        "90" => "Sem pagamento", _ => description.Length > 0 ? description : "Outros"
    };

    private static XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    private static string Text(XElement? parent, string name) => Child(parent, name)?.Value.Trim() ?? "";
    private static decimal Money(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n) ? n : 0;
    private static string Date(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset date)
        ? date.ToString("dd/MM/yyyy HH:mm:ss", Br) : value;

    private static class Spooler
    {
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo info);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        public static void Print(string name, byte[] body)
        {
            if (!OpenPrinter(name, out IntPtr printer, IntPtr.Zero))
                throw new InvalidOperationException($"Impressora '{name}' não encontrada (erro {Marshal.GetLastWin32Error()}).");
            try
            {
                if (StartDocPrinter(printer, 1, new DocInfo()) == 0) throw new InvalidOperationException("Falha ao iniciar a impressão da NFC-e.");
                try
                {
                    if (!WritePrinter(printer, body, body.Length, out int written) || written != body.Length)
                        throw new InvalidOperationException("A impressora não recebeu a NFC-e completa.");
                }
                finally { EndDocPrinter(printer); }
            }
            finally { ClosePrinter(printer); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocumentName = "NFC-e";
            [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile = null;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
        }
    }
}
