/*
 * Runs a Blazor panel that finds a customer, lists their open receivable titles and sends a
 * payment request. The parent supplies the data and status as parameters and handles selection,
 * payment, printing and closing through callbacks. Local fields keep the search text, chosen
 * title, amount text and payment method, and OnParametersSet brings them back in line after each
 * parent update.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using FenviBex.Models;

namespace FenviBex.Components;

public partial class ReceivablesPanel
{
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public bool MessageIsError { get; set; }
    [Parameter] public bool CashAvailable { get; set; }
    [Parameter] public IReadOnlyList<CustomerData> Customers { get; set; } = Array.Empty<CustomerData>();
    [Parameter] public CustomerData? Customer { get; set; }
    [Parameter] public IReadOnlyList<ReceivableTitle> Titles { get; set; } = Array.Empty<ReceivableTitle>();
    [Parameter] public IReadOnlyList<ReceivableMethodTotal> Methods { get; set; } = Array.Empty<ReceivableMethodTotal>();
    [Parameter] public decimal CreditLimit { get; set; }
    [Parameter] public DateTimeOffset? RefreshedAt { get; set; }
    [Parameter] public ReceivablePaymentRecord? Completed { get; set; }
    [Parameter] public decimal CompletedBalance { get; set; }
    [Parameter] public bool CompletedSynced { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<CustomerData> OnSelectCustomer { get; set; }
    [Parameter] public EventCallback OnClearCustomer { get; set; }
    [Parameter] public EventCallback<(string Reference, decimal Amount, int MethodId)> OnReceive { get; set; }
    [Parameter] public EventCallback OnPrintReceipt { get; set; }
    [Parameter] public EventCallback OnNew { get; set; }

    /// <summary>
    /// Culture used to show and prefill money, so amounts appear with a comma decimal separator.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    private string Search = "";
    private string? SelectedReference;
    private string AmountText = "";
    private int MethodId;

    /// <summary>
    /// Looked up by reference on every read, so the selection survives a refreshed Titles list as
    /// long as that reference is still present.
    /// </summary>
    private ReceivableTitle? Selected => Titles.FirstOrDefault(x => x.Reference == SelectedReference);
    /// <summary>
    /// True when no refresh time is known or the last refresh is more than 12 hours old.
    /// </summary>
    private bool Stale => RefreshedAt is not { } synced || DateTimeOffset.Now - synced > TimeSpan.FromHours(12);
    private List<CustomerData> Matches
    {
        get
        {
            var term = Search.Trim();
            // Terms shorter than two characters return no matches.
            if (term.Length < 2) return [];
            // A term such as "123.456-7" gives "1234567", which is compared with the document and
            // phone after their punctuation is removed. This only applies when the term has at
            // least three digits. Results are sorted by name and capped at 30.
            var digits = new string(term.Where(char.IsDigit).ToArray());
            return Customers.Where(c =>
                    c.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || c.TradeName.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || (digits.Length >= 3 && (new string(c.Document.Where(char.IsDigit).ToArray()).Contains(digits)
                        || new string(c.Phone.Where(char.IsDigit).ToArray()).Contains(digits))))
                .OrderBy(c => c.Name)
                .Take(30)
                .ToList();
        }
    }

    protected override void OnParametersSet()
    {
        // Clears a selection whose title is no longer in Titles, and clears it whenever no
        // customer is set.
        if (SelectedReference is not null && Selected is null) SelectedReference = null;
        if (Customer is null) SelectedReference = null;
        // MethodId starts at 0, so it falls back to the first offered method when the current id
        // is not in the list.
        if (Methods.Count > 0 && Methods.All(x => x.MethodId != MethodId)) MethodId = Methods[0].MethodId;
    }

    private void Select(ReceivableTitle title)
    {
        SelectedReference = title.Reference;
        // Prefills the full balance, for example 1234.5 becomes "1234,50".
        AmountText = title.Balance.ToString("0.00", Br);
    }

    private async Task ConfirmAsync()
    {
        if (Selected is null) return;
        // An amount that cannot be parsed is sent as 0.
        await OnReceive.InvokeAsync((Selected.Reference, ParseMoney(AmountText), MethodId));
    }

    private static decimal ParseMoney(string value)
    {
        var normalized = (value ?? "").Trim().Replace("R$", "").Trim();
        // When a comma is present, dots are treated as thousands separators, so "R$ 1.234,56"
        // becomes "1234.56".
        if (normalized.Contains(',')) normalized = normalized.Replace(".", "").Replace(',', '.');
        // The parsed value is rounded to cents, and a failed parse yields 0.
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Round(parsed, 2)
            : 0m;
    }

    private static string Money(decimal value) => value.ToString("C2", Br);

    /// <summary>
    /// A date that cannot be parsed is shown as a dash.
    /// </summary>
    private static string FormatDate(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date.ToString("dd/MM/yyyy")
        : "—";

    /// <summary>
    /// A title counts as overdue only when its due date is strictly before today. An unparseable
    /// date is never overdue.
    /// </summary>
    private static bool IsOverdue(ReceivableTitle title) => DateTime.TryParse(title.DueDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        && date.Date < DateTime.Today;
}
