// Stand-in for NFe.Danfe.PdfClown (not served): the members FiscalPdfGenerator calls. It reads the
// NF-e XML into a view model and draws a plain A4 DANFE (identification, access key, protocol,
// emitter, recipient, totals, items over as many pages as they need, additional information) with
// PdfSharpCore. It is not the official layout: no barcode, fewer tax boxes.
using System.Globalization;
using System.Xml.Linq;
using NFe.Danfe.PdfClown.Modelo;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace NFe.Danfe.PdfClown.Modelo
{
    public sealed record DanfeItem(string Code, string Description, string Ncm, string Cfop, string Unit, decimal Quantity, decimal UnitPrice, decimal Total);

    public sealed class DanfeViewModel
    {
        public string AccessKey { get; init; } = "";
        public string Number { get; init; } = "";
        public string Series { get; init; } = "";
        public string IssuedAt { get; init; } = "";
        public string Nature { get; init; } = "";
        public bool Exit { get; init; } = true;
        public bool Homologation { get; init; }
        public string Protocol { get; init; } = "";
        public string[] Emitter { get; init; } = [];
        public string[] Recipient { get; init; } = [];
        public (string Label, decimal Value)[] Totals { get; init; } = [];
        public IReadOnlyList<DanfeItem> Items { get; init; } = [];
        public string Additional { get; init; } = "";
    }

    public static class DanfeViewModelCreator
    {
        public static DanfeViewModel CriarDeStringXml(string xml)
        {
            XDocument document = XDocument.Parse(xml);
            XElement inf = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFe")
                ?? throw new InvalidOperationException("O XML não contém a NF-e (infNFe).");
            XElement? ide = Child(inf, "ide"), emit = Child(inf, "emit"), dest = Child(inf, "dest");
            XElement? total = Child(Child(inf, "total"), "ICMSTot");
            XElement? protocol = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infProt");
            return new DanfeViewModel
            {
                AccessKey = new string(((string?)inf.Attribute("Id") ?? "").Where(char.IsAsciiDigit).ToArray()),
                Number = Text(ide, "nNF"),
                Series = Text(ide, "serie"),
                IssuedAt = Text(ide, "dhEmi"),
                Nature = Text(ide, "natOp"),
                Exit = Text(ide, "tpNF") != "0",
                Homologation = Text(ide, "tpAmb") == "2",
                Protocol = protocol is null ? "" : (Text(protocol, "nProt") + " " + Text(protocol, "dhRecbto")).Trim(),
                Emitter = Party(emit, "enderEmit"),
                Recipient = dest is null ? [] : Party(dest, "enderDest"),
                Totals = new[] { ("Base ICMS", "vBC"), ("Valor ICMS", "vICMS"), ("Produtos", "vProd"), ("Frete", "vFrete"),
                        ("Desconto", "vDesc"), ("Outras", "vOutro"), ("IPI", "vIPI"), ("Total da nota", "vNF") }
                    .Select(x => (x.Item1, Decimal(Text(total, x.Item2)))).ToArray(),
                Items = inf.Elements().Where(x => x.Name.LocalName == "det").Select(det => Child(det, "prod")).Select(prod => new DanfeItem(
                    Text(prod, "cProd"), Text(prod, "xProd"), Text(prod, "NCM"), Text(prod, "CFOP"), Text(prod, "uCom"),
                    Decimal(Text(prod, "qCom")), Decimal(Text(prod, "vUnCom")), Decimal(Text(prod, "vProd")))).ToList(),
                Additional = Text(Child(inf, "infAdic"), "infCpl")
            };
        }

        private static string[] Party(XElement? party, string addressName)
        {
            XElement? address = Child(party, addressName);
            string document = Text(party, "CNPJ") is { Length: > 0 } cnpj ? "CNPJ " + cnpj : Text(party, "CPF") is { Length: > 0 } cpf ? "CPF " + cpf : "";
            return new[]
            {
                Text(party, "xNome"),
                string.Join("   ", new[] { document, Text(party, "IE") is { Length: > 0 } ie ? "IE " + ie : "" }.Where(x => x.Length > 0)),
                string.Join(", ", new[] { Text(address, "xLgr"), Text(address, "nro"), Text(address, "xBairro") }.Where(x => x.Length > 0)),
                string.Join(" - ", new[] { Text(address, "xMun"), Text(address, "UF"), Text(address, "CEP") }.Where(x => x.Length > 0))
            }.Where(x => x.Length > 0).ToArray();
        }

        private static XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        private static string Text(XElement? parent, string name) => Child(parent, name)?.Value.Trim() ?? "";
        private static decimal Decimal(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n) ? n : 0;
    }
}

namespace NFe.Danfe.PdfClown
{
    public sealed class DanfeDoc : IDisposable
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        private const double Left = 28, Right = 567, Bottom = 810, Row = 11;
        private readonly DanfeViewModel model;
        private readonly PdfDocument pdf = new();
        private readonly XFont small = new("DejaVu Sans", 6.5), normal = new("DejaVu Sans", 8), bold = new("DejaVu Sans", 8, XFontStyle.Bold), title = new("DejaVu Sans", 13, XFontStyle.Bold);

        public DanfeDoc(DanfeViewModel model) => this.model = model;

