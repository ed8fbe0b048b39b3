// Stand-in for UniDANFE's console program (Evvinor.Unidanfe.Console.exe, Windows only), started by
// the fiscal library's UnidanfeServices beside the app. As "--monitor FOLDER" it holds the monitor
// mutex the library looks for and takes each queued Evvinor.Unidanfe.Console_Dfe_*.json (the
// library's UnidanfeConfiguration) in turn: it reads the fiscal XML named by Arquivo and, as asked,
// prints its DANFE (NFC-e, tpImp 4: ESC/POS on the roll through the spooler, Gerene.DFe.EscPos
// stand-in; otherwise the A4 PDF to the CUPS queue) and/or makes the PDF that a preview would show
// (<PastaConfiguracao>/visualizar/*.pdf; there is no screen here). A file it cannot do gets a
// ".err" beside it with the reason, as the library expects. The other actions open Windows screens
// (settings, e-mail accounts, licence) and are refused. The monitor ends after two idle minutes.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Gerene.DFe.EscPos;
using NFe.Danfe.PdfClown;
using NFe.Danfe.PdfClown.Modelo;

if (args is not ["--monitor", var folder])
{
    Console.Error.WriteLine("UniDANFE (stand-in): '" + string.Join(' ', args.Skip(1)) + "' abre telas do Windows, que não existem nesta máquina.");
    return 1;
}

using var mutex = new Mutex(true, MonitorName(folder), out bool created);
if (!created && !mutex.WaitOne(0)) return 0; // another monitor serves this folder
var idle = Stopwatch.StartNew();
while (idle.Elapsed < TimeSpan.FromMinutes(2))
{
    foreach (string file in Directory.GetFiles(folder, "Evvinor.Unidanfe.Console_Dfe_*.json").Order())
    {
        try
        {
            Render(JsonSerializer.Deserialize<Configuration>(File.ReadAllText(file))!);
        }
        catch (Exception error)
        {
            File.WriteAllText(file + ".err", error.Message);
        }
        File.Delete(file);
        idle.Restart();
    }
    Thread.Sleep(200);
}
mutex.ReleaseMutex();
return 0;

// Same name as the library's GetConsoleMonitorMutexName: FNV-1a of the folder's full path.
static string MonitorName(string folder)
{
    ulong hash = 14695981039346656037;
    foreach (byte value in Encoding.UTF8.GetBytes(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))
        hash = (hash ^ value) * 1099511628211;
    return "Global\\Evvinor.Unidanfe.Console.Monitor." + hash.ToString("X16");
}

static void Render(Configuration config)
{
    if (!File.Exists(config.Arquivo)) throw new FileNotFoundException("Arquivo do DF-e não encontrado: " + config.Arquivo);
    string xml = File.ReadAllText(config.Arquivo);
    bool roll = XDocument.Parse(xml).Descendants().FirstOrDefault(x => x.Name.LocalName == "tpImp")?.Value == "4";
    string name = Path.GetFileNameWithoutExtension(config.Arquivo);
    string? printer = config.Impressora is null or "" or "padrao" ? null : config.Impressora;
    if (config.Visualizar)
    {
        string preview = Directory.CreateDirectory(Path.Combine(config.PastaConfiguracao ?? AppContext.BaseDirectory, "visualizar")).FullName;
        File.WriteAllBytes(Path.Combine(preview, name + ".pdf"), Pdf(xml));
    }
    for (int copy = 0; config.Imprimir && copy < Math.Max(1, config.Copias); copy++)
    {
        if (roll)
        {
            using var escPos = new NFCePrinter
            {
                TipoConexao = TipoConexao.Impressora,
                Impressora = printer ?? DefaultPrinter(),
                TipoPapel = config.LarguraBobina == 58 ? TipoPapel._58mm : TipoPapel._80mm,
                ProdutoDuasLinhas = config.LarguraBobina == 58,
                CortarPapel = true,
            };
            escPos.Imprimir(xml);
            continue;
        }
        string pdf = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(pdf, Pdf(xml));
        using var lp = Process.Start(new ProcessStartInfo("lp", printer is null ? [pdf] : ["-d", printer, pdf]) { RedirectStandardError = true })!;
        string error = lp.StandardError.ReadToEnd();
        lp.WaitForExit();
        if (lp.ExitCode != 0) throw new InvalidOperationException("Falha ao imprimir o DANFE: " + error.Trim());
    }
}

static byte[] Pdf(string xml)
{
    using var danfe = new DanfeDoc(DanfeViewModelCreator.CriarDeStringXml(xml));
    danfe.Gerar();
    return danfe.ObterPdfBytes(new MemoryStream());
}

static string DefaultPrinter()
{
    int length = 0;
    GetDefaultPrinter(null, ref length);
    var name = new StringBuilder(Math.Max(1, length));
    return length > 0 && GetDefaultPrinter(name, ref length) ? name.ToString() : throw new InvalidOperationException("Nenhuma impressora padrão definida.");
}

[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
static extern bool GetDefaultPrinter(StringBuilder? name, ref int length);

internal sealed record Configuration(string Arquivo, bool Visualizar, bool Imprimir, string? Impressora, int Copias, string? PastaConfiguracao, int? LarguraBobina);
