using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using FenviBex.Email;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Quotations;
using QRCoder;

namespace FenviBex.Tests;

/// <summary>The stand-in servers, their SMTP on a free port.</summary>
public sealed class PrintingStandIns() : StandInServers("printing-stub-data")
{
    public string Mail => Path.Combine(Data, "mail");
}

/// <summary>Printing, fiscal PDF, checkout scale, e-mail and memory meter on their stand-ins
/// (stubs/native, stubs/Servers; the CUPS PDF queue and stubs/Scale that .ci/run starts).</summary>
public class PrintingTests(PrintingStandIns standIns) : IClassFixture<PrintingStandIns>
{
    /// <summary>
    /// Access key placed in the XML's Id, QR URL and protocol, and searched for in every printed or
    /// rendered output.
    /// </summary>
    private const string Key = "35261212345678000190650010000001231000001234";

    // The app's runtimeconfig carries this switch; the test host's does not.
    [ModuleInitializer]
    internal static void EnableDrawing() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

    /// <summary>
    /// CreateDirectory leaves an existing folder in place, so repeated calls return the same
    /// absolute path under TestEnvironment.Root.
    /// </summary>
    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, name)).FullName;

    /// <summary>
    /// Only the model number varies, so the "65" and "55" variants share key, item and totals: the
    /// item's 2 × 12.50 = 25.00 matches vProd and vNF, and a 30.00 payment leaves the 5.00 change
    /// in vTroco.
    /// </summary>
    internal static string FiscalXml(string model) => $"""
        <nfeProc xmlns="http://www.portalfiscal.inf.br/nfe"><NFe><infNFe Id="NFe{Key}" versao="4.00">
        <ide><mod>{model}</mod><serie>1</serie><nNF>123</nNF><natOp>VENDA</natOp><tpNF>1</tpNF><dhEmi>2026-12-10T10:00:00-03:00</dhEmi><tpAmb>2</tpAmb><tpEmis>1</tpEmis><tpImp>4</tpImp></ide>
        <emit><CNPJ>12345678000190</CNPJ><xNome>Mercado Exemplo Ltda</xNome><xFant>Mercado Exemplo</xFant><IE>123456789</IE>
        <enderEmit><xLgr>Rua A</xLgr><nro>10</nro><xBairro>Centro</xBairro><xMun>São Paulo</xMun><UF>SP</UF></enderEmit></emit>
        <det nItem="1"><prod><cProd>7</cProd><xProd>Café torrado 500 g</xProd><NCM>09012100</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>2.0000</qCom><vUnCom>12.50</vUnCom><vProd>25.00</vProd></prod></det>
        <total><ICMSTot><vProd>25.00</vProd><vDesc>0.00</vDesc><vNF>25.00</vNF><vTotTrib>3.10</vTotTrib></ICMSTot></total>
        <pag><detPag><tPag>01</tPag><vPag>30.00</vPag></detPag><vTroco>5.00</vTroco></pag>
        </infNFe><infNFeSupl><qrCode>https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={Key}|2|2|1|ABC</qrCode><urlChave>www.nfce.fazenda.sp.gov.br/consulta</urlChave></infNFeSupl></NFe>
        <protNFe><infProt><chNFe>{Key}</chNFe><dhRecbto>2026-12-10T10:00:05-03:00</dhRecbto><nProt>135260000000001</nProt><cStat>100</cStat></infProt></protNFe></nfeProc>
        """;

    /// <summary>
    /// Writes the bytes to a fresh GUID-named file and runs pdftotext on it, returning the
    /// extracted text.
    /// </summary>
    internal static string PdfText(byte[] pdf)
    {
        var path = Path.Combine(Folder("pdf"), Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, pdf);
        // The "-" output argument sends the text to standard output, and reading it to the end
        // before WaitForExit keeps a full pipe from stalling the child.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    // A printer is a folder of PDV_PRINTER_DIR (stubs/native reads it from the environment .ci/run sets).
    private static string NewPrinter(out string folder)
    {
        // Eight hex characters of a GUID give each test its own printer name and folder, so jobs
        // from different tests never mix.
        var name = "Termica-" + Guid.NewGuid().ToString("N")[..8];
        // Without the variable the folder is created under a relative "printers" directory.
        folder = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("PDV_PRINTER_DIR") ?? "printers", name)).FullName;
        return name;
    }

    /// <summary>
    /// Polls the printer folder for its job file and returns its bytes.
    /// </summary>
    private static byte[] WaitForJob(string folder)
    {
        // The sleep sits in the increment clause, so it runs only after a miss: at most 100 tries
        // 200 ms apart, about 20 seconds. SingleOrDefault throws if two .prn files are present,
        // which is why tests delete the first job before printing a second.
        for (var i = 0; i < 100; i++, Thread.Sleep(200))
            if (Directory.GetFiles(folder, "*.prn").SingleOrDefault() is { } job)
                return File.ReadAllBytes(job);
        throw new TimeoutException("Nenhum trabalho de impressão em " + folder);
    }

    /// <summary>
    /// Renders a QR code to PNG and wraps it as a data URI, giving the printer and PDF code a real
    /// image to use as the logo.
    /// </summary>
    private static string Logo()
    {
        using var data = new QRCodeGenerator().CreateQrCode("logo", QRCodeGenerator.ECCLevel.L);
        return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(4));
    }

    /// <summary>
    /// Byte-sequence search through span IndexOf, used to find ESC/POS commands anywhere in a job.
    /// </summary>
    private static bool Has(byte[] job, params byte[] part) => job.AsSpan().IndexOf(part) >= 0;

    /// <summary>
    /// Each call writes a new GUID-named file, with the model as suffix, so tests never share an
    /// XML path.
    /// </summary>
    private static string Xml(string model)
    {
        var path = Path.Combine(Folder("xml"), $"{Guid.NewGuid():N}-{model}.xml");
        File.WriteAllText(path, FiscalXml(model));
        return path;
    }

    /// <summary>
    /// Checks that the styled receipt with a logo becomes one job that starts with ESC @
    /// (initialise), carries a GS v 0 raster image and ends with GS V 0 (cut). It also checks that
    /// the printer shows up in the list and that printing to an unknown name throws.
    /// </summary>
    [Fact]
    public async Task SaleReceiptWithLogoLandsAsOneSpoolJob()
    {
        var printer = NewPrinter(out var folder);
        var settings = new TerminalSettings { Company = { TradeName = "Mercado Exemplo", Street = "Rua A", Number = "10" }, Receipt = { Footer = "Volte sempre" } };
        var sale = new SaleSnapshot
        {
            SaleNumber = 42, Date = DateTime.Now, Subtotal = 9m, Total = 9m,
            Items = [new SaleSnapshotItem { ProductId = 7, Name = "Café", Quantity = 2, UnitPrice = 4.5m, Total = 9m }],
            Payments = [new SalePayment(1, "Dinheiro", "01", 9m)]
        };

        await new SystemPrinterService().ImprimirConferenciaMesaAsync(FiscalReceiptFormatter.BuildNonFiscalStyled(settings, sale), printer, 80, Logo());

        var job = WaitForJob(folder);
        Assert.Equal([0x1B, 0x40], job[..2]);
        Assert.True(Has(job, 0x1D, 0x76, 0x30), "logo raster");
        Assert.True(Has(job, Encoding.ASCII.GetBytes("CUPOM NAO FISCAL")));
        // Sale number 42 is expected zero-padded to six digits.
        Assert.True(Has(job, Encoding.ASCII.GetBytes("VENDA 000042")));
        Assert.Equal([0x1D, 0x56, 0x00], job[^3..]);
        Assert.Contains(await new SystemPrinterService().ListarImpressorasAsync(), p => p.Name == printer);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SystemPrinterService().ImprimirTextoAsync("x", "Nao-Instalada"));
    }

    [Fact]
    public async Task ShelfLabelPrintsAsRasterAndAsPpla()
    {
        var printer = NewPrinter(out var folder);
        var label = ShelfLabel.From(new Product { Id = 7, Name = "Café torrado", Price = 12.5m, Ean = "7891000315507", Unit = "UN" }, "7", DateTimeOffset.Now);

        await new SystemPrinterService().ImprimirEtiquetaGondolaAsync(label, printer, 58);
        var raster = WaitForJob(folder);
        // A GS v 0 raster header in mode 0 followed by the row width in bytes, low then high: 58
        // mm paper is checked as 384 dots, 384 / 8 = 48 bytes, high byte 0.
        Assert.True(Has(raster, 0x1D, 0x76, 0x30, 0x00, 384 / 8, 0));
        // Removing the raster job lets WaitForJob's single-file check pick up only the PPLA job.
        File.Delete(Directory.GetFiles(folder).Single());

        await new SystemPrinterService().ImprimirBrutoAsync(PplaLabelTemplate.Render(null, label), printer);
        // Latin1 maps each byte to one character, so the raw PPLA commands can be searched as
        // text.
        var ppla = Encoding.Latin1.GetString(WaitForJob(folder));
        Assert.Contains("CAFE TORRADO", ppla);
        Assert.Contains("R$ 12,50", ppla);
        Assert.Contains("C7891000315507", ppla);
    }

    [Fact]
    public async Task NfceDanfeIsPrintedInEscPosAndThroughUnidanfe()
    {
        var printer = NewPrinter(out var folder);
        var service = new SystemPrinterService();

        await service.ImprimirFiscalAsync(Xml("65"), printer, 80);
        var escPos = WaitForJob(folder);
        File.Delete(Directory.GetFiles(folder).Single());
        await service.ImprimirFiscalAsync(Xml("65"), printer, 58, FiscalPrintFormat.NfceThermal, FiscalPrintEngine.Spooler);
        var unidanfe = WaitForJob(folder);

        foreach (var job in new[] { escPos, unidanfe })
        {
            // The key is expected printed in groups of four digits; the first four groups are
            // checked.
            Assert.True(Has(job, Encoding.ASCII.GetBytes("3526 1212 3456 7800")));
            Assert.True(Has(job, 0x1D, 0x28, 0x6B), "QR code");
            Assert.Equal([0x1D, 0x56, 0x00], job[^3..]);
        }
    }

    [Fact]
    public async Task FiscalPdfsOfAnNfceAndAnNfeHoldTheAccessKey()
    {
        // Both an NFC-e on thermal layout and an NF-e on A4 must yield a PDF file containing the
        // key and the item name.
        foreach (var (model, format) in new[] { ("65", FiscalPrintFormat.NfceThermal), ("55", FiscalPrintFormat.NfeA4) })
        {
            var pdf = await new SystemPrinterService().CriarPdfFiscalAsync(Xml(model), format, Logo());

            var text = PdfText(File.ReadAllBytes(pdf));
            // Whitespace is stripped because extracted text may break the key into groups or
            // lines.
            Assert.Contains(Key, string.Concat(text.Where(c => !char.IsWhiteSpace(c))));
            Assert.Contains("Café torrado", text);
        }
    }

    [Fact]
    public async Task QuotationPrintsOnA4ThroughTheCupsQueue()
    {
        // PDFs already in the A4 queue folder are recorded so that only files produced by this
        // print are examined.
        var a4 = Path.Combine(Environment.GetEnvironmentVariable("PDV_PRINTER_DIR") ?? "printers", "A4");
        var before = Directory.Exists(a4) ? Directory.GetFiles(a4, "*.pdf") : [];
        // A random customer name marks this quotation's PDF among others in the shared queue
        // folder.
        var customer = Guid.NewGuid().ToString("N")[..8];
        var quotation = new Quotation("q1", 123, 1, QuotationStatus.Open, 1, null, customer, "12345678909", "", "", null, "Ana", 1, "Caixa 1", "t1",
            DateOnly.FromDateTime(DateTime.Today.AddDays(7)), "Entrega em 5 dias", 25m, 0m, 25m,
            [new QuotationItem("i1", 7, "p7", "7", "7891000315507", "Café torrado 500 g", "UN", 2, 12.5m, 0m, 25m)]);

        await new SystemPrinterService().ImprimirOrcamentoA4Async(quotation, new QuotationPrintHeader("Mercado Exemplo", "CNPJ 12.345.678/0001-90", "Rua A, 10", "", ""), "A4");

        string? text = null;
        // Polls up to 300 times, 200 ms apart (about a minute), converting each new PDF and
        // stopping at the first whose text holds the customer name.
        for (var i = 0; i < 300 && text is null; i++, Thread.Sleep(200))
            text = Directory.Exists(a4) ? Directory.GetFiles(a4, "*.pdf").Except(before).Select(f => PdfText(File.ReadAllBytes(f))).FirstOrDefault(t => t.Contains(customer)) : null;
        Assert.NotNull(text);
        Assert.Contains(customer, text);
        // Quotation number 123 is expected zero-padded to six digits.
        Assert.Contains("000123", text);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SystemPrinterService().ImprimirOrcamentoA4Async(quotation, new("", "", "", "", ""), "Nao-Instalada"));
    }

    [Fact]
    public async Task ScaleReadThroughThePtyGivesTheWeightAndTheUnstableAnswer()
    {
        var scaleDir = Environment.GetEnvironmentVariable("PDV_SCALE_DIR") ?? "/tmp/pdv-scale";
        var plate = Path.Combine(scaleDir, "weight");
        var settings = new CheckoutScaleSettings(true, Path.Combine(scaleDir, "port"), 9600, 1);
        var scale = new SystemCheckoutScaleService();

        File.WriteAllText(plate, "1.234");
        var read = await scale.ReadWeightAsync(settings);
        Assert.True(read.Success, read.Diagnostic + read.RawResponse);
        Assert.Equal(1.234m, read.Weight);

        // With "unstable" on the plate the read does not finish on its own; the test cancels as
        // soon as an Unstable progress report arrives, and the 5-second limit ends the test if
        // none comes.
        File.WriteAllText(plate, "unstable");
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var seen = new Progress(p => { if (p.Kind == CheckoutScaleResponseKind.Unstable) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scale.ReadWeightAsync(settings, cancel.Token, seen));
        Assert.Equal("Peso oscilando", seen.Last?.Message);
    }

    /// <summary>
    /// Runs the callback inline inside Report, so Last already holds the final report when
    /// ReadWeightAsync returns or throws.
    /// </summary>
    private sealed class Progress(Action<CheckoutScaleProgress> seen) : IProgress<CheckoutScaleProgress>
    {
        public CheckoutScaleProgress? Last { get; private set; }
        public void Report(CheckoutScaleProgress value) => seen(Last = value);
    }

    [Fact]
    public async Task FiscalEmailWithXmlAndPdfReachesTheSmtpServer()
    {
        var xml = Xml("65");
        var pdf = await new SystemPrinterService().CriarPdfFiscalAsync(xml, FiscalPrintFormat.NfceThermal);
        var subject = "NFC-e 1/123 " + Guid.NewGuid().ToString("N");
        var settings = new EmailSettings { Host = "127.0.0.1", Port = standIns.SmtpPort, Security = "none", SenderEmail = "loja@exemplo.com.br" };

        await new SmtpEmailService().SendFiscalAsync(settings, "cliente@exemplo.com.br",
            new FiscalEmailDocument(subject, "Segue a NFC-e autorizada.", xml, pdf));

        var message = Directory.GetFiles(standIns.Mail, "*.eml").Select(File.ReadAllText).Single(m => m.Contains(subject));
        Assert.Contains("cliente@exemplo.com.br", message);
        Assert.Contains("name=" + Path.GetFileName(xml), message);
        Assert.Contains("name=" + Path.GetFileName(pdf), message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SmtpEmailService().SendFiscalAsync(settings, "sem-arroba",
            new FiscalEmailDocument(subject, "", xml)));
    }

    [Fact]
    public async Task MemoryMeterReadsTheProcessesFigures()
    {
        // A short-lived sleep process and this test process serve as the browser process IDs given
        // to the meter.
        using var browser = Process.Start("sleep", "10");
        var meter = new MemoryMeter { BrowserProcessIds = () => Task.FromResult<IReadOnlyList<int>>([browser.Id, Environment.ProcessId]) };

        var sample = await meter.SampleAsync();

        browser.Kill();
        Assert.True(sample.BrowserMeasured);
        // Browser bytes must be positive and at most the host figure; host bytes must be at least
        // 10L << 20 = 10,485,760 (10 MiB) and at most this process's working set.
        Assert.InRange(sample.BrowserBytes, 1, sample.HostBytes);
        Assert.InRange(sample.HostBytes, 10L << 20, Environment.WorkingSet);
    }

    /// <summary>
    /// Each row pairs a raw frame and a start value with the expected success, weight and kind. The
    /// first row reads as a stable 1.234, the all-zero frame fails, two different comma readings
    /// count as unstable, and the same good frame with start 7 fails.
    /// </summary>
    [Theory]
    [InlineData("\u000201234\u0003", 2, true, 1.234, CheckoutScaleResponseKind.Stable)]
    [InlineData("\u0002 1234\u0003", 2, true, 1.234, CheckoutScaleResponseKind.Stable)]
    [InlineData("\u000200000\u0003", 2, false, 0, CheckoutScaleResponseKind.Failed)]
    [InlineData("\u0002IIIII\u0003", 1, false, 0, CheckoutScaleResponseKind.Unstable)]
    [InlineData("\u0002NNNNN\u0003", 1, false, 0, CheckoutScaleResponseKind.Negative)]
    [InlineData("\u0002SSSSS\u0003", 1, false, 0, CheckoutScaleResponseKind.Overload)]
    [InlineData("\u0002 0,500 kg\r\n\u0002 0,500 kg\r\n", 1, true, 0.5, CheckoutScaleResponseKind.Stable)]
    [InlineData("\u0002 0,500 kg\r\n\u0002 0,520 kg\r\n", 1, false, 0, CheckoutScaleResponseKind.Unstable)]
    [InlineData("\u0002-0,500 kg\r\n", 1, false, 0, CheckoutScaleResponseKind.Negative)]
    [InlineData("#201250#3", 2, true, 1.25, CheckoutScaleResponseKind.Stable)]
    [InlineData("PESO 1250", 1, false, 0, CheckoutScaleResponseKind.Failed)]
    [InlineData("\u000201234\u0003", 7, false, 0, CheckoutScaleResponseKind.Failed)]
    public void ScaleFramesAreReadAsTheScaleMeansThem(string frame, int start, bool success, double kg, CheckoutScaleResponseKind kind)
    {
        var result = CheckoutScaleParser.Parse(frame, start);

        // Attribute arguments cannot be decimal, so the weight arrives as double and is cast
        // before one tuple comparison checks all three results.
        Assert.Equal((success, (decimal)kg, kind), (result.Success, result.Weight, result.Kind));
    }

    [Fact]
    public void ReceiptFormattersFollowThePaperAndTheDocumentState()
    {
        // 58 mm paper and a long trade name and item name force wrapping; every line must stay
        // within 32 characters.
        var settings = new TerminalSettings { Company = { TradeName = "Mercado Exemplo de Bairro Ltda" }, Receipt = { PaperWidth = "58" } };
        var sale = new SaleSnapshot
        {
            SaleNumber = 7, Date = DateTime.Now, Subtotal = 9m, Total = 9m,
            Items = [new SaleSnapshotItem { ProductId = 7, Name = "Café torrado especial de fazenda selecionada", Quantity = 2, UnitPrice = 4.5m, Total = 9m }],
            Payments = [new SalePayment(1, "Dinheiro", "01", 9m)]
        };
        // A pending contingency document must show the contingency heading and reason and omit the
        // protocol until its status becomes "autorizada".
        var contingency = new FiscalDocument { Series = 1, Number = 5, Status = "pendente", EmissionMode = "contingencia", AccessKey = Key, Protocol = "135", ContingencyReason = "Sem internet" };

        var receipt = FiscalReceiptFormatter.Build(settings, sale, contingency);

        Assert.Contains("DANFE NFC-e EM CONTINGENCIA", receipt);
        Assert.Contains("MOTIVO: Sem internet", receipt);
        Assert.DoesNotContain("PROTOCOLO: 135", receipt);
        Assert.All(receipt.Split(Environment.NewLine), line => Assert.InRange(line.Length, 0, 32));
        // The key may be split across lines and spaces, so both are removed before the search.
        Assert.Contains("CHAVE:" + Key, receipt.Replace(Environment.NewLine, "").Replace(" ", ""));
        contingency.Status = "autorizada";
        Assert.Contains("PROTOCOLO: 135", FiscalReceiptFormatter.Build(settings, sale, contingency));
        // With no fiscal document the receipt is marked as non-fiscal.
        Assert.Contains("DOCUMENTO NAO FISCAL", FiscalReceiptFormatter.Build(settings, sale, null));

        // The simplified DANFE for model 55 at width 80 must emit a barcode placeholder for the
        // key; replacing the key with "123" makes Build throw.
        var danfe = NfeSimplifiedDanfeFormatter.Build(FiscalXml("55"), 80);
        Assert.Contains($"[[BARCODE:{Key}]]", danfe);
        Assert.Contains("PROTOCOLO DE AUTORIZACAO", danfe);
        Assert.Throws<InvalidOperationException>(() => NfeSimplifiedDanfeFormatter.Build(FiscalXml("55").Replace(Key, "123"), 80));
    }
}
