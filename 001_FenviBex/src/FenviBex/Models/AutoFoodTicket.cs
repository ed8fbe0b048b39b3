using System.Globalization;
using System.Linq;

namespace FenviBex.Models;

/// <summary>"AutoFood" ticket from a scale.</summary>
public sealed record AutoFoodTicket
{
    public required string ScaleId { get; init; }
    public string ScaleName { get; init; } = "";
    public int RowId { get; init; }
    public string Code { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public decimal Weight { get; init; }
    public decimal Value { get; init; }
    public DateTime? WeighedAt { get; init; }
    public string Status { get; init; } = AutoFoodStatus.Open;
    public string Type { get; init; } = "";

    /// <summary>
    /// Derived from Code and ScaleId. For example, Code "K0100123" with ScaleId "01" gives "123".
    /// </summary>
    public string Number => AutoFoodTicketRules.NumberOf(Code, ScaleId);
}

/// <summary>Status: A = open, F = closed, C = canceled.</summary>
public static class AutoFoodStatus
{
    public const string Open = "A";
    public const string Closed = "F";
    public const string Canceled = "C";

    public static readonly string[] All = [Open, Closed, Canceled];

    public static bool IsValid(string status) => status is Open or Closed or Canceled;

    public static string Label(string status) => status switch
    {
        "A" => "Aberto",
        "F" => "Fechado",
        "C" => "Cancelado",
        _ => "?"
    };
}

/// <summary>One sale line derived from an open ticket.</summary>
public readonly record struct AutoFoodSaleLine(decimal Quantity, decimal UnitPrice);

/// <summary>
/// Rules and queries shared by the scale service and the import services, kept pure
/// so they can be unit tested without any connection.
/// </summary>
public static class AutoFoodTicketRules
{
    /// <summary>True when the text is K followed only by digits.</summary>
    public static bool LooksLikeTicket(string text)
    {
        // Null counts as empty. A lowercase k is accepted, and a lone "K" is rejected.
        var code = (text ?? "").Trim();
        return code.Length >= 2
            && (code[0] == 'K' || code[0] == 'k')
            && code.Skip(1).All(char.IsAsciiDigit);
    }

    /// <summary>Uppercase, trimmed ticket code exactly as the scale writes it.</summary>
    public static string NormalizeCode(string text) => (text ?? "").Trim().ToUpperInvariant();

    /// <summary>Scale id embedded in the code (positions 2-3).</summary>
    public static string? ScaleIdOf(string code)
    {
        code = NormalizeCode(code);
        // Only K followed by 7 or 8 digits qualifies. The id is the two digits right after K, so
        // "K0100123" gives "01".
        return code.Length is 8 or 9 && code[0] == 'K' && code.Skip(1).All(char.IsAsciiDigit)
            ? code.Substring(1, 2)
            : null;
    }

    /// <summary>
    /// Short form typed at the register: the scale id (only when there are several
    /// scales) and the local ticket without leading zeros.
    /// </summary>
    public static (string? ScaleId, string LocalTicket)? ShortCodeOf(string code, int scaleCount)
    {
        if (!LooksLikeTicket(code)) return null;

        var rest = NormalizeCode(code)[1..];
        string? scaleId = null;
        if (scaleCount > 1)
        {
            // With several scales there must be at least one digit after the two-digit scale id.
            if (rest.Length < 3) return null;
            scaleId = rest[..2];
            rest = rest[2..];
        }

        // A local ticket made only of zeros gives null, so "K0100000" with two scales is not
        // typed.
        rest = rest.TrimStart('0');
        return rest.Length == 0 ? null : (scaleId, rest);
    }

    /// <summary>Ticket number shown in every print, without the scale id or padding.</summary>
    public static string NumberOf(string code, string? scaleId)
    {
        var number = new string(NormalizeCode(code).Where(char.IsAsciiDigit).ToArray());
        // The scale prefix is stripped only from full-length numbers (7 or 8 digits). Shorter
        // numbers keep their leading digits even when these equal the id.
        if (!string.IsNullOrEmpty(scaleId) && number.Length is 7 or 8 && number.StartsWith(scaleId, StringComparison.Ordinal))
            number = number[scaleId.Length..];

        number = number.TrimStart('0');
        // An all-zero number prints as "0", never as an empty string.
        return number.Length == 0 ? "0" : number;
    }

