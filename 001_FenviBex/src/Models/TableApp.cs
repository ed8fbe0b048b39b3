namespace FenviBex.Models;

/// <summary>
/// Tipo de chamada feita por um cliente no app de mesa.
/// </summary>
public static class TableAppCallKind
{
    public const string Waiter = "WAITER";
    public const string Bill = "BILL";
    public const string Other = "OTHER";

    public static bool IsValid(string kind) =>
        kind == Waiter || kind == Bill || kind == Other;

    /// <summary>Frase curta que descreve a chamada.</summary>
    public static string Label(string kind) => kind switch
    {
        Bill => "pediu a conta",
        Other => "precisa de atendimento",
        _ => "chamou o garçom",
    };
}

/// <summary>
/// Um item enviado pelo app do cliente.
/// </summary>
public sealed record TableAppOrderItem(
    int ProductId,
    string Name,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    string Notes)
{
    public decimal Total => Math.Round(UnitPrice * Quantity, 2, MidpointRounding.AwayFromZero);
}
