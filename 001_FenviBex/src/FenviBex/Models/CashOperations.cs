/*
 * Data shapes for cash sessions and the cash operations logged against them, plus the rule that
 * picks which session's values to show. A CashSession records who opened, closed and checked it,
 * along with its per-payment-method closing totals. Each CashOperationRecord points back to its
 * session and repeats the terminal, operator and totals. CashOperationRequest carries only the
 * type, amount, reason and totals of an operation.
 */
namespace FenviBex.Models;

public sealed class CashOperationSettings
{
    /// <summary>
    /// When true the cashier declares each payment method amount without seeing the
    /// expected value; the manager sees both and the difference.
    /// </summary>
    public bool BlindClosing { get; set; } = true;
}

public sealed class CashPaymentTotal
{
    public string Name { get; set; } = "";
    public string FiscalCode { get; set; } = "";
    public long MethodId { get; set; }
    public decimal Expected { get; set; }
    public decimal Counted { get; set; }
    /// <summary>
    /// Positive when more was counted than expected. Expected 100.00 and counted 95.50 gives -4.50.
    /// </summary>
    public decimal Difference => Counted - Expected;
}

public sealed class CashChannelTotal
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public decimal Total { get; set; }
}

public sealed class CashSession
{
    /// <summary>
    /// Each new instance gets a GUID in "N" format (32 hex digits, no hyphens), so objects created
    /// in memory already have distinct ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Sequence { get; set; }
    public string TerminalId { get; set; } = "";
    public string TerminalNumber { get; set; } = "";
    /// <summary>
    /// Status is plain text. CashSessionSelection only picks sessions whose status is exactly
    /// "fechado".
    /// </summary>
    public string Status { get; set; } = "aberto";
    public long OpenedById { get; set; }
    public string OpenedByName { get; set; } = "";
    public DateTimeOffset OpenedAt { get; set; } = DateTimeOffset.Now;
    public decimal OpeningFloat { get; set; }
    public long? ClosedById { get; set; }
    public string ClosedByName { get; set; } = "";
    public DateTimeOffset? ClosedAt { get; set; }
    public string ClosingNote { get; set; } = "";
    /// <summary>
    /// A per-session flag, separate from CashOperationSettings.BlindClosing. That setting defaults
    /// to true, while this flag defaults to false.
    /// </summary>
    public bool BlindClosing { get; set; }
    public bool AutomaticClose { get; set; }
    public List<CashPaymentTotal> ClosingTotals { get; set; } = [];
    public long? CheckedById { get; set; }
    public string CheckedByName { get; set; } = "";
    public DateTimeOffset? CheckedAt { get; set; }
    public string CheckNote { get; set; } = "";
}

public sealed class CashOperationRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Holds the owning CashSession.Id, with that session's Sequence kept alongside in
    /// SessionSequence.
    /// </summary>
    public string SessionId { get; set; } = "";
    public int SessionSequence { get; set; }
    public string Type { get; set; } = "";
    public string TerminalId { get; set; } = "";
    public string TerminalNumber { get; set; } = "";
    public long OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.Now;
    public List<CashPaymentTotal> Totals { get; set; } = [];
    public bool BlindClosing { get; set; }
    public bool AutomaticClose { get; set; }
    public string ReceiptText { get; set; } = "";
}

public sealed class CashOperationRequest
{
    public string Type { get; set; } = "";
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public List<CashPaymentTotal> Totals { get; set; } = [];
}

/// <summary>
/// ForValues returns the current session whenever there is one, even if closed sessions have higher
/// sequences. Otherwise it returns the "fechado" session with the highest Sequence: with closed
/// sessions 3 and 5, it returns 5. It returns null when there is neither a current session nor any
/// closed one.
/// </summary>
public static class CashSessionSelection
{
    /// <summary>
    /// Keeps the current cash session; without one, picks the closed session with
    /// the highest sequence.
    /// </summary>
    public static CashSession? ForValues(CashSession? current, IEnumerable<CashSession> sessions)
        => current ?? sessions.Where(x => x.Status == "fechado")
            .OrderByDescending(x => x.Sequence)
            .FirstOrDefault();
}
