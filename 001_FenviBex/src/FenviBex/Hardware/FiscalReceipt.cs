namespace FenviBex.Hardware;

/// <summary>Text of a fiscal receipt built by <see cref="FiscalReceiptFormatter"/>, kept as the plain string it is.</summary>
public readonly record struct FiscalReceipt(string Text)
{
    public static implicit operator FiscalReceipt(string text) => new(text);
    public static implicit operator string(FiscalReceipt receipt) => receipt.Text ?? "";
}
