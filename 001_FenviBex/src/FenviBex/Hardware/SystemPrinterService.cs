/*
 * Sends fiscal receipts, plain-text tickets, table-check slips, shelf labels, raw label bytes and
 * A4 quotations to Windows printers, and writes fiscal PDFs. Fiscal XML is first checked to exist.
 * It is then either rendered by UniDANFE from a one-note temporary copy (preview, spooler
 * printing, A4 and simplified formats), or, for thermal NFC-e with the ESC/POS engine, turned into
 * printer commands by NFCePrinter, falling back to UniDANFE when that throws. Non-fiscal content
 * goes through the nested WindowsRawPrinter, which turns text with [[...]] tags into ESC/POS bytes
 * and writes them as one RAW spooler job. Blocking work runs on Task.Run, and old DANFE
 * temporaries and PDFs under LocalPaths.Data are pruned by age whenever their folder is used.
 */
using Gerene.DFe.EscPos;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Evvinor.Unidanfe;
using Evvinor.Unidanfe.Configurations;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;

namespace FenviBex.Hardware;

/// <summary>
/// Has no fields; each call works only from its arguments, files under LocalPaths.Data and the
/// Windows spooler.
/// </summary>
public sealed class SystemPrinterService : IPrinterService
{
    public Task<IReadOnlyList<PrinterOption>> ListarImpressorasAsync(CancellationToken cancellationToken = default)
    {
        // The token is checked once before enumeration, which itself runs synchronously, so a
        // cancel arriving during the winspool calls is not observed.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(WindowsRawPrinter.List());
    }

    /// <summary>
    /// Preview passes print: false. A null or blank printer name becomes "padrao" inside
    /// RunUnidanfeAsync.
    /// </summary>
    public Task VisualizarFiscalAsync(string xmlPath, int larguraBobina, FiscalPrintFormat format = FiscalPrintFormat.NfceThermal, CancellationToken cancellationToken = default, string? nomeImpressora = null)
    {
        EnsureFiscalXml(xmlPath);
        return RunUnidanfeAsync(
            xmlPath, nomeImpressora, larguraBobina, format, preview: true, print: false, cancellationToken);
    }

    /// <summary>
    /// Overload without a logo; it forwards with logoDataUrl set to null.
    /// </summary>
    public Task ImprimirFiscalAsync(string xmlPath, string nomeImpressora, int larguraBobina, FiscalPrintFormat format = FiscalPrintFormat.NfceThermal, FiscalPrintEngine engine = FiscalPrintEngine.EscPos, CancellationToken cancellationToken = default)
        => ImprimirFiscalAsync(xmlPath, nomeImpressora, larguraBobina, format, engine, null, cancellationToken);

    /// <summary>
    /// Only thermal NFC-e with a non-Spooler engine tries the ESC/POS route; A4, simplified and
    /// Spooler requests all end in RunUnidanfeAsync with print: true. Example: NfeA4 with EscPos
    /// skips the thermal block and reaches the last call.
    /// </summary>
    public async Task ImprimirFiscalAsync(string xmlPath, string nomeImpressora, int larguraBobina, FiscalPrintFormat format, FiscalPrintEngine engine, string? logoDataUrl, CancellationToken cancellationToken = default)
    {
        EnsureFiscalXml(xmlPath);
        if (format == FiscalPrintFormat.NfceThermal)
        {
            if (engine == FiscalPrintEngine.Spooler)
            {
                await RunUnidanfeAsync(
                    xmlPath, nomeImpressora, larguraBobina, format,
                    preview: false, print: true, cancellationToken);
                return;
            }
            // The Spooler engine prints through UniDANFE; other receipts go straight to the
            // printer as ESC/POS commands.
            try
            {
                await PrintNfceEscPosAsync(xmlPath, nomeImpressora, larguraBobina, logoDataUrl, cancellationToken);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch, so a cancelled job is not
                // printed a second time through UniDANFE.
                throw;
            }
            catch (Exception ex)
            {
                // The log entry records file name, printer and width, so a failed ESC/POS attempt
                // can be matched to the receipt that the spooler then printed.
                AppErrorLog.Write(
                    ex,
                    $"Fallback de impressão fiscal ESC/POS para Spooler/UniDANFE. XML: {Path.GetFileName(xmlPath)}; impressora: {nomeImpressora}; largura: {larguraBobina} mm.");
                // Fall back to a formatted receipt through the Windows printer driver when the
                // direct command route fails.
                await RunUnidanfeAsync(
                    xmlPath, nomeImpressora, larguraBobina, format,
                    preview: false, print: true, cancellationToken);
                return;
            }
        }
        await RunUnidanfeAsync(
            xmlPath, nomeImpressora, larguraBobina, format,
            preview: false, print: true, cancellationToken);
    }

