/*
 * Models a merchandise return against a sale. ExchangeRecord.Create turns the chosen sale lines
 * into rounded record items, totals them, and splits that total between cash handed back and
 * exchange credit. ExchangeMath holds the shared rounding, so record totals and printed line
 * totals agree. ExchangeCoupon makes, checks and lays out the 12-character coupon codes printed
 * for returned pieces. CreditStatement carries a customer's credit balance and movements for
 * printing.
 */
namespace FenviBex.Models;

/// <summary>
/// Motivo da devolução da troca. "Defeito" registra como perda no estoque;
/// "desistência" devolve a peça ao estoque.
/// </summary>
public static class ExchangeReasons
{
    public const string Desistencia = "desistencia";
    public const string Defeito = "defeito";

    /// <summary>
    /// Any value other than the defect key, including an empty or unknown one, gets the withdrawal
    /// label.
    /// </summary>
    public static string Name(string reason) => reason == Defeito
        ? "Defeito (perda)"
        : "Desistência (volta ao estoque)";
}

public static class ExchangeMath
{
    public static decimal UnitPrice(decimal unitPaid) => Math.Round(unitPaid, 4, MidpointRounding.AwayFromZero);
    public static decimal Quantity(decimal quantity) => Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Rounds quantity to three places and price to four before multiplying, then rounds the
    /// product to cents, half away from zero; for example 0.5 × 9.99 = 4.995 becomes 5.00. Both
    /// Create and the printed exchange receipt use this, so their line totals match.
    /// </summary>
    public static decimal LineTotal(decimal quantity, decimal unitPaid) => Math.Round(Quantity(quantity) * UnitPrice(unitPaid), 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Comprovante da troca.
/// </summary>
public sealed class ExchangeRecord
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string SaleId { get; init; } = "";
    /// <summary>
    /// Número da venda original.
    /// </summary>
    public int SaleNumber { get; init; }
    public string CustomerDocument { get; init; } = "";
    public string CustomerName { get; init; } = "";
    /// <summary>cupom | produto</summary>
    public string Retained { get; init; } = "cupom";
    public long OperatorId { get; init; }
    public string OperatorName { get; init; } = "";
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.Now;
    public string SessionId { get; init; } = "";
    public string Note { get; init; } = "";
    public List<ExchangeRecordItem> Items { get; init; } = new();
    public decimal Total { get; init; }

    /// <summary>
    /// Parte do valor devolvida em dinheiro ali no caixa; o restante vira
    /// crédito de troca. Nunca passa do total.
    /// </summary>
    public decimal CashRefund { get; init; }

    /// <summary>
    /// Comprovante apresentado pelo cliente: "cpf", "cupom_troca", "produto",
    /// "nome" ou "manual".
    /// </summary>
    public string Proof { get; init; } = "cpf";

    public static ExchangeRecord Create(
        ExchangeSale sale,
        string document,
        string customerName,
        string retained,
        PdvUser operatorUser,
        string sessionId,
        string note,
        IEnumerable<ExchangeLine> lines,
        decimal cashRefund = 0,
        string proof = "cpf",
        ExchangeCouponMatch? coupon = null)
    {
        // Lines whose quantity rounds to zero or below at three places, such as 0.0004, are
        // dropped and add nothing to the total. The exchange code is copied only when the coupon
        // belongs to this sale and to this exact item number; otherwise it stays empty.
        var recordItems = lines
            .Where(x => ExchangeMath.Quantity(x.Quantity) > 0)
            .Select(x => new ExchangeRecordItem
            {
                SaleItemNumber = x.Item.ItemNumber,
                ProductId = x.Item.ProductId,
                Name = x.Item.Name,
                Quantity = ExchangeMath.Quantity(x.Quantity),
                UnitPrice = ExchangeMath.UnitPrice(x.Item.UnitPaid),
                Reason = x.Reason,
                ExchangeCode = coupon is { SaleId: var saleId } && saleId == sale.SaleId && coupon.ItemNumber == x.Item.ItemNumber ? coupon.Code : "",
            })
            .ToList();
        // Só a troca com nota de CPF/CNPJ devolve dinheiro: nas demais o
        // reembolso fica zerado.
        if (proof != "cpf")
        {
            // Overwrites the argument itself, so the clamp below sees zero for every proof other
            // than "cpf".
            cashRefund = 0;
        }
        // The total is the sum of each line's cent-rounded total, not one rounding of the grand
        // sum.
        var total = recordItems.Sum(x => ExchangeMath.LineTotal(x.Quantity, x.UnitPrice));
        // The refund is rounded to cents and clamped between zero and the total: asking for 150.00
        // on a 120.00 total refunds 120.00, and a negative request refunds 0. This keeps the
        // credit part, Total minus CashRefund, within zero and the total.
        return new ExchangeRecord
        {
            SaleId = sale.SaleId,
            SaleNumber = sale.SaleNumber,
            CustomerDocument = document,
            CustomerName = customerName,
            Retained = retained,
            OperatorId = operatorUser.Id,
            OperatorName = operatorUser.Name,
            SessionId = sessionId,
            Note = note.Trim(),
            Proof = proof,
            Items = recordItems,
            Total = total,
            CashRefund = Math.Clamp(Math.Round(cashRefund, 2, MidpointRounding.AwayFromZero), 0, total),
        };
    }
}

public sealed class ExchangeRecordItem
{
    public int SaleItemNumber { get; init; }
    public int ProductId { get; init; }
    public string Name { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public string Reason { get; init; } = ExchangeReasons.Desistencia;
    public string Note { get; init; } = "";
    /// <summary>
    /// Código do cupom de troca que identificou a peça, quando houve.
    /// </summary>
    public string ExchangeCode { get; init; } = "";
}

/// <summary>Cupom de identificação de troca: código de 12 caracteres.</summary>
public static class ExchangeCoupon
{
    /// <summary>
    /// 32 characters, so each random byte maps to one of them by remainder; since 256 is a multiple
    /// of 32, every character is equally likely.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const int MaxPerItem = 100;