    /// <summary>
    /// Finds a weighing operation by the full ticket, its number, its value (terms
    /// made of digits with a decimal separator) or the product name.
    /// </summary>
    public static bool Matches(AutoFoodTicket ticket, string term)
    {
        var text = (term ?? "").Trim();
        // An empty term matches every ticket, so a blank filter lists everything.
        if (text.Length == 0) return true;

        // The order of the checks matters. Ticket-shaped terms come first, then plain digits, then
        // decimal values, and anything else is searched by product name.
        if (LooksLikeTicket(text))
        {
            var requested = NormalizeCode(text);
            var actual = NormalizeCode(ticket.Code);
            return actual.Contains(requested, StringComparison.Ordinal)
                || WithoutZerosAfterK(actual).Contains(WithoutZerosAfterK(requested), StringComparison.Ordinal)
                || NumberOf(text, null) == ticket.Number;
        }

        if (text.All(char.IsAsciiDigit))
        {
            var normalized = text.TrimStart('0');
            return ticket.Number == (normalized.Length == 0 ? "0" : normalized)
                || ticket.Code.Contains(text, StringComparison.Ordinal);
        }

        // A separator is required here, so plain integers stay with the number match above.
        if (text.Any(c => c is ',' or '.') && text.All(c => char.IsAsciiDigit(c) || c is ' ' or ',' or '.'))
            return ParseNumber(text) == ticket.Value;

        return ticket.ProductName.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }

    private static string WithoutZerosAfterK(string code)
        => code.Length > 1 && code[0] == 'K' ? "K" + code[1..].TrimStart('0') : code;

    /// <summary>Parses a number from a database value ("1234.56", decimal, number or text).</summary>
    public static decimal ParseNumber(object? value)
    {
        if (value is null || value is DBNull) return 0m;
        if (value is decimal d) return d;
        if (value is double or float or int or long or short)
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        var text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
            .Trim().Replace(" ", "");
        if (text.Length == 0) return 0m;

        // Brazilian "1.234,56" vs invariant "1234.56".
        var comma = text.LastIndexOf(',');
        var dot = text.LastIndexOf('.');
        // The later separator is the decimal one, so "1.234,56" and "1,234.56" both give 1234.56,
        // and "12,5" gives 12.5.
        if (comma >= 0 && dot >= 0)
            text = comma > dot ? text.Replace(".", "").Replace(',', '.') : text.Replace(",", "");
        else if (comma >= 0)
            text = text.Replace(',', '.');

        // Text that can't be parsed becomes 0 instead of throwing.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v : 0m;
    }

    /// <summary>
    /// AutoFood tickets carry only the line TOTAL (value). In the PDV a line is
    /// unit price x quantity rounded to 2, so the price is picked with up to 6
    /// decimals until quantity*price reproduces the ticket value exactly.
    /// </summary>
    public static AutoFoodSaleLine SaleLineFor(decimal weight, decimal value)
    {
        weight = decimal.Round(weight, 3, MidpointRounding.AwayFromZero);
        value = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        // A zero or negative weight is sold as one unit at the full value, which also avoids
        // dividing by zero.
        if (weight <= 0) return new AutoFoodSaleLine(1m, value);

        // The fewest decimals are tried first. For 0.350 kg at 10.00, 28.57 x 0.350 = 9.9995,
        // which rounds to 10.00, so 2 decimals are enough.
        for (var decimals = 2; decimals <= 6; decimals++)
        {
            var price = decimal.Round(value / weight, decimals, MidpointRounding.AwayFromZero);
            if (decimal.Round(price * weight, 2, MidpointRounding.AwayFromZero) == value)
                return new AutoFoodSaleLine(weight, price);
        }

        // When no precision reproduces the value, the 6-decimal price is used anyway.
        return new AutoFoodSaleLine(weight, decimal.Round(value / weight, 6, MidpointRounding.AwayFromZero));
    }
}
