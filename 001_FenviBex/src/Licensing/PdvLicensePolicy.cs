/*
 * Turns stored license state, a document and today's date into a verdict of blocked, warned or
 * clear, with user-facing messages. Checks run in order: an unenforced license, then the server
 * statuses, then the expiry decoded from the key, then the days left. Days are counted from the
 * later of today and the last-seen date. TouchLastSeen only moves that date forward, so setting
 * the clock back does not add days.
 */
namespace FenviBex.Licensing;

public sealed record PdvLicenseEvaluation(
    bool Blocked,
    bool Warning,
    int DaysLeft,
    DateOnly? ExpiresOn,
    string Title,
    string Message
);

public static class PdvLicensePolicy
{
    public const int WarningDays = 5;

    public static PdvLicenseEvaluation Evaluate(PdvLicenseState? state, string? document, DateOnly today)
    {
        // A null or unenforced state is neither blocked nor warned and carries no dates.
        if (state is null || !state.Enforced)
            return new PdvLicenseEvaluation(false, false, 0, null, "", "");

        if (state.Status == "bloqueado")
            return new PdvLicenseEvaluation(true, false, 0, null,
                "Sistema bloqueado",
                Message(state, "Entre em contato com o suporte."));

        if (state.Status == "aguardando")
            return new PdvLicenseEvaluation(true, false, 0, null,
                "Caixa aguardando liberação",
                Message(state, "O limite de terminais liberados foi atingido. Entre em contato com o suporte."));

        // A missing slot or a null from Decode both end in the "Ativação inválida" block.
        var expiresOn = state.Slot is int slot
            ? PdvLicenseKey.Decode(document, slot, state.Key)
            : null;
        if (expiresOn is null)
            return new PdvLicenseEvaluation(true, false, 0, null,
                "Ativação inválida",
                "Não foi possível validar a ativação deste caixa. Conecte à internet ou digite o código de liberação.");

        // If the last-seen date is 3 days after today, that later date is used, so the count drops
        // by 3.
        var clockReference = state.LastSeenDate is { } seen && seen > today ? seen : today;
        // Example: an expiry 7 day numbers after the reference gives 7 and no warning, and 5 gives
        // a warning.
        var daysLeft = expiresOn.Value.DayNumber - clockReference.DayNumber;
        if (daysLeft < 0)
            return new PdvLicenseEvaluation(true, false, daysLeft, expiresOn,
                "Ativação vencida",
                $"A ativação venceu em {expiresOn.Value:dd/MM/yyyy}. Faça o pagamento pelo Pix para liberar o caixa.");

        // Values from 0 to 5 inclusive warn, and 0 gets the "vence hoje" text.
        if (daysLeft <= WarningDays)
            return new PdvLicenseEvaluation(false, true, daysLeft, expiresOn,
                "Ativação perto do vencimento",
                daysLeft == 0
                    ? "A ativação vence hoje."
                    : $"A ativação vence em {daysLeft} dia(s), em {expiresOn.Value:dd/MM/yyyy}.");

        return new PdvLicenseEvaluation(false, false, daysLeft, expiresOn, "", "");
    }

    public static void TouchLastSeen(PdvLicenseState state, DateOnly date)
    {
        // The date only advances and is never moved backward.
        if (state.LastSeenDate is null || date > state.LastSeenDate)
            state.LastSeenDate = date;
    }

    private static string Message(PdvLicenseState state, string fallback) =>
        string.IsNullOrWhiteSpace(state.Message) ? fallback : state.Message;
}
