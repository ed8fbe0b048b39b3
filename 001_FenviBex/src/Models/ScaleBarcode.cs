/*
 * Validates 13-digit scale labels and turns them into sale quantities; the records above carry
 * complement, consumption and payment data for sale items. Parse checks length, the leading 2, the
 * configured code width and the EAN-13 check digit before extracting anything. Its EmbeddedTotal
 * is then meant to be passed to QuantityFor with the product's unit and registered price. Both
 * methods report failure through a result struct with a message rather than by throwing.
 */
namespace FenviBex.Models;

public sealed record SaleItemComplementSnapshot(
    int ProductId,
    string Name,
    decimal Price,
    decimal Cost);

public sealed record SaleItemInputConsumption(
    int ProductId,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Cost);

public sealed record SalePayment(
    int MethodId,
    string Name,
    string FiscalCode,
    decimal Amount);

public readonly record struct ScaleBarcodeParseResult(
    bool Success,
    string ProductCode,
    decimal EmbeddedTotal,
    string Error);

public readonly record struct ScaleBarcodeQuantityResult(
    bool Success,
    decimal Quantity,
    string Error);

public static class ScaleBarcode
{
    public static ScaleBarcodeParseResult Parse(string barcode, int productCodeDigits)
    {
        barcode = (barcode ?? "").Trim();

        if (barcode.Length != 13 || !barcode.All(char.IsAsciiDigit))
            return new ScaleBarcodeParseResult(false, "", 0m, "O código de balança deve possuir 13 dígitos.");

        if (barcode[0] != '2')
            return new ScaleBarcodeParseResult(false, "", 0m, "O código de balança deve começar com o prefixo 2.");

        if (productCodeDigits is not (4 or 5 or 6))
            return new ScaleBarcodeParseResult(false, "", 0m, "Configure 4, 5 ou 6 dígitos para o código do produto da balança.");

        if (!HasValidEan13CheckDigit(barcode))
            return new ScaleBarcodeParseResult(false, "", 0m, "O dígito verificador da etiqueta de balança é inválido.");

        // The code starts right after the prefix digit; with 4 or 5 digits, the positions up to
        // index 6 are skipped.
        var productCode = barcode.Substring(1, productCodeDigits);
        // Indexes 7 to 11 hold the price in cents, so "01250" gives 12.50; the earlier digit check
        // keeps this parse from failing.
        var embeddedTotal = decimal.Parse(barcode.Substring(7, 5)) / 100m;
        return new ScaleBarcodeParseResult(true, productCode, embeddedTotal, "");
    }

    public static ScaleBarcodeQuantityResult QuantityFor(string unit, decimal registeredPrice, decimal embeddedTotal)
    {
        // Only a blank unit or KG counts as weighed; any other unit gets a quantity of 1.
        if (!(string.IsNullOrWhiteSpace(unit) || unit.Trim().Equals("KG", StringComparison.OrdinalIgnoreCase)))
            return new ScaleBarcodeQuantityResult(true, 1m, "");

        if (registeredPrice <= 0)
            return new ScaleBarcodeQuantityResult(false, 0m, "O produto por KG precisa ter um preço de venda maior que zero.");

        if (embeddedTotal <= 0)
            return new ScaleBarcodeQuantityResult(false, 0m, "O valor da etiqueta de balança precisa ser maior que zero.");

        return new ScaleBarcodeQuantityResult(
            true,
            Math.Round(embeddedTotal / registeredPrice, 3, MidpointRounding.AwayFromZero),
            "");
    }

    private static bool HasValidEan13CheckDigit(string barcode)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            var digit = barcode[i] - '0';
            // Even indexes weigh 1 and odd indexes weigh 3 over the first twelve digits.
            sum += digit * (i % 2 == 0 ? 1 : 3);
        }

        // A sum of 87 gives 3; the outer modulo turns a multiple of ten into 0 instead of 10.
        var checkDigit = (10 - sum % 10) % 10;
        return barcode[12] - '0' == checkDigit;
    }
}
