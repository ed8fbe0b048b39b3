/*
 * Converts a database value to text, mapping null and DBNull to an empty string and formatting
 * other non-string values invariantly.
 */
using System.Globalization;

namespace FenviBex.Tables;

public static class MariaDbValueConverter
{
    public static string Text(object? value) => value switch
    {
        null or DBNull => "",
        string text => text,
        Guid guid => guid.ToString(),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };
}