    /// <summary>
    /// Non-fiscal text always goes to the Windows default printer, because the printer name passed
    /// on is null.
    /// </summary>
    public Task ImprimirNaoFiscalAsync(string conteudo, CancellationToken cancellationToken = default)
        => ImprimirTextoAsync(conteudo, null, cancellationToken);

    public Task ImprimirConferenciaMesaAsync(string conteudo, string? nomeImpressora, int larguraBobina, string? logoDataUrl, CancellationToken cancellationToken = default)
    {
        // Whitespace-only content is rejected here, before any spooler job is opened.
        if (string.IsNullOrWhiteSpace(conteudo))
        {
            throw new InvalidOperationException("A conferência está vazia.");
        }
        // Runs on a pool thread because the winspool calls block; the token only stops the work
        // from starting and cannot interrupt a job already being written.
        return Task.Run(() => WindowsRawPrinter.PrintConference(
            nomeImpressora, conteudo, larguraBobina, logoDataUrl), cancellationToken);
    }

    /// <summary>
    /// No content check here; a blank printer name falls back to the Windows default inside
    /// PrintBytes.
    /// </summary>
    public Task ImprimirEtiquetaGondolaAsync(ShelfLabel etiqueta, string? nomeImpressora, int larguraBobina, CancellationToken cancellationToken = default)
        => Task.Run(() => WindowsRawPrinter.PrintShelfLabel(nomeImpressora, etiqueta, larguraBobina), cancellationToken);

    public Task ImprimirBrutoAsync(byte[] dados, string? nomeImpressora, CancellationToken cancellationToken = default)
    {
        if (dados.Length == 0) throw new InvalidOperationException("O documento está vazio.");
        // Unlike the text and label paths, raw bytes need an explicit printer, with no
        // default-printer fallback.
        if (string.IsNullOrWhiteSpace(nomeImpressora)) throw new InvalidOperationException("Selecione a impressora de etiquetas nas configurações.");
        return Task.Run(() => WindowsRawPrinter.PrintRaw(nomeImpressora, dados), cancellationToken);
    }

