/*
 * Turns a saved fiscal XML file into PDF bytes. Create reads and parses the file, finds infNFe by
 * local name and routes on ide/mod: model 55 goes to the DanfeDoc library through CreateNfe, and
 * anything else is laid out by CreateNfce as an 80 mm receipt with QuestPDF. Fields are read
 * through Element and Value, which match local names only and turn absent nodes into empty
 * strings. Money, Date and the Format helpers then shape those strings for display.
 */
using System.Globalization;
using System.Xml.Linq;
using NFe.Danfe.PdfClown;
using NFe.Danfe.PdfClown.Modelo;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FenviBex.Hardware;

public static class FiscalPdfGenerator
{
	/// <summary>
	/// Culture for most displayed numbers and dates, so 1234.5 formatted with N2 shows as 1.234,50.
	/// </summary>
	private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

	/// <summary>
	/// Runs once, before any member of the class is used, so the license is set before
	/// Document.Create reaches GeneratePdf.
	/// </summary>
	static FiscalPdfGenerator()
	{
		QuestPDF.Settings.License = LicenseType.Community;
	}

	/// <summary>
	/// Throws InvalidOperationException for a blank or missing path or when infNFe is absent, and
	/// XDocument.Parse throws on malformed XML. The logo is used only on the NFC-e path.
	/// </summary>
	public static byte[] Create(string xmlPath, byte[]? logo = null)
	{
		if (string.IsNullOrWhiteSpace(xmlPath) || !File.Exists(xmlPath))
		{
			throw new InvalidOperationException("O XML fiscal necessário para gerar o PDF não foi encontrado.");
		}

		var xml = File.ReadAllText(xmlPath);
		var document = XDocument.Parse(xml);
		var infNFe = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFe")
		             ?? throw new InvalidOperationException("O XML fiscal não contém a nota (infNFe).");
		// Value yields "" when ide or mod is missing, so such a file falls through to the NFC-e
		// layout.
		var model = Value(infNFe, "ide", "mod");
		if (model == "55")
		{
			// The raw text is passed on rather than the parsed document, and the logo is not used
			// here.
			return CreateNfe(xml);
		}

		return CreateNfce(document, infNFe, logo);
	}

	private static byte[] CreateNfe(string xml)
	{
		xml = xml.Replace('\u00A0', ' ');
		// Gerar runs before the bytes are taken. Both the DanfeDoc and the stream are disposed
		// when the method returns.
		using var doc = new DanfeDoc(DanfeViewModelCreator.CriarDeStringXml(xml));
		doc.Gerar();
		using var stream = new MemoryStream();
		return doc.ObterPdfBytes(stream);
	}

