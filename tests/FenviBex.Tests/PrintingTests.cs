using System.Diagnostics;
using System.Runtime.CompilerServices;
using FenviBex.Email;
using FenviBex.Hardware;
using FenviBex.Models;

namespace FenviBex.Tests;

/// <summary>Printing, fiscal PDF, checkout scale, e-mail and memory meter, on the stand-ins that
/// .ci/run installs and starts (stubs/native, the CUPS PDF queue, stubs/Scale, stubs/Servers).</summary>
public class PrintingTests
{
    private const string Key = "35261212345678000190650010000001231000001234";

    // The app's runtimeconfig carries this switch; the test host's does not.
    [ModuleInitializer]
    internal static void EnableDrawing() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, name)).FullName;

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

    internal static string PdfText(byte[] pdf)
    {
        var path = Path.Combine(Folder("pdf"), Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, pdf);
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    [Fact]
    public void FiscalPdfsOfAnNfceAndAnNfeHoldTheAccessKey()
    {
        foreach (var model in new[] { "65", "55" })
        {
            var xml = Path.Combine(Folder("xml"), $"nota-{model}.xml");
            File.WriteAllText(xml, FiscalXml(model));

            var text = PdfText(FiscalPdfGenerator.Create(xml));

            Assert.Contains(Key, string.Concat(text.Where(c => !char.IsWhiteSpace(c))));
            Assert.Contains("Café torrado", text);
        }
    }

    [Fact]
    public async Task ScaleReadThroughThePtyGivesTheWeightAndTheOverloadAnswer()
    {
        var folder = Environment.GetEnvironmentVariable("PDV_SCALE_DIR") ?? "/tmp/pdv-scale";
        var plate = Path.Combine(folder, "weight");
        var settings = new CheckoutScaleSettings(true, Path.Combine(folder, "port"), 9600, 2);
        var scale = new SystemCheckoutScaleService();

        File.WriteAllText(plate, "1.234");
        var read = await scale.ReadWeightAsync(settings);
        Assert.True(read.Success, read.Diagnostic + read.RawResponse);
        Assert.Equal(1.234m, read.Weight);

        File.WriteAllText(plate, "overload");
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var seen = new Progress(p => { if (p.Kind == CheckoutScaleResponseKind.Overload) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scale.ReadWeightAsync(settings, cancel.Token, seen));
        Assert.Equal("Sobrepeso", seen.Last?.Message);
    }

    private sealed class Progress(Action<CheckoutScaleProgress> seen) : IProgress<CheckoutScaleProgress>
    {
        public CheckoutScaleProgress? Last { get; private set; }
        public void Report(CheckoutScaleProgress value) => seen(Last = value);
    }

    [Fact]
    public async Task FiscalEmailWithXmlAndPdfReachesTheSmtpServer()
    {
        var xml = Path.Combine(Folder("xml"), "email.xml");
        File.WriteAllText(xml, FiscalXml("65"));
        var pdf = Path.Combine(Folder("xml"), "email.pdf");
        File.WriteAllBytes(pdf, FiscalPdfGenerator.Create(xml));
        var subject = "NFC-e 1/123 " + Guid.NewGuid().ToString("N");
        var settings = new EmailSettings { Host = "127.0.0.1", Port = 2525, Security = "none", SenderEmail = "loja@exemplo.com.br" };

        await new SmtpEmailService().SendFiscalAsync(settings, "cliente@exemplo.com.br",
            new FiscalEmailDocument(subject, "Segue a NFC-e autorizada.", xml, pdf));

        var mail = Path.Combine(Environment.GetEnvironmentVariable("PDV_STUB_DATA") ?? "/tmp/pdv-stub-data", "mail");
        var message = Directory.GetFiles(mail, "*.eml").Select(File.ReadAllText).Single(m => m.Contains(subject));
        Assert.Contains("cliente@exemplo.com.br", message);
        Assert.Contains("filename=email.xml", message);
        Assert.Contains("filename=email.pdf", message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SmtpEmailService().SendFiscalAsync(settings, "sem-arroba",
            new FiscalEmailDocument(subject, "", xml)));
    }

    [Fact]
    public async Task MemoryMeterReadsTheProcessesFigures()
    {
        using var browser = Process.Start("sleep", "10");
        var meter = new MemoryMeter { BrowserProcessIds = () => Task.FromResult<IReadOnlyList<int>>([browser.Id, Environment.ProcessId]) };

        var sample = await meter.SampleAsync();

        browser.Kill();
        Assert.True(sample.BrowserMeasured);
        Assert.InRange(sample.BrowserBytes, 1, sample.HostBytes);
        Assert.InRange(sample.HostBytes, 10L << 20, Environment.WorkingSet);
    }
}