    public Task ImprimirEtiquetaSpoolerAsync(ShelfLabel etiqueta, string? nomeImpressora, int larguraMm, int alturaMm, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(nomeImpressora)) throw new InvalidOperationException("Selecione a impressora de etiquetas nas configurações.");
        // The configured name is passed trimmed, so surrounding spaces from the settings do not
        // reach ShelfLabelSpooler.
        return Task.Run(() => ShelfLabelSpooler.Print(nomeImpressora.Trim(), etiqueta, larguraMm, alturaMm), cancellationToken);
    }

    public Task ImprimirOrcamentoA4Async(Quotations.Quotation orcamento, Quotations.QuotationPrintHeader cabecalho, string? nomeImpressora, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(nomeImpressora)) throw new InvalidOperationException("Selecione a impressora do orçamento nas configurações (Impressão).");
        // Same printer-name rule as the spooler label path: blank is refused, otherwise the name
        // is trimmed.
        return Task.Run(() => QuotationA4Spooler.Print(nomeImpressora.Trim(), orcamento, cabecalho), cancellationToken);
    }

    public Task<string> CriarPdfFiscalAsync(string xmlPath, FiscalPrintFormat format, CancellationToken cancellationToken = default)
        => CriarPdfFiscalAsync(xmlPath, format, null, cancellationToken);

    public Task<string> CriarPdfFiscalAsync(string xmlPath, FiscalPrintFormat format, string? logoDataUrl, CancellationToken cancellationToken = default)
    {
        EnsureFiscalXml(xmlPath);
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // PDFs live in a pdf-fiscal folder under LocalPaths.Data. Files older than one day by
            // last write time are removed first, and a file that cannot be deleted is skipped.
            string folder = Path.Combine(LocalPaths.Data, "pdf-fiscal");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.EnumerateFiles(folder, "*.pdf"))
            {
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                {
                    try { File.Delete(file); } catch { }
                }
            }

            // The name joins the XML base name with a 32-character hex GUID, so printing the same
            // note twice gives two files, e.g. nota.xml becomes nota-<guid>.pdf.
            string path = Path.Combine(
                folder,
                Path.GetFileNameWithoutExtension(xmlPath) + "-" + Guid.NewGuid().ToString("N") + ".pdf");
            // The logo is capped at 480 pixels wide for the PDF; null is passed when there is no
            // usable logo.
            File.WriteAllBytes(path, FiscalPdfGenerator.Create(xmlPath, FiscalLogoBytes(logoDataUrl, 480)));
            return path;
        }, cancellationToken);
    }

    public async Task ImprimirTextoAsync(string conteudo, string? nomeImpressora = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(conteudo))
        {
            throw new InvalidOperationException("O documento está vazio.");
        }
        // The check before Task.Run lets a token that is already cancelled fail the returned task
        // without touching the printer.
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() => WindowsRawPrinter.Print(nomeImpressora, conteudo), cancellationToken);
    }

    /// <summary>
    /// Decodes a data URL (the part after the first comma is Base64), scales the image down to at
    /// most maxWidth pixels while keeping its aspect ratio, flattens it on white, trims light rows
    /// at the bottom and returns PNG bytes. Example: a 960×300 logo with maxWidth 480 becomes
    /// 480×150; a 200×100 logo stays 200×100, since the width is never scaled up.
    /// </summary>
    internal static byte[]? FiscalLogoBytes(string? dataUrl, int maxWidth)
    {
        // Null, blank, or a string without a comma yields null, the no-logo result that callers
        // test for.
        if (string.IsNullOrWhiteSpace(dataUrl)) return null;
        try
        {
            int comma = dataUrl.IndexOf(',');
            if (comma < 0) return null;
            using var stream = new MemoryStream(Convert.FromBase64String(dataUrl[(comma + 1)..]));
            using var image = Image.FromStream(stream);
            int width = Math.Min(maxWidth, image.Width);
            // Height follows the width ratio and is at least 1, so a very flat image never gives a
            // zero-height bitmap.
            int height = Math.Max(1, (int)Math.Round(image.Height * (width / (double)image.Width)));

            using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Clearing to white first makes transparent areas light, so they count as paper in
                // the row trim below.
                graphics.Clear(Color.White);
                graphics.DrawImage(image, 0, 0, width, height);
            }

            // Walks up from the bottom while every pixel in the row has luma (299R+587G+114B)/1000
            // at or above 175. Example: gray 200,200,200 gives 200 and counts as blank, while
            // 150,150,150 gives 150 and stops the walk. Row 0 is never removed, so an all-white
            // image keeps one row.
            int lastDarkRow = height - 1;
            while (lastDarkRow > 0 && Enumerable.Range(0, width).All(x =>
            {
                Color pixel = bitmap.GetPixel(x, lastDarkRow);
                return ((pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000) >= 175;
            }))
            {
                lastDarkRow--;
            }

            // Unlike WriteLogo, this clone is made even when nothing was trimmed.
            using var cropped = bitmap.Clone(new Rectangle(0, 0, width, lastDarkRow + 1), bitmap.PixelFormat);
            using var output = new MemoryStream();
            cropped.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            return output.ToArray();
        }
        catch (Exception ex)
        {
            // Any decoding or drawing failure is logged and turned into null instead of failing
            // the print.
            AppErrorLog.Write(ex, "Logo do cupom fiscal");
            return null;
        }
    }

    /// <summary>
    /// ESC/POS path for thermal NFC-e: it resolves the printer, reads the XML as UTF-8 and lets
    /// NFCePrinter render and send it. Any exception raised here reaches the fallback in
    /// ImprimirFiscalAsync.
    /// </summary>
    private static Task PrintNfceEscPosAsync(string xmlPath, string printerName, int paperWidth, string? logoDataUrl, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Makes the code-page encodings of CodePagesEncodingProvider available in this process
            // before the receipt is encoded.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string printer = string.IsNullOrWhiteSpace(printerName)
                ? WindowsRawPrinter.DefaultPrinter()
                : printerName.Trim();
            if (string.IsNullOrWhiteSpace(printer))
            {
                throw new InvalidOperationException("Configure uma impressora térmica ou defina a impressora padrão do Windows.");
            }

            string xml = File.ReadAllText(xmlPath, Encoding.UTF8);
            // Only 58 mm selects the narrow paper with products on two lines; any other width,
            // such as 76, is printed as 80 mm. The tax section is switched on only when the XML
            // carries a numeric vTotTrib.
            using var printerService = new NFCePrinter
            {
                TipoConexao = TipoConexao.Impressora,
                Impressora = printer,
                TipoPapel = paperWidth == 58 ? TipoPapel._58mm : TipoPapel._80mm,
                ProdutoDuasLinhas = paperWidth == 58,
                CortarPapel = true,
                QrCodeLateral = false,
                RemoverAcentos = true,
                ImprimirDeOlhoNoImposto = HasApproximateTaxValue(xml),
            };
            // The logo width follows the paper: 320 pixels for 58 mm, 480 otherwise.
            byte[]? logo = FiscalLogoBytes(logoDataUrl, paperWidth == 58 ? 320 : 480);
            if (logo != null) printerService.Logotipo = logo;
            printerService.Imprimir(xml);
        }, cancellationToken);

    /// <summary>
    /// Finds vTotTrib under ICMSTot by local name, so any namespace prefix matches. The value must
    /// parse as an invariant-culture number: "12.34" passes, while an empty element does not.
    /// Malformed XML makes LoadXml throw.
    /// </summary>
    private static bool HasApproximateTaxValue(string xml)
    {
        var document = new XmlDocument();
        document.LoadXml(xml);
        XmlNode? value = document.SelectSingleNode("//*[local-name()='ICMSTot']/*[local-name()='vTotTrib']");
        return value != null && decimal.TryParse(value.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Shared UniDANFE call for preview, spooler printing and every non-thermal format. It prunes
    /// old temporaries, writes a one-note copy of the XML with tpImp set for the format, and hands
    /// the configuration to UniDANFE.
    /// </summary>
    private static Task RunUnidanfeAsync(
        string xmlPath,
        string? printerName,
        int paperWidth,
        FiscalPrintFormat format,
        bool preview,
        bool print,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // UniDANFE gets a unidanfe folder under LocalPaths.Data as its configuration folder,
            // which also holds the temporarios subfolder.
            string configurationFolder = Path.Combine(LocalPaths.Data, "unidanfe");
            Directory.CreateDirectory(configurationFolder);
            // Prunes earlier temporaries before a new one is added.
            DeleteOldDanfeTemporaries(configurationFolder);

            (string arquivo, bool temporaryFile) =
                PrepareXmlForDanfe(xmlPath, configurationFolder, format);
            var config = new UnidanfeConfiguration
            {
                Arquivo = arquivo,
                Visualizar = preview,
                Imprimir = print,
                Impressora = string.IsNullOrWhiteSpace(printerName)
                    ? "padrao" : printerName.Trim(),
                Copias = 1,
                PastaConfiguracao = configurationFolder,
                WaitProcess = false,
            };
            // A4 leaves LarguraBobina unset; other formats keep 58 or 80 and map any other width
            // to 80, e.g. 76 becomes 80.
            if (format != FiscalPrintFormat.NfeA4)
            {
                config.LarguraBobina = paperWidth is 58 or 80 ? paperWidth : 80;
            }
            UnidanfeServices.Execute(config);
        }, cancellationToken);
    }

    /// <summary>
    /// Touches only files matching the "*-danfe-*.xml" pattern written by PrepareXmlForDanfe, and
    /// only those older than 30 minutes by last write time. Every failure is swallowed.
    /// </summary>
    private static void DeleteOldDanfeTemporaries(string configurationFolder)
    {
        try
        {
            string folder = Path.Combine(configurationFolder, "temporarios");
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.EnumerateFiles(folder, "*-danfe-*.xml"))
            {
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddMinutes(-30))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch
        {
            // Cleanup must never block printing.
        }
    }

    /// <summary>
    /// Accepts enviNFe, NFe or nfeProc roots. For an enviNFe batch only the first NFe child is
    /// kept, while NFe and nfeProc roots are copied whole. The copy is saved under temporarios with
    /// a GUID in its name and returned with Temporary always true.
    /// </summary>
    internal static (string Path, bool Temporary) PrepareXmlForDanfe(
        string xmlPath,
        string configurationFolder,
        FiscalPrintFormat format)
    {
        // PreserveWhitespace keeps whitespace in the signed content as loaded when the copy is
        // saved.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(xmlPath);
        XmlElement root = document.DocumentElement
            ?? throw new InvalidOperationException("O XML fiscal está vazio.");

        // Any other root is refused, and the message names its local name.
        if (root.LocalName is not ("enviNFe" or "NFe" or "nfeProc"))
        {
            throw new InvalidOperationException(
                "O XML fiscal do tipo '" + root.LocalName + "' não pode gerar DANFE.");
        }
        XmlNode? fiscalDocument = root.LocalName == "enviNFe"
            ? root.SelectSingleNode("*[local-name()='NFe']")
            : root;
        if (fiscalDocument is null)
        {
            throw new InvalidOperationException(
                "O lote fiscal não contém a nota assinada necessária para gerar o DANFE.");
        }

        string folder = Path.Combine(configurationFolder, "temporarios");
        Directory.CreateDirectory(folder);
        string temporaryPath = Path.Combine(
            folder,
            Path.GetFileNameWithoutExtension(xmlPath)
                + "-danfe-" + Guid.NewGuid().ToString("N") + ".xml");
        var danfeDocument = new XmlDocument { PreserveWhitespace = true };
        // ImportNode with deep set to true copies the whole subtree into the new document, leaving
        // the source file unchanged.
        danfeDocument.AppendChild(danfeDocument.ImportNode(fiscalDocument, true));
        // When the XML has no ide/tpImp element, the copy is saved without any print-mode change.
        XmlNode? printMode = danfeDocument.SelectSingleNode("//*[local-name()='ide']/*[local-name()='tpImp']");
        if (printMode is not null)
        {
            // Maps A4 to 1, simplified to 3, and every other format, including NfceThermal, to 4.
            printMode.InnerText = format switch
            {
                FiscalPrintFormat.NfeA4 => "1",
                FiscalPrintFormat.NfeSimplified => "3",
                _ => "4"
            };
        }
        danfeDocument.Save(temporaryPath);
        return (temporaryPath, true);
    }

    /// <summary>
    /// Shared first step of every fiscal entry point: a blank path or a missing file stops the call
    /// before any temporary file or spooler work.
    /// </summary>
    private static void EnsureFiscalXml(string xmlPath)
    {
        if (string.IsNullOrWhiteSpace(xmlPath) || !File.Exists(xmlPath))
        {
            throw new InvalidOperationException("O XML fiscal necessário para gerar o DANFE não foi encontrado.");
        }
    }

    /// <summary>
    /// Wraps the winspool API. It lists printers, resolves the default one and writes byte buffers
    /// as RAW jobs, and it builds the ESC/POS bytes for text, tags, logos, QR codes and barcodes.
    /// </summary>
    private static class WindowsRawPrinter
    {
        /// <summary>
        /// SetLastError = true on these imports lets Win32() read the failing call's code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo info);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder name, ref int length);

        [DllImport("winspool.drv", EntryPoint = "EnumPrinters", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

        /// <summary>
        /// Calls EnumPrinters twice at level 4: the first call, with no buffer, only reports the
        /// needed size, and the second fills the buffer. The flags 0x2 | 0x4 = 6 ask for local
        /// printers and connections.
        /// </summary>
        public static IReadOnlyList<PrinterOption> List()
        {
            const int local = 0x00000002;
            const int connections = 0x00000004;
            EnumPrinters(local | connections, null, 4, IntPtr.Zero, 0, out int needed, out _);
            // A needed size of zero means there is nothing to list, so an empty list is returned
            // without allocating.
            if (needed <= 0) return Array.Empty<PrinterOption>();

            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumPrinters(local | connections, null, 4, buffer, needed, out _, out int returned))
                    throw Win32("Não foi possível consultar as impressoras instaladas.");

                string defaultPrinter = DefaultPrinter();
                int size = Marshal.SizeOf<PrinterInfo4>();
                var printers = new List<PrinterOption>();
                // Entries lie back to back, so entry i sits at buffer + i ×
                // SizeOf<PrinterInfo4>(). Each one is read into a managed struct before
                // FreeHGlobal releases the buffer.
                for (int i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<PrinterInfo4>(IntPtr.Add(buffer, i * size));
                    if (!string.IsNullOrWhiteSpace(info.PrinterName))
                        printers.Add(new PrinterOption(info.PrinterName!,
                            string.Equals(info.PrinterName, defaultPrinter, StringComparison.OrdinalIgnoreCase)));
                }
                // Names that repeat, ignoring case, keep their first entry; the default comes
                // first and the rest are sorted by name. Example: "B", "a", "A" with default "A"
                // keeps "B" and "a" (default, since the comparison ignores case), giving "a", "B".
                return printers
                    .DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.IsDefault)
                    .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Plain text, optionally with [[QRCODE:...]] lines, is sent as one RAW job.
        /// </summary>
        public static void Print(string? configuredName, string text)
        {
            PrintBytes(configuredName, BuildEscPos(text));
        }

        public static void PrintConference(string? configuredName, string text, int paperWidth, string? logoDataUrl)
            => PrintBytes(configuredName, BuildConferenceEscPos(text, paperWidth, logoDataUrl));

        public static void PrintShelfLabel(string? configuredName, ShelfLabel label, int paperWidth)
        {
            using Bitmap bitmap = ShelfLabelRenderer.Render(label.Name, label.Price, label.Barcode, label.PrintedAt.LocalDateTime, paperWidth);
            using var output = new MemoryStream();
            // ESC @ resets the printer before the raster, so earlier settings do not affect the
            // label.
            output.Write([0x1B, 0x40]);
            WriteRaster(output, bitmap);
            // Feed the printed label out of the printer and cut it.
            output.Write([10, 10, 10, 10, 0x1D, 0x56, 0x00]);
            PrintBytes(configuredName, output.ToArray());
        }

        public static void PrintRaw(string? printerName, byte[] body) => PrintBytes(printerName, body);

        /// <summary>
        /// Opens the printer, starts the document, starts the page and writes, then ends the page,
        /// ends the document and closes the printer in reverse order. Each finally is entered only
        /// after its matching start has succeeded, so a failure at any step still releases what was
        /// opened. A partial write (written &lt; body.Length) also fails.
        /// </summary>
        private static void PrintBytes(string? configuredName, byte[] body)
        {
            // A blank name uses the Windows default printer; if no default is set either, the call
            // fails before anything is opened.
            string printerName = string.IsNullOrWhiteSpace(configuredName) ? DefaultPrinter() : configuredName.Trim();
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException("Configure uma impressora ou defina a impressora padrão do Windows.");

            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
                throw Win32($"Não foi possível abrir a impressora '{printerName}'.");
            try
            {
                // Level 1 selects the DocInfo layout below, whose RAW data type hands the bytes to
                // the printer without driver rendering.
                if (StartDocPrinter(printer, 1, new DocInfo()) == 0)
                    throw Win32("Não foi possível criar o trabalho de impressão.");
                try
                {
                    if (!StartPagePrinter(printer)) throw Win32("Não foi possível iniciar a página de impressão.");
                    try
                    {
                        if (!WritePrinter(printer, body, body.Length, out int written) || written != body.Length)
                            throw Win32("A impressora não recebeu o documento completo.");
                    }
                    finally { EndPagePrinter(printer); }
                }
                finally { EndDocPrinter(printer); }
            }
            finally { ClosePrinter(printer); }
        }

        /// <summary>
        /// Two-call pattern: the first call, with zero length, only fills length with the required
        /// size, which includes the terminating null; the second call fills the name. Any failure
        /// yields an empty string, which callers treat as having no default.
        /// </summary>
        internal static string DefaultPrinter()
        {
            int length = 0;
            GetDefaultPrinter(new StringBuilder(), ref length);
            if (length <= 0) return "";
            var name = new StringBuilder(length);
            if (!GetDefaultPrinter(name, ref length)) return "";
            return name.ToString();
        }

        private static void WriteTextStart(Stream output)
        {
            // Reset the printer, leave Kanji mode and select code page 850 for Portuguese accents.
            output.Write([0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 2]);
        }

        /// <summary>
        /// Code page 850 with '?' as the replacement, so a character the page lacks, such as an
        /// emoji, prints as '?' instead of throwing.
        /// </summary>
        private static Encoding PrinterEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(
                850,
                new EncoderReplacementFallback("?"),
                new DecoderReplacementFallback("?"));
        }

        /// <summary>
        /// Normalizes CRLF and lone CR to LF, then writes each line in code page 850 followed by a
        /// line feed. A line that is exactly [[QRCODE:value]] becomes a QR code; the slice [9..^2]
        /// drops the 9-character prefix and the closing brackets.
        /// </summary>
        private static byte[] BuildEscPos(string text)
        {
            Encoding encoding = PrinterEncoding();
            using var output = new MemoryStream();
            WriteTextStart(output);
            foreach (string rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (rawLine.StartsWith("[[QRCODE:", StringComparison.Ordinal)
                    && rawLine.EndsWith("]]", StringComparison.Ordinal))
                {
                    WriteQrCode(output, rawLine[9..^2]);
                    continue;
                }
                output.Write(encoding.GetBytes(rawLine));
                output.WriteByte(10);
            }
            output.Write([10, 10, 10, 10, 10, 10, 0x1D, 0x56, 0]); // feed, then full cut
            return output.ToArray();
        }

        /// <summary>
        /// Same line handling as BuildEscPos, plus whole-line [[LOGO:...]] and [[BARCODE:...]] tags
        /// and any number of leading style tags per line. Example: "[[CENTER]][[BOLD]]TOTAL" emits
        /// center, bold, then "TOTAL" and a line feed. The styles carry over to later lines until a
        /// tag resets them.
        /// </summary>
        private static byte[] BuildConferenceEscPos(string text, int paperWidth, string? logoDataUrl)
        {
            Encoding encoding = PrinterEncoding();
            using var output = new MemoryStream();
            WriteTextStart(output);
            // Tracks MEDIUM mode, so every following line gets an extra paper feed until NORMAL
            // clears it.
            bool medium = false;
            foreach (string rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string line = rawLine;
                if (line.StartsWith("[[LOGO:", StringComparison.Ordinal) && line.EndsWith("]]", StringComparison.Ordinal))
                {
                    string logo = line[7..^2];
                    // An empty [[LOGO:]] tag falls back to the configured logo; with neither
                    // present, WriteLogo finds no comma and writes nothing.
                    if (string.IsNullOrWhiteSpace(logo)) logo = logoDataUrl ?? "";
                    WriteLogo(output, logo, paperWidth);
                    continue;
                }
                if (line.StartsWith("[[BARCODE:", StringComparison.Ordinal) && line.EndsWith("]]", StringComparison.Ordinal))
                {
                    // The slice [10..^2] drops the 10-character "[[BARCODE:" prefix and the
                    // closing brackets.
                    WriteBarcode(output, line[10..^2], paperWidth);
                    continue;
                }
                // Consumes leading [[CODE]] tags one at a time. An unknown code is dropped
                // silently, and a "[[" with no closing "]]" ends the loop, so the rest of the line
                // prints literally.
                while (line.StartsWith("[[", StringComparison.Ordinal))
                {
                    int end = line.IndexOf("]]", StringComparison.Ordinal);
                    if (end < 0) break;
                    string code = line[2..end];
                    line = line[(end + 2)..];
                    switch (code)
                    {
                        case "CENTER": output.Write([0x1B, 0x61, 1]); break;
                        case "LEFT": output.Write([0x1B, 0x61, 0]); break;
                        case "BOLD": output.Write([0x1B, 0x45, 1]); break;
                        case "DOUBLE": output.Write([0x1D, 0x21, 0x11]); break; // largura + altura
                        case "TRIPLE": output.Write([0x1D, 0x21, 0x22]); break;
                        // MEDIUM selects font B (ESC M 1) at double size and sets the flag for the
                        // extra feed.
                        case "MEDIUM": output.Write([0x1B, 0x4D, 1, 0x1D, 0x21, 0x11]); medium = true; break;
                        case "HEIGHT2": output.Write([0x1D, 0x21, 0x10]); break;
                        case "REVERSE": output.Write([0x1D, 0x42, 1]); break;
                        case "NORMAL":
                            // NORMAL turns off the MEDIUM font, bold, size and reverse, but leaves
                            // alignment as it was.
                            output.Write([0x1B, 0x4D, 0, 0x1B, 0x45, 0, 0x1D, 0x21, 0, 0x1D, 0x42, 0]);
                            medium = false;
                            break;
                    }
                }
                output.Write(encoding.GetBytes(line));
                output.WriteByte(10);
                if (medium) output.Write([0x1B, 0x4A, 16]); // meia linha entre itens
            }
            // A final reset of bold, size, reverse and alignment, then feed and cut, so the next
            // job starts from normal formatting.
            output.Write([0x1B, 0x45, 0, 0x1D, 0x21, 0, 0x1D, 0x42, 0, 0x1B, 0x61, 0, 10, 10, 10, 10, 10, 10, 0x1D, 0x56, 0]);
            return output.ToArray();
        }

        /// <summary>
        /// Packs the bitmap into a 1-bit image, one bit per pixel with the most significant bit
        /// leftmost and rows padded to whole bytes. Example: width 300 gives (300+7)/8 = 38 bytes
        /// per row, and a dark pixel at x = 10 sets bit 0x80 &gt;&gt; 2 = 0x20 of byte 1 in its
        /// row.
        /// </summary>
        private static void WriteRaster(Stream output, Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            int bytesPerRow = (width + 7) / 8;
            byte[] image = new byte[bytesPerRow * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    // Uses the same luma threshold as the logo trim: values below 175 print as
                    // dots.
                    if (((pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000) < 175)
                        image[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }

            // Center the raster and send it as a GS v 0 bit image.
            output.Write([0x1B, 0x61, 0x01, 0x1D, 0x76, 0x30, 0x00,
                (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8),
                (byte)(height & 0xFF), (byte)(height >> 8)]);
            // The header above sends the width in bytes and the height in rows low byte first,
            // e.g. height 300 as 0x2C 0x01. The packed rows follow directly.
            output.Write(image);
            // A line feed ends the image, and alignment goes back to left for the text after it.
            output.Write([10, 0x1B, 0x61, 0x00]);
        }

        /// <summary>
        /// Same decode, scale, flatten and trim steps as FiscalLogoBytes, with the width cap chosen
        /// from the paper (320 for 58 mm, 480 otherwise), but the result goes straight to
        /// WriteRaster.
        /// </summary>
        private static void WriteLogo(Stream output, string dataUrl, int paperWidth)
        {
            try
            {
                int comma = dataUrl.IndexOf(',');
                if (comma < 0) return;
                byte[] bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
                using var stream = new MemoryStream(bytes);
                using var image = Image.FromStream(stream);
                int target = Math.Min(paperWidth == 58 ? 320 : 480, image.Width);
                int height = Math.Max(1, (int)Math.Round(image.Height * (target / (double)image.Width)));
                using var bitmap = new Bitmap(target, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                // Compose on white so transparent pixels print as paper.
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(image, 0, 0, target, height);
                }

                // Trim white rows at the bottom so the printer does not feed blank paper for them.
                int lastDarkRow = height - 1;
                while (lastDarkRow > 0 && Enumerable.Range(0, target).All(x =>
                {
                    var pixel = bitmap.GetPixel(x, lastDarkRow);
                    return ((pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000) >= 175;
                }))
                {
                    lastDarkRow--;
                }

                // The bitmap is cloned only when rows were actually trimmed.
                if (lastDarkRow < height - 1)
                {
                    using var trimmed = bitmap.Clone(new Rectangle(0, 0, target, lastDarkRow + 1), bitmap.PixelFormat);
                    WriteRaster(output, trimmed);
                }
                else
                {
                    WriteRaster(output, bitmap);
                }
            }
            catch (Exception ex)
            {
                // A broken logo is logged and skipped, so the rest of the slip still prints.
                AppErrorLog.Write(ex, "Impressão da logo na conferência de mesa");
            }
        }

        private static void WriteQrCode(Stream output, string value)
        {
            // The payload is encoded as UTF-8, not as code page 850 like the text lines.
            byte[] data = Encoding.UTF8.GetBytes(value);
            // GS ( k pL pH ... ('1','P','0') model, module size, error level and payload,
            // centered on the line.
            output.Write([0x1B, 0x61, 0x01]);
            output.Write([0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00]);
            output.Write([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x05]);
            output.Write([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31]);
            // The length includes the three bytes 0x31 0x50 0x30 that precede the data; e.g. a
            // 200-byte payload gives 203, sent as 0xCB 0x00.
            int payloadLength = data.Length + 3;
            output.Write([0x1D, 0x28, 0x6B, (byte)(payloadLength & 0xFF), (byte)(payloadLength >> 8), 0x31, 0x50, 0x30]);
            output.Write(data);
            output.Write([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30, 10, 0x1B, 0x61, 0x00]);
        }

        /// <summary>
        /// Drops every character outside printable ASCII first; if nothing remains, no bytes are
        /// written.
        /// </summary>
        private static void WriteBarcode(Stream output, string value, int paperWidth = 80)
        {
            value = new string(value.Where(c => c >= 32 && c < 127).ToArray());
            if (value.Length == 0) return;

            // Long even-length numeric codes use Code 128 subset C, two digits per symbol.
            if (value.Length > 20 && value.Length % 2 == 0 && value.All(char.IsAsciiDigit))
            {
                // Each digit pair becomes one byte, e.g. "44" becomes 44. The length byte counts
                // the two-byte {C prefix plus the pairs, so 44 digits give 24.
                var itf = new List<byte> { (byte)'{', (byte)'C' };
                for (int i = 0; i < value.Length; i += 2) itf.Add((byte)(((value[i] - '0') * 10) + value[i + 1] - '0'));
                // Module width is 1 on 58 mm paper and 2 otherwise; human-readable text is off in
                // this branch (GS H 0).
                output.Write([0x1B, 0x61, 0x01, 0x1D, 0x68, 0x50, 0x1D, 0x48, 0x00,
                    0x1D, 0x77, (byte)(paperWidth == 58 ? 1 : 2), 0x1D, 0x6B, 0x49, (byte)itf.Count]);
                output.Write(itf.ToArray());
                output.Write([10, 0x1B, 0x61, 0x00]);
                return;
            }

            // Values that are not long even-length digit strings print with human-readable text
            // below (GS H 2) at the same bar height as above.
            output.Write([0x1B, 0x61, 0x01, 0x1D, 0x68, 0x50, 0x1D, 0x48, 0x02, 0x1D, 0x66, 0]);
            // Values that ShelfLabelFormatter accepts as EAN use type 67 when they have 13
            // characters and 68 otherwise, at module width 3.
            if (ShelfLabelFormatter.IsValidEan(value))
            {
                output.Write([0x1D, 0x77, 3, 0x1D, 0x6B, (byte)(value.Length == 13 ? 67 : 68), (byte)value.Length]);
                output.Write(Encoding.ASCII.GetBytes(value));
            }
            else
            {
                // Anything else goes out as Code 128 subset B, cut to the first 40 characters. The
                // length byte counts the {B prefix, e.g. "ABC123" gives 8.
                byte[] bytes = Encoding.ASCII.GetBytes("{B" + (value.Length <= 40 ? value : value[..40]));
                output.Write([0x1D, 0x77, 2, 0x1D, 0x6B, 73, (byte)bytes.Length]);
                output.Write(bytes);
            }

            output.Write([10, 0x1B, 0x61, 0x00]);
        }

        /// <summary>
        /// Built right after the failing call, so GetLastWin32Error still holds that call's code.
        /// </summary>
        private static Exception Win32(string message)
            => new InvalidOperationException($"{message} Erro do Windows: {Marshal.GetLastWin32Error()}.");

        /// <summary>
        /// Mirrors the level-1 document info structure field by field, with the strings marshaled
        /// as wide pointers. A null OutputFile sends the job to the printer, and the RAW data type
        /// passes the bytes through unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocumentName = "PDVControl Plus";
            [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile = null;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
        }

        /// <summary>
        /// Field order and types match the level-4 printer info entry, so Marshal.SizeOf gives the
        /// stride used to step through the EnumPrinters buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PrinterInfo4
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? ServerName;
            public uint Attributes;
        }
    }

}
