/*
 * Three sealed positional records with init-only properties, carrying sale change amounts, a
 * payment choice and a quick-payment slot configuration.
 */
namespace FenviBex.Components
{
    public sealed record LastSaleChangeInfo(
        decimal Received,
        decimal Change,
        int SaleNumber);

    public sealed record QuickPaymentChoice(long Id, string Name);

    /// <summary>
    /// Callers that omit ConfirmBeforeFinish get false.
    /// </summary>
    public sealed record QuickPaymentConfigurationResult(
        int Position,
        string Label,
        long PaymentMethodId,
        string Shortcut,
        bool ConfirmBeforeFinish = false);
}
