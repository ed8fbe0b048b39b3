/*
 * Turns up to four quick-payment button slots per terminal into ready-to-show buttons and keeps
 * them in a JSON file. The store loads and saves one terminal's slots, passing them through
 * Normalize both ways so that positions, labels and shortcuts follow the same rules. Resolve joins
 * the cleaned slots with the payment methods by id and fills empty positions with placeholders.
 */
using System.Text.Json;

namespace FenviBex.Data;

/// <summary>
/// PaymentMethod is null when a position is unconfigured or its method id matched no known method,
/// and IsAvailable reports exactly that.
/// </summary>
public sealed record ResolvedQuickPayment(
    int Position,
    string Label,
    LocalPaymentMethod? PaymentMethod,
    string Shortcut = "",
    bool ConfirmBeforeFinish = false)
{
    public int Position { get; init; } = Position;
    public string Label { get; init; } = Label;
    public LocalPaymentMethod? PaymentMethod { get; init; } = PaymentMethod;
    public string Shortcut { get; init; } = Shortcut;
    public bool ConfirmBeforeFinish { get; init; } = ConfirmBeforeFinish;
    public bool IsAvailable => PaymentMethod is not null;
}

public static class PdvShortcuts
{
    public const string ShortcutList = "F1", Receipt = "F8", CancelSale = "F9", CashValues = "F10", FiscalSales = "F12";
    public const string Customer = "Ctrl+C", CustomerQuick = "F4", Discount = "Ctrl+D", Note = "Ctrl+A", CancelItem = "Ctrl+I", Withdrawal = "Ctrl+R", Supply = "Ctrl+S", Exchange = "Ctrl+T", CashClose = "Ctrl+X";
    /// <summary>
    /// The buttons may not use these keys. None of the position defaults F3, F7, F5 and F6 is in
    /// this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(
        ["F1", "F2", "F4", "F8", "F9", "F10", "F12"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only uppercase F1 through F12. For example, "F12" passes, "F13" fails the range
    /// check and "F" fails the length check.
    /// </summary>
    public static bool IsFunctionKey(string key) =>
        key is { Length: >= 2 and <= 3 } && key[0] == 'F' && int.TryParse(key[1..], out var number) && number is >= 1 and <= 12;

    public static string DefaultForPosition(int position) => position switch
    {
        1 => "F3",
        2 => "F7",
        3 => "F5",
        4 => "F6",
        _ => ""
    };
}

public sealed class QuickPaymentPreferenceStore(string root)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string PathName => Path.Combine(root, "quick-payment-buttons.json");

    /// <summary>
    /// Returns an empty list when the file is missing, holds malformed JSON, deserializes to null
    /// or belongs to another terminal id. Other read errors are not caught.
    /// </summary>
    public async Task<IReadOnlyList<QuickPaymentSlot>> LoadAsync(string terminalId)
    {
        if (!File.Exists(PathName)) return [];
        try
        {
            var document = JsonSerializer.Deserialize<QuickPaymentDocument>(
                await File.ReadAllTextAsync(PathName), JsonOptions);
            return document?.TerminalId == terminalId ? Normalize(document.Slots) : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public async Task SaveAsync(string terminalId, IEnumerable<QuickPaymentSlot> slots)
    {
        Directory.CreateDirectory(root);
        // The text is written to a side file first, so a failed write leaves the previous file
        // untouched until the move replaces it.
        var temporary = PathName + ".tmp";
        var document = new QuickPaymentDocument(terminalId, Normalize(slots));
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temporary, PathName, overwrite: true);
    }

    public static IReadOnlyList<ResolvedQuickPayment> Resolve(
        IEnumerable<QuickPaymentSlot> slots,
        IEnumerable<LocalPaymentMethod> methods,
        int count)
    {
        // Normalize leaves one slot per position, so this ToDictionary cannot meet a duplicate
        // key. A repeated method Id in methods would still throw.
        var configured = Normalize(slots).ToDictionary(item => item.Position);
        var byId = methods.ToDictionary(item => item.Id);
        return Enumerable.Range(1, count).Select(position =>
        {
            if (!configured.TryGetValue(position, out var slot))
            {
                // With count 6, positions 5 and 6 always land here with an empty shortcut, because
                // Normalize drops slots above position 4.
                return new ResolvedQuickPayment(position, "Configurar", null, PdvShortcuts.DefaultForPosition(position));
            }
            return new ResolvedQuickPayment(
                position,
                slot.Label,
                byId.GetValueOrDefault(slot.PaymentMethodId),
                slot.Shortcut ?? "",
                slot.ConfirmBeforeFinish);
        }).ToList();
    }

    /// <summary>
    /// For each fixed position, the first method with a matching FiscalCode is taken. A position
    /// with no match is left out as a gap, and later positions do not shift. A null Shortcut lets
    /// Normalize assign the default key.
    /// </summary>
    public static IReadOnlyList<QuickPaymentSlot> CreateDefaults(IEnumerable<LocalPaymentMethod> methods)
    {
        var available = methods.ToList();
        var defaults = new[] { (1, "Dinheiro", "01"), (2, "PIX", "17"), (3, "Débito", "04"), (4, "Crédito", "03") };
        return defaults.Select(definition => new
        {
            definition.Item1,
            definition.Item2,
            Method = available.FirstOrDefault(item => item.FiscalCode == definition.Item3)
        }).Where(item => item.Method is not null)
            .Select(item => new QuickPaymentSlot(item.Item1, item.Item2, item.Method!.Id, null))
            .ToList();
    }

    public static string NormalizeLabel(string value)
    {
        // Collapses runs of spaces, but not tabs, so "  Cartão   Débito " becomes "Cartão Débito".
        // A null value counts as empty.
        var text = string.Join(' ', (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Empty text becomes the placeholder, and longer text is cut to 18 characters.
        return text.Length == 0 ? "Configurar" : text.Length <= 18 ? text : text[..18];
    }

    /// <summary>
    /// Keeps positions 1–4 with a positive method id. For a repeated position the last slot in
    /// input order wins, and the result is sorted by position.
    /// </summary>
    private static IReadOnlyList<QuickPaymentSlot> Normalize(IEnumerable<QuickPaymentSlot> slots) =>
        (slots ?? [])
            .Where(item => item.Position is >= 1 and <= 4 && item.PaymentMethodId > 0)
            .GroupBy(item => item.Position)
            .Select(group => group.Last())
            .OrderBy(item => item.Position)
            .Select(item => item with
            {
                Label = NormalizeLabel(item.Label),
                Shortcut = NormalizeShortcut(item.Shortcut, item.Position)
            })
            .ToList();

    private static string NormalizeShortcut(string? value, int position)
    {
        // A null shortcut gets the position default. An explicit blank fails IsFunctionKey and
        // stays empty, so the shortcut is cleared.
        if (value is null) return PdvShortcuts.DefaultForPosition(position);
        var shortcut = value.Trim().ToUpperInvariant();
        // For example, " f5 " becomes "F5" and is kept, while the reserved "F8" and "Ctrl+D" both
        // become empty.
        return PdvShortcuts.IsFunctionKey(shortcut) && !PdvShortcuts.Reserved.Contains(shortcut)
            ? shortcut
            : "";
    }

    private sealed record QuickPaymentDocument(string TerminalId, IReadOnlyList<QuickPaymentSlot> Slots);
}
