namespace FenviBex.Hardware;

/// <summary>Texto do cupom fiscal montado por <see cref="FiscalReceiptFormatter"/>, guardado como texto simples.</summary>
public readonly record struct FiscalReceipt(string Text)
{
    public static implicit operator FiscalReceipt(string text) => new(text);
    public static implicit operator string(FiscalReceipt receipt) => receipt.Text ?? "";
}
