/*
 * Carries the status code, message, protocol and raw XML returned by a fiscal operation.
 */
namespace FenviBex.Fiscal;

public sealed record FiscalOperationResult(
    int Code,
    string Message,
    string Protocol,
    string Xml,
    bool Authorized = false,
    bool ConfirmedMissing = false);
