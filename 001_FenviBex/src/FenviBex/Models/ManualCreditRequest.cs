/*
 * Turns a manual exchange-credit request, granted without an original sale and with an authorizing
 * user, into a ManualCreditRecord and checks it. Create passes the document through
 * TerminalSettings.NormalizeDocument, rounds the amount to cents, and keeps item lines only for
 * the without-proof reason. Validate then reports the first problem as a message, or an empty
 * string when all checks pass. ManualCreditReasons maps reason keys to display names.
 */
using System.Text.Json.Serialization;

namespace FenviBex.Models;

public sealed record ManualCreditRequest(
    string CustomerDocument,
    string Reason,
    string Note,
    decimal Amount,
    List<ManualCreditLine> Lines);

/// <summary>
/// Motivos do crédito de troca manual. Troca sem comprovante gera crédito
/// sem nota original.
/// </summary>
public static class ManualCreditReasons
{
    public const string WithoutProof = "troca_sem_comprovante";

    public static readonly IReadOnlyList<(string Key, string Name)> All =
    [
        (WithoutProof, "Troca sem comprovante"),
        ("cortesia", "Cortesia por inconveniente"),
        ("promocao", "Promoção"),
        ("outro", "Outro motivo"),
    ];

    /// <summary>
    /// When no key matches, FirstOrDefault on the tuple list yields a default tuple whose Name is
    /// null, so an unknown key prints as the key itself.
    /// </summary>
    public static string Name(string key) =>
        All.FirstOrDefault(x => x.Key == key).Name ?? key;
}

/// <summary>
/// Registro local do crédito manual.
/// </summary>
public sealed class ManualCreditRecord
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string CustomerDocument { get; init; } = "";
    public string Reason { get; init; } = ManualCreditReasons.WithoutProof;
    public string Note { get; init; } = "";
    public decimal Amount { get; init; }
    public long OperatorId { get; init; }
    public string OperatorName { get; init; } = "";
    public long AuthorizerId { get; init; }
    public string AuthorizerName { get; init; } = "";
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.Now;
    public string SessionId { get; init; } = "";
    /// <summary>
    /// Peças da devolução (quando houve).
    /// </summary>
    public List<ManualCreditItem> Items { get; init; } = new();

    /// <summary>
    /// Any reason other than the without-proof reason discards the lines entirely, and lines whose
    /// quantity rounds to zero at three places are dropped. Unit prices are not copied, since the
    /// credit amount is entered separately.
    /// </summary>
    public static ManualCreditRecord Create(
        ManualCreditRequest request, PdvUser operatorUser, PdvUser authorizer, string sessionId) => new()
        {
            CustomerDocument = TerminalSettings.NormalizeDocument(request.CustomerDocument),
            Reason = request.Reason,
            Note = request.Note.Trim(),
            Amount = Math.Round(request.Amount, 2, MidpointRounding.AwayFromZero),
            OperatorId = operatorUser.Id,
            OperatorName = operatorUser.Name,
            AuthorizerId = authorizer.Id,
            AuthorizerName = authorizer.Name,
            SessionId = sessionId,
            Items = request.Reason == ManualCreditReasons.WithoutProof
                ? request.Lines.Where(x => ExchangeMath.Quantity(x.Quantity) > 0).Select(x => new ManualCreditItem
                {
                    ProductId = x.ProductId,
                    Name = x.Name,
                    Quantity = ExchangeMath.Quantity(x.Quantity),
                    Reason = x.Reason,
                }).ToList()
                : [],
        };

    /// <summary>
    /// Checks run in a fixed order and return the first failing message: document length of 11 or
    /// 14, amount above zero, then a note of at least five characters. Create has already trimmed
    /// the note, so "  ab  " counts as two characters and fails.
    /// </summary>
    public string Validate()
    {
        var length = CustomerDocument.Length;
        if (length is not 11 and not 14)
        {
            return "Informe o CPF/CNPJ de quem recebe o crédito.";
        }
        if (Amount <= 0)
        {
            return "Informe o valor do crédito.";
        }
        if (Note.Length < 5)
        {
            return "Descreva o motivo do crédito (pelo menos 5 letras).";
        }
        return "";
    }
}

public sealed class ManualCreditItem
{
    public int ProductId { get; init; }
    public string Name { get; init; } = "";
    public decimal Quantity { get; init; }
    public string Reason { get; init; } = ExchangeReasons.Desistencia;
}