    public static bool Enabled(ReceiptSettings settings) =>
        settings.ExchangeCouponBehavior is "automatic" or "ask";

    /// <summary>
    /// Accepts only the shape NewCode produces: exactly 12 characters, the literal "TR" prefix,
    /// then ten characters from the alphabet. The check is case-sensitive, so lowercase input
    /// fails.
    /// </summary>
    public static bool IsCode(string value) =>
        value.Length == 12 && value.StartsWith("TR", StringComparison.Ordinal) && value.Substring(2).All(Alphabet.Contains);

    public static string NewCode()
    {
        // Ten bytes from the cryptographic generator each become one character after the
        // two-letter prefix, giving the 12-character code.
        Span<byte> random = stackalloc byte[10];
        System.Security.Cryptography.RandomNumberGenerator.Fill(random);
        var code = new System.Text.StringBuilder("TR", 12);
        foreach (var value in random)
        {
            code.Append(Alphabet[value % Alphabet.Length]);
        }
        return code.ToString();
    }

    /// <summary>Uma etiqueta por peça devolvida, até o máximo por item.</summary>
    public static int CountFor(decimal quantity) => quantity >= 1 && decimal.Truncate(quantity) == quantity
        ? (int)Math.Min(quantity, MaxPerItem)
        : quantity > 0 ? 1 : 0;

    /// <summary>
    /// CountFor gives one code per whole piece up to MaxPerItem, a single code for any fractional
    /// quantity, and none for zero or less: 3 gives 3 codes, 150 gives 100, 2.5 gives 1, 0 gives 0.
    /// Each code is drawn independently by NewCode.
    /// </summary>
    public static List<string> CodesFor(decimal quantity) =>
        Enumerable.Range(0, CountFor(quantity)).Select(_ => NewCode()).ToList();

    /// <summary>
    /// Returns printer markup built from bracketed tags. The trade name is used when non-empty,
    /// otherwise the legal name, and the item name is cut to 40 characters.
    /// </summary>
    public static string Build(TerminalSettings settings, SaleSnapshot sale, SaleSnapshotItem item, string code)
    {
        var output = new System.Text.StringBuilder();
        output.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]" + (settings.Company.TradeName.Length > 0 ? settings.Company.TradeName : settings.Company.LegalName));
        output.AppendLine("[[NORMAL]][[CENTER]][[BOLD]][[HEIGHT2]]CUPOM DE TROCA");
        output.AppendLine("[[NORMAL]][[CENTER]]" + Truncate(item.Name, 40));
        // Invariant culture keeps the zero-padded sale number and the day/month/year layout fixed
        // whatever the machine's locale; sale 42 prints as 000042.
        output.AppendLine("[[NORMAL]][[CENTER]]Venda " + sale.SaleNumber.ToString("000000", System.Globalization.CultureInfo.InvariantCulture) + " · Caixa " + sale.TerminalNumber + " · " + sale.Date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
        output.AppendLine("[[BARCODE:" + code + "]]");
        output.AppendLine("[[NORMAL]][[CENTER]]Apresente este cupom para trocar a peça.");
        output.AppendLine("[[NORMAL]][[CENTER]]Não vale como documento fiscal.");
        return output.ToString();
    }

    private static string Truncate(string value, int length) => value.Length > length ? value[..length] : value;
}

/// <summary>Saldo de crédito de troca do cliente.</summary>
public sealed class CreditStatement
{
    public decimal Balance { get; set; }
    public string Document { get; set; } = "";
    public string CustomerName { get; set; } = "";
    /// <summary>False quando o saldo veio do cache local (sem conexão).</summary>
    public bool FromServer { get; set; } = true;
    public List<CreditStatementMovement> Movements { get; set; } = new();
}

public sealed class CreditStatementMovement
{
    /// <summary>
    /// Kept as raw text; the statement receipt reformats it when it parses and prints it unchanged
    /// otherwise.
    /// </summary>
    public string Date { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    public string Reference { get; set; } = "";
}