        /// <summary>
        /// Draws no carrier and volumes block, no invoice or duplicate block and no ISSQN block,
        /// unlike the library's DANFE, which lays these out between the tax totals and the item
        /// list.
        /// </summary>
        public void Gerar()
        {
            int next = 0;
            do
            {
                PdfPage page = pdf.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                using XGraphics g = XGraphics.FromPdfPage(page);
                double y = Header(g, pdf.PageCount);
                if (pdf.PageCount == 1) y = Parties(g, y);
                y = Box(g, y, "DADOS DOS PRODUTOS / SERVIÇOS", 0);
                double[] widths = [50, 185, 45, 30, 25, 55, 70, 79];
                Cells(g, y, widths, bold, "Código", "Descrição", "NCM", "CFOP", "Un", "Qtd.", "Valor unit.", "Valor total");
                y += Row;
                double limit = Bottom - (model.Additional.Length > 0 ? 60 : 0);
                for (; next < model.Items.Count && y + Row <= limit; next++, y += Row)
                {
                    DanfeItem item = model.Items[next];
                    Cells(g, y, widths, small, item.Code, item.Description, item.Ncm, item.Cfop, item.Unit,
                        item.Quantity.ToString("0.####", Br), item.UnitPrice.ToString("N2", Br), item.Total.ToString("N2", Br));
                }
                if (next >= model.Items.Count && model.Additional.Length > 0)
                {
                    y = Box(g, Math.Max(y, limit) + 4, "DADOS ADICIONAIS", 0);
                    Wrap(g, model.Additional, normal, Left + 2, y, Right - Left - 4);
                }
            } while (next < model.Items.Count);
        }

        public byte[] ObterPdfBytes(Stream stream)
        {
            pdf.Save(stream, false);
            return stream is MemoryStream memory ? memory.ToArray() : [];
        }

        public void Dispose() => pdf.Dispose();

        private double Header(XGraphics g, int page)
        {
            double y = 28;
            g.DrawRectangle(XPens.Black, Left, y, Right - Left, 78);
            g.DrawString(model.Emitter.FirstOrDefault() ?? "", bold, XBrushes.Black, Left + 4, y + 12);
            double line = y + 24;
            foreach (string part in model.Emitter.Skip(1)) { g.DrawString(part, small, XBrushes.Black, Left + 4, line); line += 9; }
            g.DrawString("DANFE", title, XBrushes.Black, 250, y + 16);
            g.DrawString("Documento Auxiliar da", small, XBrushes.Black, 250, y + 26);
            g.DrawString("Nota Fiscal Eletrônica", small, XBrushes.Black, 250, y + 34);
            g.DrawString((model.Exit ? "1 - SAÍDA" : "0 - ENTRADA") + $"   Nº {model.Number}   Série {model.Series}   Folha {page}", normal, XBrushes.Black, 250, y + 46);
            g.DrawString("CHAVE DE ACESSO", small, XBrushes.Black, 250, y + 58);
            g.DrawString(string.Join(" ", Enumerable.Range(0, (model.AccessKey.Length + 3) / 4).Select(i => model.AccessKey.Substring(i * 4, Math.Min(4, model.AccessKey.Length - i * 4)))), bold, XBrushes.Black, 250, y + 68);
            y += 82;
            g.DrawString("NATUREZA DA OPERAÇÃO: " + model.Nature, normal, XBrushes.Black, Left, y + 8);
            g.DrawString("PROTOCOLO DE AUTORIZAÇÃO: " + (model.Protocol.Length > 0 ? model.Protocol : "-"), normal, XBrushes.Black, 250, y + 8);
            g.DrawString("EMISSÃO: " + model.IssuedAt, normal, XBrushes.Black, Left, y + 18);
            if (model.Homologation) g.DrawString("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL", bold, XBrushes.Black, 250, y + 18);
            return y + 24;
        }

        private double Parties(XGraphics g, double y)
        {
            y = Box(g, y, "DESTINATÁRIO / REMETENTE", 0);
            foreach (string part in model.Recipient.DefaultIfEmpty("NÃO IDENTIFICADO")) { g.DrawString(part, normal, XBrushes.Black, Left + 2, y + 8); y += 10; }
            y = Box(g, y + 4, "CÁLCULO DO IMPOSTO", 0);
            double width = (Right - Left) / model.Totals.Length;
            for (int i = 0; i < model.Totals.Length; i++)
            {
                g.DrawString(model.Totals[i].Label, small, XBrushes.Black, Left + i * width + 2, y + 7);
                g.DrawString(model.Totals[i].Value.ToString("N2", Br), bold, XBrushes.Black, Left + i * width + 2, y + 17);
            }
            return y + 24;
        }

        private double Box(XGraphics g, double y, string caption, double height)
        {
            g.DrawString(caption, bold, XBrushes.Black, Left, y + 8);
            g.DrawLine(XPens.Black, Left, y + 11, Right, y + 11);
            return y + 12 + height;
        }

        private static void Cells(XGraphics g, double y, double[] widths, XFont font, params string[] cells)
        {
            double x = Left;
            for (int i = 0; i < cells.Length; i++)
            {
                string text = cells[i];
                while (text.Length > 1 && g.MeasureString(text, font).Width > widths[i] - 3) text = text[..^1];
                g.DrawString(text, font, XBrushes.Black, x + 1.5, y + 8);
                x += widths[i];
            }
            g.DrawLine(XPens.LightGray, Left, y + Row, Right, y + Row);
        }

        private static void Wrap(XGraphics g, string text, XFont font, double x, double y, double width)
        {
            string line = "";
            foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && g.MeasureString(line + " " + word, font).Width > width)
                {
                    g.DrawString(line, font, XBrushes.Black, x, y += 10);
                    line = word;
                }
                else line = line.Length == 0 ? word : line + " " + word;
            }
            g.DrawString(line, font, XBrushes.Black, x, y + 10);
        }
    }
}
