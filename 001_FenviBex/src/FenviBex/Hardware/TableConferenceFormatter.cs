/*
 * Builds a non-fiscal table consumption slip as plain text, with inline [[...]] markers for the
 * logo, alignment and emphasis. The one-argument overload uses the current time and paper width
 * 80, and leaves the other options empty. Paper width 58 maps to 32 columns and any other width
 * maps to 48. That width drives the separators, the item column layout and how the header lines
 * are arranged. After the header comes one row per item that is not cancelled, then consumption,
 * service charge and total lines.
 */
using FenviBex.Models;
using System.Globalization;
using System.Text;

namespace FenviBex.Hardware;

public static class TableConferenceFormatter
{
    public static string Format(TableAttendance attendance)
    {
        return Format(attendance, new TableConferencePrintOptions("", DateTimeOffset.Now, 80, "", "", ""));
    }

    public static string Format(TableAttendance attendance, TableConferencePrintOptions options)
    {
        ArgumentNullException.ThrowIfNull(attendance);
        ArgumentNullException.ThrowIfNull(options);

        var culture = CultureInfo.GetCultureInfo("pt-BR");
        var width = options.PaperWidth == 58 ? 32 : 48;
        var text = new StringBuilder();

        text.AppendLine($"[[LOGO:{options.LogoDataUrl}]]");
        text.AppendLine("[[CENTER]][[DOUBLE]]CONFERENCIA DE CONSUMO");
        text.AppendLine("[[NORMAL]][[CENTER]]SEM VALOR FISCAL");
        text.AppendLine("[[LEFT]]" + new string('-', width));

        AppendIdentificationHeader(text, attendance, options, width);

        text.AppendLine(new string('-', width));
        text.AppendLine("[[BOLD]]" + Columns("QTD", "DESCRICAO", "UNIT.", "TOTAL", width));
        text.AppendLine("[[NORMAL]]" + new string('-', width));

        foreach (var item in attendance.Items.Where(item => !item.Cancelled))
        {
            // The row total is computed here and rounded to two decimals away from zero. For
            // example, 3 × 4.335 − 0 = 13.005 prints as 13,01.
            var total = decimal.Round(item.Quantity * item.UnitPrice - item.Discount, 2, MidpointRounding.AwayFromZero);
            text.AppendLine(Columns(
                item.Quantity.ToString("0.####"),
                item.Name,
                item.UnitPrice.ToString("N2", culture),
                total.ToString("N2", culture),
                width));
        }

        text.AppendLine(new string('-', width));
        // Consumption and the total come from ServiceCharge, not from the rows printed above.
        text.AppendLine(MoneyLine("CONSUMO:", attendance.ServiceCharge.Base, width, culture));
        text.AppendLine(attendance.ServiceCharge.Removed
            ? "TAXA DE SERVIÇO: REMOVIDA"
            : MoneyLine($"TAXA DE SERVIÇO ({attendance.ServiceCharge.Percentage:0.##}%):", attendance.ServiceCharge.Amount, width, culture));
        // The total line is padded to half the width, for example 24 columns on 80 mm paper, to go
        // with the [[DOUBLE]] marker in front of it.
        text.AppendLine(
            "[[REVERSE]][[DOUBLE]]"
            + MoneyLine("TOTAL:", attendance.ServiceCharge.Base + attendance.ServiceCharge.Amount, width / 2, culture)
        );
        text.AppendLine("[[NORMAL]][[CENTER]]" + new string('-', width));
        if (!string.IsNullOrWhiteSpace(options.Footer))
            text.AppendLine(options.Footer.ToUpperInvariant());

        return text.ToString();
    }

    private static string MoneyLine(string label, decimal value, int width, CultureInfo culture)
    {
        var amount = "R$ " + value.ToString("N2", culture);
        // At least one space separates the label and the amount, even when together they exceed
        // the width.
        var spaces = Math.Max(1, width - label.Length - amount.Length);
        return label + new string(' ', spaces) + amount;
    }

    private static void AppendIdentificationHeader(
        StringBuilder text, TableAttendance attendance, TableConferencePrintOptions options, int width)
    {
        // The command number is the attendance Id with the hyphens removed, upper-cased and cut to
        // at most eight characters.
        var commandNumber = attendance.Id.Replace("-", "").ToUpperInvariant();
        commandNumber = commandNumber[..Math.Min(8, commandNumber.Length)];
        var date = options.IssuedAt.ToString("dd/MM/yyyy");
        // The weekday abbreviation follows pt-BR, with periods removed and the text upper-cased.
        var time = options.IssuedAt
            .ToString("ddd HH:mm", CultureInfo.GetCultureInfo("pt-BR"))
            .Replace(".", "")
            .ToUpperInvariant();
        var attendant = string.IsNullOrWhiteSpace(options.OperatorName)
            ? "-"
            : options.OperatorName.Trim().ToUpperInvariant();

        text.AppendLine($"[[BOLD]][[DOUBLE]]MESA {attendance.TableNumber}");
        text.AppendLine($"[[NORMAL]][[BOLD]]DATA {date}  {time}");

        // On 32 columns the attendant and the command number go on separate lines, and the
        // attendant is fit to the 24 columns left after its 8-character label.
        if (width == 32)
        {
            text.AppendLine($"[[NORMAL]]ATEND.: {Fit(attendant, width - 8)}");
            text.AppendLine($"COMANDA: {commandNumber}");
            return;
        }

        var comanda = $"COMANDA: {commandNumber}";
        // On 48 columns both share one line. With an eight-character command number, the space
        // left after both labels and a two-space gap is 21 characters for the attendant. At least
        // two spaces always separate the two halves.
        var attendantLine = Math.Max(1, width - "ATEND.: ".Length - comanda.Length - 2);
        var attendantText = "ATEND.: " + Fit(attendant, attendantLine);
        text.AppendLine(
            $"[[NORMAL]]{attendantText}"
            + new string(' ', Math.Max(2, width - attendantText.Length - comanda.Length))
            + comanda);
    }

    private static string Columns(string quantity, string description, string unit, string total, int width)
    {
        var qtyWidth = 4;
        var unitWidth = width == 32 ? 7 : 9;
        var totalWidth = width == 32 ? 8 : 10;
        // Fixed quantity, unit and total widths plus three separating spaces leave the description
        // 10 columns at width 32 and 22 at width 48, and never fewer than 8.
        var descriptionWidth = Math.Max(8, width - qtyWidth - unitWidth - totalWidth - 3);
        return Fit(quantity, qtyWidth).PadLeft(qtyWidth) + " "
            + Fit(description, descriptionWidth).PadRight(descriptionWidth) + " "
            + Fit(unit, unitWidth).PadLeft(unitWidth) + " "
            + Fit(total, totalWidth).PadLeft(totalWidth);
    }

    private static string Fit(string value, int width)
    {
        // Longer text is cut to width − 1 characters plus an ellipsis, so it fills exactly the
        // width. A width of 1 or less still keeps one character plus the ellipsis.
        return value.Length <= width ? value : value[..Math.Max(1, width - 1)] + "…";
    }
}
