/*
 * Builds the plain-text receipts printed at the terminal for an exchange, a manual credit, a
 * credit statement and a receivable payment. Each public method starts from Header, adds lines
 * through Line, Rule and Signature, and ends with Footer, which returns the finished string. Every
 * line carries bracketed tags such as [[BOLD]]. Money, dates and quantities use the pt-BR culture.
 * Customer documents pass through MaskDocument: an 11-digit CPF keeps only its first three and
 * last two digits ("12345678901" becomes "123.***.***-01"), a 14-digit CNPJ is punctuated in full,
 * and any other length prints as given.
 */
using System.Globalization;
using System.Text;

namespace FenviBex.Models;

public static class ExchangeReceipt
{
    /// <summary>
    /// storeCopy picks the copy label and, together with a cash refund above zero, adds the
    /// customer signature block. A null balance skips the customer balance line.
    /// </summary>
    public static string Exchange(TerminalSettings settings, ExchangeRecord exchange, decimal? balance, bool storeCopy)
    {
        var output = Header(settings, "COMPROVANTE DE TROCA", storeCopy ? "VIA DA LOJA" : "VIA DO CLIENTE");
        Line(output, "Data: " + exchange.OccurredAt.ToString("dd/MM/yyyy HH:mm", Br) + " · Caixa " + settings.TerminalNumber);
        Line(output, "Operador: " + exchange.OperatorName);
        Line(output, "Comprovante: " + ProofName(exchange.Proof));
        // A sale number of zero or less is treated as no original sale, and the line is omitted.
        if (exchange.SaleNumber > 0)
        {
            Line(output, "Venda original: " + exchange.SaleNumber.ToString("000000", Br));
        }
        Line(output, "Cliente: " + MaskDocument(exchange.CustomerDocument) + (exchange.CustomerName.Length > 0 ? " · " + exchange.CustomerName : ""));
        Rule(output);
        foreach (var item in exchange.Items)
        {
            Line(output, item.Name);
            // The line total is recomputed with ExchangeMath.LineTotal from the stored quantity
            // and unit price, the same rounding Create used, so the lines add up to the printed
            // total. Quantities show up to three decimals with trailing zeros dropped: 2 prints as
            // 2, 1.5 as 1,5.
            Line(output, "  " + item.Quantity.ToString("0.###", Br) + " x " + Money(item.UnitPrice) + " · " + (item.Reason == ExchangeReasons.Defeito ? "Defeito" : "Desistência") + " = " + Money(ExchangeMath.LineTotal(item.Quantity, item.UnitPrice)));
        }
        Rule(output);
        Line(output, "[[BOLD]]Total devolvido: " + Money(exchange.Total));
        if (exchange.CashRefund > 0)
        {
            Line(output, "Devolvido em dinheiro: " + Money(exchange.CashRefund));
        }
        // Credit is whatever part of the total was not refunded in cash; with no refund it equals
        // the total.
        Line(output, "[[BOLD]]Crédito gerado: " + Money(exchange.Total - exchange.CashRefund));
        if (balance is { } value)
        {
            Line(output, "[[BOLD]]Saldo de crédito do cliente: " + Money(value));
        }
        if (exchange.Note.Length > 0)
        {
            Line(output, "Obs.: " + exchange.Note);
        }
        if (storeCopy && exchange.CashRefund > 0)
        {
            Signature(output, "Recebi " + Money(exchange.CashRefund) + " em dinheiro.");
        }
        return Footer(output);
    }

    /// <summary>Comprovante do crédito de troca manual (sem venda original).</summary>
    public static string Manual(TerminalSettings settings, ManualCreditRecord credit, decimal? balance)
    {
        // Always the customer copy, with no signature block. The justification line is printed
        // even when the note is empty.
        var output = Header(settings, "CRÉDITO DE TROCA MANUAL", "VIA DO CLIENTE");
        Line(output, "Data: " + credit.OccurredAt.ToString("dd/MM/yyyy HH:mm", Br) + " · Caixa " + settings.TerminalNumber);
        Line(output, "Operador: " + credit.OperatorName);
        Line(output, "Autorizado por: " + credit.AuthorizerName);
        Line(output, "Motivo: " + ManualCreditReasons.Name(credit.Reason));
        Line(output, "Cliente: " + MaskDocument(credit.CustomerDocument));
        // Create keeps items only for the without-proof reason, so other manual credits skip this
        // block entirely.
        if (credit.Items.Count > 0)
        {
            Rule(output);
            foreach (var item in credit.Items)
            {
                Line(output, item.Quantity.ToString("0.###", Br) + " x " + item.Name + " · " + (item.Reason == ExchangeReasons.Defeito ? "Defeito" : "Desistência"));
            }
        }
        Rule(output);
        Line(output, "[[BOLD]]Crédito gerado: " + Money(credit.Amount));
        if (balance is { } value)
        {
            Line(output, "[[BOLD]]Saldo de crédito do cliente: " + Money(value));
        }
        Line(output, "Justificativa: " + credit.Note);
        return Footer(output);
    }

