/*
 * Declares the printing contract, using default interface methods so that implementations need
 * only supply the core members. The logo overloads drop the logo and forward to the basic fiscal
 * calls. ImprimirConferenciaMesaAsync falls back to ImprimirTextoAsync, and shelf labels are
 * formatted to text and sent through it. Raw, spooler-label and A4 quotation printing throw
 * PlatformNotSupportedException unless an implementation overrides them. Also defines the fiscal
 * format and engine choices and a printer settings record.
 */
using FenviBex.Quotations;

namespace FenviBex.Hardware;

public interface IPrinterService
{
    Task<IReadOnlyList<PrinterOption>> ListarImpressorasAsync(CancellationToken cancellationToken = default);
    Task ImprimirTextoAsync(string conteudo, string? nomeImpressora = null, CancellationToken cancellationToken = default);
    Task VisualizarFiscalAsync(string xmlPath, int larguraBobina, FiscalPrintFormat format = FiscalPrintFormat.NfceThermal, CancellationToken cancellationToken = default, string? nomeImpressora = null);
    Task ImprimirFiscalAsync(string xmlPath, string nomeImpressora, int larguraBobina, FiscalPrintFormat format = FiscalPrintFormat.NfceThermal, FiscalPrintEngine engine = FiscalPrintEngine.EscPos, CancellationToken cancellationToken = default);
    Task<string> CriarPdfFiscalAsync(string xmlPath, FiscalPrintFormat format, CancellationToken cancellationToken = default);
    Task ImprimirNaoFiscalAsync(string conteudo, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default discards logoDataUrl, so an implementation that prints logos must override this
    /// overload.
    /// </summary>
    Task ImprimirFiscalAsync(string xmlPath, string nomeImpressora, int larguraBobina, FiscalPrintFormat format, FiscalPrintEngine engine, string? logoDataUrl, CancellationToken cancellationToken = default)
        => ImprimirFiscalAsync(xmlPath, nomeImpressora, larguraBobina, format, engine, cancellationToken);
    Task<string> CriarPdfFiscalAsync(string xmlPath, FiscalPrintFormat format, string? logoDataUrl, CancellationToken cancellationToken = default)
        => CriarPdfFiscalAsync(xmlPath, format, cancellationToken);
    /// <summary>
    /// The default prints plain text and ignores larguraBobina and logoDataUrl.
    /// </summary>
    Task ImprimirConferenciaMesaAsync(string conteudo, string nomeImpressora, int larguraBobina, string? logoDataUrl = null, CancellationToken cancellationToken = default)
        => ImprimirTextoAsync(conteudo, nomeImpressora, cancellationToken);
    /// <summary>
    /// The label becomes text through ShelfLabelFormatter.Format for the roll width and is then
    /// routed through ImprimirConferenciaMesaAsync, so overriding that method also changes how
    /// these labels print.
    /// </summary>
    Task ImprimirEtiquetaGondolaAsync(ShelfLabel etiqueta, string nomeImpressora, int larguraBobina, CancellationToken cancellationToken = default)
        => ImprimirConferenciaMesaAsync(ShelfLabelFormatter.Format(etiqueta, larguraBobina), nomeImpressora, larguraBobina, null, cancellationToken);
    /// <summary>
    /// Throws unless an implementation overrides it, and the message points to Windows.
    /// </summary>
    Task ImprimirBrutoAsync(byte[] dados, string nomeImpressora, CancellationToken cancellationToken = default)
        => throw new PlatformNotSupportedException("A impressão direta na impressora de etiquetas está disponível no Windows.");
    Task ImprimirEtiquetaSpoolerAsync(ShelfLabel etiqueta, string nomeImpressora, int larguraMm, int alturaMm, CancellationToken cancellationToken = default)
        => throw new PlatformNotSupportedException("A impressão de etiquetas pelo spooler está disponível no Windows.");
    Task ImprimirOrcamentoA4Async(Quotation orcamento, QuotationPrintHeader cabecalho, string nomeImpressora, CancellationToken cancellationToken = default)
        => throw new PlatformNotSupportedException("A impressão do orçamento em A4 está disponível no Windows.");
}

public enum FiscalPrintFormat { NfceThermal, NfeA4, NfeSimplified }

public enum FiscalPrintEngine { EscPos, Spooler }

public sealed record PrinterSettings(
    string Nome,
    string Tipo,
    string Endereco,
    bool Padrao,
    bool Fiscal);
