/*
 * Masks personal data in log text and caps its length. Clean runs five regex passes in a fixed
 * order: JSON fields first, so their whole values become "***" before the text-pattern passes see
 * them, then e-mails, formatted CPFs, formatted phones and raw digit runs. Message and Entry clean
 * first, then truncate. ExceptionText walks the inner-exception chain and cleans the result again
 * through Entry.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FenviBex;

/// <summary>
/// Remove dados pessoais do texto antes de gravar em log.
/// </summary>
public static partial class LogSanitizer
{
    public const int MaxMessageLength = 1500;
    public const int MaxEntryLength = 12000;

    /// <summary>
    /// Covers a quoted value with escapes, a flat object with no nested braces, or an integer; the
    /// key keeps its original casing.
    /// </summary>
    [GeneratedRegex(@"""(cpf|cpfCnpj|cnpjCpf|document|documento|documentNumber|phone|phoneNumber|telefone|celular|whatsapp|mobile|email|e-mail|address|endereco|street|streetName|logradouro|formattedAddress|neighborhood|bairro|complement|complemento|reference|referencia|postalCode|cep|localizer)""\s*:\s*(""(?:[^""\\]|\\.)*""|\{[^{}]*\}|-?\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex JsonPersonalField();

    [GeneratedRegex(@"(?<![\w.\-/])\d{3}\.\d{3}\.\d{3}-\d{2}(?![\w\-])")]
    private static partial Regex FormattedCpf();

    [GeneratedRegex(@"(?<![\w.\-/])(?:\+?55\d{10,11}|\+?\d{11})(?![\w.\-/])")]
    private static partial Regex RawDocumentOrPhone();

    [GeneratedRegex(@"(?<![\w\-])(?:\+?55\s?)?(?:\(\d{2}\)\s?\d{4,5}-?\d{4}|\d{2}\s\d{4,5}-\d{4}|\d{4,5}-\d{4})(?![\w\-])")]
    private static partial Regex FormattedPhone();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@([A-Za-z0-9.\-]+\.[A-Za-z]{2,})")]
    private static partial Regex Email();

    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes an empty string; an empty string is returned unchanged.
            return text ?? "";
        }

        var result = JsonPersonalField().Replace(text, match => $"\"{match.Groups[1].Value}\":\"***\"");
        result = Email().Replace(result, match => $"***@{match.Groups[1].Value}");
        // The pattern ends in two digits, so "123.456.789-09" becomes "***.***.***-09".
        result = FormattedCpf().Replace(result, match => $"***.***.***-{match.Value[^2..]}");
        // Runs before the raw pass, so the masked output no longer holds a long digit run.
        result = FormattedPhone().Replace(result, match => $"(**) ****-{Last2(match.Value)}");
        result = RawDocumentOrPhone().Replace(result, match => $"*********{match.Value[^2..]}");
        return result;
    }

    public static string Message(string? text) => Truncate(Clean(text), MaxMessageLength);

    public static string Entry(string? text) => Truncate(Clean(text), MaxEntryLength);

    /// <summary>
    /// Serializa exceção percorrendo as causas internas (até 8 níveis).
    /// </summary>
    public static string ExceptionText(Exception? exception)
    {
        if (exception == null)
        {
            return "";
        }

        var builder = new StringBuilder();
        var current = exception;
        var depth = 0;
        // Stops after eight levels even if more inner exceptions remain.
        while (current != null && depth < 8)
        {
            if (depth > 0)
            {
                builder.AppendLine(" ---> causa interna:");
            }

            // Each message is cleaned and capped at 1500 characters on its own.
            builder.Append(current.GetType().FullName).Append(": ").AppendLine(Message(current.Message));
            if (!string.IsNullOrWhiteSpace(current.StackTrace))
            {
                builder.AppendLine(current.StackTrace);
            }

            current = current.InnerException;
            depth++;
        }

        return Entry(builder.ToString());
    }

    private static string Truncate(string value, int max)
    {
        if (value.Length <= max)
        {
            return value;
        }

        // For 1600 characters and max 1500, this keeps 1500 and appends "cortado: 100", so the
        // result exceeds max by the suffix.
        return value[..max] + $" …[cortado: {value.Length - max} caracteres]";
    }

    private static string Last2(string value)
    {
        // Collects only digits, skipping parentheses, spaces and hyphens.
        var digits = value.Where(char.IsDigit).ToArray();
        return digits.Length >= 2 ? new string(digits[^2..]) : "**";
    }
}