	private static byte[] CreateNfce(XDocument document, XElement infNFe, byte[]? logo)
	{
		// The null-forgiving operators do not guard anything: Element and Value accept a null
		// parent, so a missing emit, ide or ICMSTot just prints blank fields.
		var emit = Element(infNFe, "emit")!;
		var addr = Element(emit, "enderEmit");
		var ide = Element(infNFe, "ide")!;
		var total = Element(infNFe, "total", "ICMSTot")!;
		var dest = Element(infNFe, "dest");
		// infNFeSupl and infProt are searched in the whole document because they are not children
		// of infNFe.
		var qrCodeNode = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFeSupl");
		var protocol = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infProt");
		var items = infNFe.Elements().Where(x => x.Name.LocalName == "det").ToList();
		var payments = Element(infNFe, "pag")?.Elements().Where(x => x.Name.LocalName == "detPag").ToList() ?? new();
		// Every "NFe" substring is removed, so an Id of "NFe" followed by 44 digits leaves the
		// bare access key.
		var key = (infNFe.Attribute("Id")?.Value ?? "").Replace("NFe", "");
		var homologation = Value(ide, "tpAmb") == "2";
		var contingency = Value(ide, "tpEmis") == "9";
		var protocolNumber = Value(protocol, "nProt");
		var qrCode = Value(qrCodeNode, "qrCode");
		var consultUrl = Value(qrCodeNode, "urlChave");
		var name = Value(emit, "xNome");
		var fantasy = Value(emit, "xFant");
		// Empty parts are dropped, so a street and number "Rua A" "10", no district and
		// "Campinas"/"SP" give "Rua A 10, Campinas - SP".
		var address = string.Join(", ", new[]
		{
			Join(" ", Value(addr, "xLgr"), Value(addr, "nro")),
			Value(addr, "xBairro"),
			Join(" - ", Value(addr, "xMun"), Value(addr, "UF"))
		}.Where(x => x.Length > 0));
		// A CPF wins over a CNPJ. With neither, the text stays empty and the consumer is printed
		// as unidentified.
		var destDocument = Value(dest, "CPF") is { Length: > 0 } cpf ? "CPF: " + FormatCpf(cpf) : Value(dest, "CNPJ") is { Length: > 0 } cnpj ? "CNPJ: " + FormatCnpj(cnpj) : "";
		var destName = Value(dest, "xNome");
		var taxes = Money(Value(total, "vTotTrib"));
		var change = Money(Value(Element(infNFe, "pag"), "vTroco"));
		var additional = Value(infNFe, "infAdic", "infCpl");
		// No image is produced when the QR content is empty, and the QR block is then skipped.
		var qrImage = qrCode.Length > 0 ? QrPng(qrCode) : null;

		return Document.Create(container =>
			container.Page(page =>
			{
				// The page is fixed at 80 mm wide while its height grows with the content, giving
				// one continuous receipt page.
				page.ContinuousSize(80, Unit.Millimetre);
				page.Margin(4, Unit.Millimetre);
				page.PageColor(Colors.White);
				page.DefaultTextStyle(x => x.FontSize(7.5f).FontColor(Colors.Black));
				page.Content().Column(col =>
				{
					col.Spacing(2);
					if (logo is not null)
					{
						col.Item().PaddingBottom(2).MaxHeight(20, Unit.Millimetre).AlignCenter().Image(logo).FitArea();
					}
					// The trade name is shown only when it differs from the legal name, ignoring
					// case.
					if (fantasy.Length > 0 && !fantasy.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						col.Item().AlignCenter().Text(fantasy).Bold().FontSize(9);
					}
					// The legal name drops to size 8 whenever a trade name exists, even one equal
					// to it and therefore not printed.
					col.Item().AlignCenter().Text(name).Bold().FontSize(fantasy.Length > 0 ? 8 : 9);
					col.Item().AlignCenter().Text("CNPJ: " + FormatCnpj(Value(emit, "CNPJ")) + "   IE: " + Value(emit, "IE"));
					if (address.Length > 0)
					{
						col.Item().AlignCenter().Text(address).FontSize(7);
					}
					Separator(col);
					col.Item().AlignCenter().Text("DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica").Bold().AlignCenter();
					col.Item().AlignCenter().Text("Não permite aproveitamento de crédito de ICMS").FontSize(6.5f);
					if (homologation)
					{
						col.Item().AlignCenter().Text("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL").Bold().AlignCenter();
					}
					if (contingency)
					{
						// A contingency note without a protocol number is marked as still pending
						// authorization.
						col.Item().AlignCenter().Text(protocolNumber.Length > 0 ? "EMITIDA EM CONTINGÊNCIA" : "EMITIDA EM CONTINGÊNCIA - Pendente de autorização").Bold().AlignCenter();
					}
					Separator(col);
					col.Item().Row(row =>
					{
						row.ConstantItem(18).Text("#").Bold();
						row.RelativeItem().Text("Descrição").Bold();
						row.ConstantItem(80).AlignRight().Text("Qtd x Unit. = Total").Bold();
					});
					// Item numbers count from 001 in document order, so the third det prints as
					// 003.
					var index = 0;
					foreach (var detail in items)
					{
						var prod = Element(detail, "prod")!;
						col.Item().Row(row =>
						{
							row.ConstantItem(18).Text((++index).ToString("000"));
							row.RelativeItem().Text(Join(" ", Value(prod, "cProd"), Value(prod, "xProd")));
						});
						// Quantity drops trailing zeros, so qCom "2.5000" prints as 2,5.
						col.Item().PaddingLeft(18).AlignRight().Text($"{Quantity(Value(prod, "qCom"))} {Value(prod, "uCom")} x {Money(Value(prod, "vUnCom")):N2} = {Money(Value(prod, "vProd")):N2}");
					}
					Separator(col);
					TotalRow(col, "Qtd. total de itens", items.Count.ToString(PtBr));
					TotalRow(col, "Valor total R$", Money(Value(total, "vProd")).ToString("N2", PtBr));
					// Discount, surcharge and freight rows appear only for positive amounts, and
					// an absent or unparsable field counts as 0.
					if (Money(Value(total, "vDesc")) > 0)
					{
						TotalRow(col, "Desconto R$", Money(Value(total, "vDesc")).ToString("N2", PtBr));
					}
					if (Money(Value(total, "vOutro")) > 0)
					{
						TotalRow(col, "Acréscimos R$", Money(Value(total, "vOutro")).ToString("N2", PtBr));
					}
					if (Money(Value(total, "vFrete")) > 0)
					{
						TotalRow(col, "Frete R$", Money(Value(total, "vFrete")).ToString("N2", PtBr));
					}
					col.Item().Row(row =>
					{
						row.RelativeItem().Text("Valor a pagar R$").Bold().FontSize(9);
						row.AutoItem().Text(Money(Value(total, "vNF")).ToString("N2", PtBr)).Bold().FontSize(9);
					});
					col.Item().Row(row =>
					{
						row.RelativeItem().Text("Forma de pagamento").Bold();
						row.AutoItem().Text("Valor pago R$").Bold();
					});
					foreach (var payment in payments)
					{
						// One row per detPag, labelled by PaymentName from tPag with xPag as the
						// fallback.
						TotalRow(col, PaymentName(Value(payment, "tPag"), Value(payment, "xPag")), Money(Value(payment, "vPag")).ToString("N2", PtBr));
					}
					if (change > 0)
					{
						TotalRow(col, "Troco R$", change.ToString("N2", PtBr));
					}
					Separator(col);
					col.Item().AlignCenter().Text("Consulte pela Chave de Acesso em").Bold();
					if (consultUrl.Length > 0)
					{
						col.Item().AlignCenter().Text(consultUrl).FontSize(7);
					}
					col.Item().AlignCenter().Text(FormatKey(key)).FontSize(7);
					Separator(col);
					// Document and name are joined with " - " after blanks are dropped, for
					// example "CONSUMIDOR - CPF: 123.456.789-09".
					col.Item().AlignCenter().Text(destDocument.Length > 0 || destName.Length > 0 ? Join(" - ", "CONSUMIDOR", destDocument, destName) : "CONSUMIDOR NÃO IDENTIFICADO").Bold().AlignCenter();
					col.Item().AlignCenter().Text($"NFC-e nº {Value(ide, "nNF")}   Série {Value(ide, "serie")}   {Date(Value(ide, "dhEmi"))}").Bold();
					if (protocolNumber.Length > 0)
					{
						col.Item().AlignCenter().Text("Protocolo de autorização: " + protocolNumber);
						col.Item().AlignCenter().Text("Data de autorização: " + Date(Value(protocol, "dhRecbto")));
					}
					if (qrImage is not null)
					{
						col.Item().PaddingVertical(4).AlignCenter().Width(34, Unit.Millimetre).Image(qrImage);
					}
					if (taxes > 0)
					{
						col.Item().AlignCenter().Text("Tributos totais incidentes (Lei Federal 12.741/2012): R$ " + taxes.ToString("N2", PtBr)).FontSize(6.5f).AlignCenter();
					}
					if (additional.Length > 0)
					{
						Separator(col);
						col.Item().Text(additional).FontSize(6.5f);
					}
				});
			})).GeneratePdf();
	}

