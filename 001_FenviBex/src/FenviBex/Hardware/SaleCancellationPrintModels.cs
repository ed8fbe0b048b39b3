/*
 * Defines an immutable record describing a canceled sale; its six trailing text fields default to
 * empty strings.
 */
namespace FenviBex.Hardware;

/// <summary>
/// Only SaleDate may be null, so the cancellation time is always present.
/// </summary>
public sealed record SaleCancellationReceipt(
    int SaleNumber,
    DateTime? SaleDate,
    decimal Total,
    decimal ItemCount,
    string OperatorName,
    string AuthorizerName,
    string TerminalName,
    DateTimeOffset CanceledAt,
    bool CurrentSale,
    string Reason = "",
    string DocumentLabel = "",
    string AccessKey = "",
    string ProtocolLabel = "",
    string Protocol = "",
    string FiscalNote = "");
