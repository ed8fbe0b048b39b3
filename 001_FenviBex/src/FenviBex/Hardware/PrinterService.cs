/*
 * Immutable records carrying a printer choice and table-conference print settings.
 */
namespace FenviBex.Hardware;

public sealed record PrinterOption(string Name, bool IsDefault = false);
/// <summary>
/// PrinterName defaults to an empty string when omitted.
/// </summary>
public sealed record TableConferencePrintOptions(string OperatorName, DateTimeOffset IssuedAt, int PaperWidth, string Footer, string LogoDataUrl, string PrinterName = "");