	private static void Separator(ColumnDescriptor col) => col.Item().PaddingVertical(1).LineHorizontal(.5f).LineColor(Colors.Grey.Darken1);

	/// <summary>
	/// The label takes the remaining width and the value sits on the right, sized to its text.
	/// </summary>
	private static void TotalRow(ColumnDescriptor col, string label, string value) => col.Item().Row(row =>
	{
		row.RelativeItem().Text(label);
		row.AutoItem().Text(value);
	});

	/// <summary>
	/// Uses error-correction level M and 10 pixels per module, returned as PNG bytes for QuestPDF's
	/// Image.
	/// </summary>
	private static byte[] QrPng(string content)
	{
		using var generator = new QRCodeGenerator();
		using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
		return new PngByteQRCode(data).GetGraphic(10);
	}

	/// <summary>
	/// Walks the path one child level at a time, taking the first child whose local name matches. A
	/// null anywhere stays null, and an empty path returns the parent itself.
	/// </summary>
	private static XElement? Element(XElement? parent, params string[] path)
	{
		var current = parent;
		foreach (var name in path)
		{
			current = current?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
		}
		return current;
	}

	/// <summary>
	/// Trims the element's text and returns "" when any step of the path is missing.
	/// </summary>
	private static string Value(XElement? parent, params string[] path) => Element(parent, path)?.Value.Trim() ?? "";

