/*
 * Supplies inline SVG icons by name for Blazor markup. Paths maps each icon name to the inner
 * shapes of a drawing on a 24-unit grid. Get wraps that fragment in one fixed svg element: 20
 * pixels square, no fill, and stroke set to currentColor, so each icon takes the text colour of
 * its surroundings. The result is a MarkupString, which Blazor writes as raw HTML. Only the fixed
 * markup from the table reaches the page, and the name itself is never inserted.
 */
using Microsoft.AspNetCore.Components;

namespace FenviBex.Components;

public static class CfgIcons
{
    /// <summary>
    /// Keys use the default case-sensitive string comparer, so "Printer" finds nothing. A new icon
    /// is one more entry whose shapes fit the 0–24 view box.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["close"] = "<path d=\"M6 6l12 12M18 6L6 18\"/>",
        ["info"] = "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 11v6M12 7.5v.5\"/>",
        ["key"] = "<circle cx=\"8\" cy=\"14\" r=\"4\"/><path d=\"M11 11l8-8M16 6l2 2\"/>",
        ["lock"] = "<rect x=\"5\" y=\"11\" width=\"14\" height=\"9\" rx=\"2\"/><path d=\"M8 11V8a4 4 0 0 1 8 0v3\"/>",
        ["mesas"] = "<path d=\"M3 9h18M6 9v10M18 9v10M9 5h6\"/>",
        ["network"] = "<rect x=\"9\" y=\"3\" width=\"6\" height=\"5\"/><rect x=\"3\" y=\"16\" width=\"6\" height=\"5\"/><rect x=\"15\" y=\"16\" width=\"6\" height=\"5\"/><path d=\"M12 8v4M6 16v-4h12v4\"/>",
        ["phone"] = "<rect x=\"7\" y=\"2\" width=\"10\" height=\"20\" rx=\"2\"/><path d=\"M11 18h2\"/>",
        ["printer"] = "<path d=\"M7 9V3h10v6\"/><rect x=\"3\" y=\"9\" width=\"18\" height=\"8\" rx=\"1\"/><path d=\"M7 14h10v7H7z\"/>",
        ["receipt"] = "<path d=\"M6 2h12v20l-3-2-3 2-3-2-3 2z\"/><path d=\"M9 7h6M9 11h6M9 15h4\"/>",
        ["upload"] = "<path d=\"M12 16V4M7 9l5-5 5 5M4 20h16\"/>",
        ["user"] = "<circle cx=\"12\" cy=\"8\" r=\"4\"/><path d=\"M4 21c0-4 4-6 8-6s8 2 8 6\"/>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M12 2v3M12 19v3M2 12h3M19 12h3M5 5l2 2M17 17l2 2M5 19l2-2M17 7l2-2\"/>",
        ["fiscal"] = "<path d=\"M6 2h9l4 4v16H6z\"/><path d=\"M9 10h7M9 14h7M9 18h4\"/>",
        ["layout"] = "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"1\"/><path d=\"M3 9h18M9 9v12\"/>",
        ["server"] = "<rect x=\"4\" y=\"3\" width=\"16\" height=\"7\" rx=\"1\"/><rect x=\"4\" y=\"14\" width=\"16\" height=\"7\" rx=\"1\"/><path d=\"M8 6.5h.01M8 17.5h.01\"/>",
        ["number"] = "<path d=\"M9 3L7 21M17 3l-2 18M4 8h17M3 16h17\"/>",
        ["database"] = "<ellipse cx=\"12\" cy=\"5\" rx=\"8\" ry=\"3\"/><path d=\"M4 5v14c0 1.7 3.6 3 8 3s8-1.3 8-3V5M4 12c0 1.7 3.6 3 8 3s8-1.3 8-3\"/>",
        ["store"] = "<path d=\"M3 9l2-5h14l2 5M4 9v11h16V9M3 9h18M9 20v-6h6v6\"/>",
    };

    /// <summary>
    /// An unknown name still gives an empty 20×20 svg. A null name throws, because Dictionary
    /// lookups reject null keys, which is why PdvField checks Icon first.
    /// </summary>
    public static MarkupString Get(string name) => new(
        "<svg viewBox=\"0 0 24 24\" width=\"20\" height=\"20\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\">"
        + Paths.GetValueOrDefault(name, "") + "</svg>");
}
