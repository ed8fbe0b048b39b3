/*
 * Wraps receipt text and converts implicitly to and from string, mapping null text to "".
 */
namespace FenviBex.Hardware;

public readonly record struct FiscalReceipt(string Text)
{
    public static implicit operator FiscalReceipt(string text) => new(text);
    public static implicit operator string(FiscalReceipt receipt) => receipt.Text ?? "";
}
