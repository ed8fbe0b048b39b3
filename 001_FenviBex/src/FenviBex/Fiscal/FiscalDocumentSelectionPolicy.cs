using FenviBex.Models;

namespace FenviBex.Fiscal;

/// <summary>
/// Chooses the fiscal document family. NFC-e remains the consumer default; a disabled
/// fiscal mode still means fiscal emission is off and is never silently upgraded.
/// </summary>
public static class FiscalDocumentSelectionPolicy
{
    public static string SelectForSaleCompletion(string? configuredType, CustomerData? customer, bool requestNfe = false)
    {
        return Normalize(configuredType) == "nao_fiscal"
            ? "nao_fiscal"
            : requestNfe && IsCompanyCustomer(customer) ? "nfe" : "nfce";
    }

    public static string SelectForTransmission(string? storedType, CustomerData? customer, bool requestNfe = false)
    {
        // A historic NFC-e retry cannot be silently upgraded by adding a CNPJ later.
        if (Normalize(storedType) != "nao_fiscal")
            return Select(storedType, customer);
        return requestNfe && IsCompanyCustomer(customer) ? "nfe" : "nfce";
    }

    public static string Select(string? configuredType, CustomerData? customer)
    {
        var configured = Normalize(configuredType);
        // Business emission is explicit/automatic by issuer configuration.
        // A CNPJ customer does not convert or require an NF-e.
        return configured;
    }

    public static bool IsCompanyCustomer(CustomerData? customer)
    {
        return customer is not null
            && string.Equals(customer.Type, "cnpj", StringComparison.OrdinalIgnoreCase)
            && IsValidCnpj(customer.Document);
    }

    private static string Normalize(string? configuredType)
        => configuredType is "nfe" or "nfce" or "nao_fiscal" ? configuredType! : "nao_fiscal";

    public static bool IsValidCnpj(string? value)
    {
        var letters = (value ?? "").ToUpperInvariant().Where(ch => char.IsDigit(ch) || ch is >= 'A' and <= 'Z');
        var digits = new string(letters.Take(14).ToArray());
        if (digits.Length != 14 || !digits[12..].All(char.IsDigit)) return false;
        // Brazil's alphanumeric CNPJ validation counts each character as its ASCII code minus 48.
        // SEFAZ rejects NF-e destinations whose grouped check digits are invalid.
        var weights1 = new[] { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        var weights2 = new[] { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        var body = digits[..12];
        var first = CalculateDigit(body, weights1);
        var second = CalculateDigit(body + first, weights2);
        return digits[12] - '0' == first && digits[13] - '0' == second;
    }

    private static int CalculateDigit(string value, IReadOnlyList<int> weights)
    {
        var sum = 0;
        for (var index = 0; index < weights.Count; index++) sum += (value[index] - '0') * weights[index];
        var rest = sum % 11;
        return rest < 2 ? 0 : 11 - rest;
    }
}
