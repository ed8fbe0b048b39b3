namespace FenviBex.Models;

/// <summary>
/// Linha do crédito de troca manual (operação com autorização do gerente).
/// O valor do crédito é digitado à parte, como na cortesia: a etiqueta da
/// peça é só um comprovante interno.
/// </summary>
public sealed class ManualCreditLine
{
    public required int ProductId { get; init; }
    public required string Name { get; init; }
    public decimal UnitPrice { get; init; }
    /// <summary>
    /// Defaults to one piece. Lines whose quantity rounds to zero are dropped when the record is
    /// created.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public string Reason { get; set; } = ExchangeReasons.Desistencia;
}