	/// <summary>
	/// Parses with invariant culture, so "10.50" gives 10.50. Empty or unparsable text gives 0.
	/// </summary>
	private static decimal Money(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : 0;

	private static string Quantity(string value) => Money(value).ToString("0.###", PtBr);

	/// <summary>
	/// The offset is kept as written rather than converted to local time. Text that cannot be
	/// parsed is shown unchanged.
	/// </summary>
	private static string Date(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
		? date.DateTime.ToString("dd/MM/yyyy HH:mm:ss", PtBr)
		: value;

	/// <summary>
	/// Blank or whitespace parts are dropped, so no separator is left dangling.
	/// </summary>
	private static string Join(string separator, params string[] values) => string.Join(separator, values.Where(x => !string.IsNullOrWhiteSpace(x)));

	/// <summary>
	/// Splits the key into groups of four. (length + 3) / 4 rounds up, so 44 characters give 11
	/// groups, a 6-character key gives "abcd ef" and an empty key gives "".
	/// </summary>
	private static string FormatKey(string key) => string.Join(" ", Enumerable.Range(0, (key.Length + 3) / 4).Select(i => key.Substring(i * 4, Math.Min(4, key.Length - (i * 4)))));

	/// <summary>
	/// Masks only a 14-character value, and the zero placeholders keep leading zeros:
	/// "01234567000189" becomes "01.234.567/0001-89". Convert.ToUInt64 throws on non-digit
	/// characters.
	/// </summary>
	private static string FormatCnpj(string value) => value.Length == 14 ? Convert.ToUInt64(value).ToString(@"00\.000\.000\/0000\-00") : value;

	/// <summary>
	/// Masks only an 11-character value, for example "12345678909" becomes "123.456.789-09".
	/// Non-digits make Convert.ToUInt64 throw.
	/// </summary>
	private static string FormatCpf(string value) => value.Length == 11 ? Convert.ToUInt64(value).ToString(@"000\.000\.000\-00") : value;

	/// <summary>
	/// Unlisted codes show the description, or "Outros" when the description is blank. Codes 17 and
	/// 20 both print as PIX.
	/// </summary>
	private static string PaymentName(string code, string description) => code switch
	{
		"01" => "Dinheiro",
		"02" => "Cheque",
		"03" => "Cartão de Crédito",
		"04" => "Cartão de Débito",
		"05" => "Crédito Loja",
		"10" => "Vale Alimentação",
		"11" => "Vale Refeição",
		"12" => "Vale Presente",
		"13" => "Vale Combustível",
		"15" => "Boleto Bancário",
		"16" => "Depósito Bancário",
		"17" => "PIX",
		"18" => "Transferência bancária",
		"19" => "Programa de fidelidade",
		"20" => "PIX",
		"90" => "Sem pagamento",
		_ => description.Length > 0 ? description : "Outros"
	};
}