    /// <summary>Extrato de crédito impresso no caixa.</summary>
    public static string Statement(TerminalSettings settings, CreditStatement statement, DateTimeOffset printedAt)
    {
        // An empty copy label makes Header leave out that line.
        var output = Header(settings, "EXTRATO DE CRÉDITO", "");
        Line(output, "Cliente: " + MaskDocument(statement.Document) + (statement.CustomerName.Length > 0 ? " · " + statement.CustomerName : ""));
        Line(output, "Emitido em " + printedAt.ToString("dd/MM/yyyy HH:mm", Br) + " · Caixa " + settings.TerminalNumber);
        Rule(output);
        Line(output, "[[BOLD]][[HEIGHT2]]Saldo: " + Money(statement.Balance));
        // A balance from the local cache prints a warning instead of movements, even when the list
        // has entries; movements appear only for server data.
        if (!statement.FromServer)
        {
            Line(output, "Sem conexão: saldo deste caixa, pode estar");
            Line(output, "desatualizado. Movimentos indisponíveis.");
        }
        else if (statement.Movements.Count > 0)
        {
            Rule(output);
            Line(output, "Últimos movimentos");
            foreach (var movement in statement.Movements)
            {
                // FormatDate tries pt-BR and then invariant parsing and prints day/month/two-digit
                // year; text that parses under neither prints as received.
                Line(output, FormatDate(movement.Date) + " " + movement.Description);
                // Zero and positive amounts get an explicit plus sign; negative ones carry the
                // minus from currency formatting.
                Line(output, "  " + (movement.Amount >= decimal.Zero ? "+" : "") + Money(movement.Amount) + " · saldo " + Money(movement.Balance));
            }
        }
        return Footer(output);
    }

    /// <summary>Comprovante de recebimento de conta a receber no caixa.</summary>
    public static string Receivable(TerminalSettings settings, ReceivablePaymentRecord payment, decimal balance)
    {
        var output = Header(settings, "RECEBIMENTO DE CONTA", "VIA DO CLIENTE");
        Line(output, "Data: " + payment.OccurredAt.ToString("dd/MM/yyyy HH:mm", Br) + " · Caixa " + settings.TerminalNumber);
        Line(output, "Operador: " + payment.OperatorName);
        Line(output, "Cliente: " + payment.CustomerName);
        Line(output, "Título: " + payment.TitleDescription);
        Rule(output);
        Line(output, "[[BOLD]]Valor recebido: " + Money(payment.Amount));
        Line(output, "Forma: " + payment.MethodName);
        Line(output, "[[BOLD]]Saldo do título: " + Money(balance));
        return Footer(output);
    }

    /// <summary>Máscara do documento para impressão.</summary>
    public static string MaskDocument(string document) => document.Length switch
    {
        11 => document[..3] + ".***.***-" + document[9..],
        14 => document[..2] + "." + document.Substring(2, 3) + "." + document.Substring(5, 3) + "/" + document.Substring(8, 4) + "-" + document[12..],
        _ => document,
    };

    /// <summary>
    /// Any unlisted value, including the default "cpf" and an empty string, falls to the CPF/CNPJ
    /// label.
    /// </summary>
    public static string ProofName(string proof) => proof switch
    {
        "cupom_troca" => "Cupom de troca",
        "produto" => "Etiqueta da peça",
        "nome" => "Nome do comprador",
        "manual" => "Crédito manual",
        _ => "Nota com CPF/CNPJ",
    };

    /// <summary>
    /// Every receipt opens with the company name, the branch CNPJ when set, a large bold title and
    /// an optional copy label, closed by a rule.
    /// </summary>
    private static StringBuilder Header(TerminalSettings settings, string title, string copy)
    {
        var output = new StringBuilder();
        output.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]" + (settings.Company.TradeName.Length > 0 ? settings.Company.TradeName : settings.Company.LegalName));
        if (settings.BranchDocument.Length > 0)
        {
            output.AppendLine("[[NORMAL]][[CENTER]]CNPJ: " + settings.BranchDocument);
        }
        output.AppendLine("[[NORMAL]][[CENTER]][[BOLD]][[HEIGHT2]]" + title);
        if (copy.Length > 0)
        {
            output.AppendLine("[[NORMAL]][[CENTER]]" + copy);
        }
        Rule(output);
        return output;
    }

    /// <summary>
    /// Adds the closing rule and the non-fiscal notice and turns the builder into the final text,
    /// so it must be the last step on the builder.
    /// </summary>
    private static string Footer(StringBuilder output)
    {
        Rule(output);
        output.AppendLine("[[NORMAL]][[CENTER]]Não vale como documento fiscal.");
        return output.ToString();
    }

    /// <summary>
    /// The blank lines before and after the text leave space above the signature rule.
    /// </summary>
    private static void Signature(StringBuilder output, string text)
    {
        output.AppendLine("[[NORMAL]][[LEFT]]");
        output.AppendLine("[[NORMAL]][[LEFT]]" + text);
        output.AppendLine("[[NORMAL]][[LEFT]]");
        output.AppendLine("[[NORMAL]][[CENTER]]________________________________");
        output.AppendLine("[[NORMAL]][[CENTER]]Assinatura do cliente");
    }

    /// <summary>
    /// Prefixes the normal and left-align tags to every line; callers place emphasis tags such as
    /// bold after that prefix, inside the text.
    /// </summary>
    private static void Line(StringBuilder output, string text) =>
        output.AppendLine("[[NORMAL]][[LEFT]]" + text);

    private static void Rule(StringBuilder output) =>
        output.AppendLine("[[NORMAL]][[LEFT]]--------------------------------");

    /// <summary>
    /// One cached culture shared by every date, quantity and money format in this class.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Currency in the pt-BR format, so 10.5 prints as R$ 10,50.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", Br);

    /// <summary>Extrato traz a data ISO do negócio; imprime no padrão brasileiro.</summary>
    private static string FormatDate(string value) =>
        DateTime.TryParse(value, Br, DateTimeStyles.None, out var date)
        || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            ? date.ToString("dd/MM/yy", Br)
            : value;
}
