/*
 * Builds the plain-text kitchen or cancellation ticket for a table order, with bracketed style
 * markers written into the lines themselves: a heading, the table, an optional sector and
 * attendant, the issue time, then one block per item, all framed by dashed rules sized to the
 * paper.
 */
using System.Globalization;
using System.Text;

namespace FenviBex.Tables;

public sealed record KitchenTicketLine(decimal Quantity, string? Unit, string ItemName, string? Notes);

public static class TableProductionOrderFormatter
{
    public static string FormatKitchenTicket(bool cancellation, string? table, string? sector, string? operatorName,
        IReadOnlyList<KitchenTicketLine> lines, DateTimeOffset issuedAt, int paperWidth)
    {
        // Only a paper width of 58 gives 32 columns; every other value, including 80, gives 48.
        var width = paperWidth == 58 ? 32 : 48;
        var text = new StringBuilder();
        text.AppendLine(cancellation ? "[[CENTER]][[REVERSE]][[DOUBLE]]CANCELAMENTO" : "[[CENTER]][[DOUBLE]]PEDIDO DE PRODUÇÃO");
        text.AppendLine("[[NORMAL]][[CENTER]][[TRIPLE]]MESA " + (table ?? "").Trim());
        text.AppendLine("[[NORMAL]][[LEFT]]" + new string('-', width));
        if (!string.IsNullOrWhiteSpace(sector)) text.AppendLine("SETOR: " + sector.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(operatorName)) text.AppendLine("ATENDENTE: " + operatorName.Trim().ToUpperInvariant());
        text.AppendLine(issuedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        text.AppendLine(new string('-', width));
        foreach (var line in lines)
        {
            var quantity = line.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("pt-BR"));
            // Quantities keep up to three decimals with a Brazilian comma, and a blank unit or UN
            // in any case is dropped: 2 UN prints "2 x", while 1.5 KG prints "1,5 KG x".
            var unit = string.IsNullOrWhiteSpace(line.Unit) || line.Unit.Trim().Equals("UN", StringComparison.OrdinalIgnoreCase) ? "" : " " + line.Unit.Trim();
            text.AppendLine("[[MEDIUM]]" + quantity + unit + " x " + line.ItemName.Trim());
            if (!string.IsNullOrWhiteSpace(line.Notes)) text.AppendLine("[[NORMAL]][[BOLD]]  OBS: " + line.Notes.Trim());
            text.AppendLine("[[NORMAL]]");
        }
        text.AppendLine(new string('-', width));
        return text.ToString();
    }
}
