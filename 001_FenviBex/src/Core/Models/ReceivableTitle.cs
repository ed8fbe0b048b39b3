/*
 * Plain data shapes for receivables. ReceivableTitle tracks an open title and its outstanding
 * balance, and ReceivablePaymentRecord captures one payment against a title together with its
 * operator, session and terminal. Two records carry a pending credit sync entry and a per-method
 * payment total.
 */
namespace FenviBex.Models;

public sealed class ReceivableTitle
{
    public long CustomerId { get; set; }
    public string Reference { get; set; } = "";
    public string CustomerDocument { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string SaleId { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Paid { get; set; }
    public string Document { get; set; } = "";
    public string IssueDate { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string Status { get; set; } = "pendente";
    public bool LocalPending { get; set; }
    public decimal LocalPayments { get; set; }
    /// <summary>
    /// Payments recorded locally are subtracted along with Paid, and the result is clamped at zero:
    /// Amount 100, Paid 30 and LocalPayments 80 give -10, which is reported as 0.
    /// </summary>
    public decimal Balance => Math.Max(0, Amount - Paid - LocalPayments);
}

public sealed class ReceivablePaymentRecord
{
    /// <summary>
    /// Each new record gets a fresh 32-character hex id and a local timestamp when constructed,
    /// unless an initializer sets them.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string TitleReference { get; init; } = "";
    public string TitleDescription { get; init; } = "";
    public long CustomerId { get; init; }
    public string CustomerKey { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public decimal Amount { get; init; }
    public int MethodId { get; init; }
    public string MethodName { get; init; } = "";
    public string FiscalCode { get; init; } = "";
    public long OperatorId { get; init; }
    public string SessionId { get; init; } = "";
    public string TerminalNumber { get; init; } = "";
    public string OperatorName { get; init; } = "";
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.Now;
}

public sealed record CreditSyncPending(
    string Id,
    string Kind,
    string Description,
    decimal Amount,
    DateTimeOffset CreatedAt,
    string Error);

public sealed record ReceivableMethodTotal(
    int MethodId,
    string Name,
    string FiscalCode,
    decimal Amount);
