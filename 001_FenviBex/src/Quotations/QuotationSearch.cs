/*
 * Ranks products and customers against a typed query and also formats documents and phone numbers
 * for display. Both searches put the query and the fields through Normalize, give each match a
 * rank from 0 (exact) upward, drop entries that do not match, then sort by rank and name and cut
 * to the limit. For customers, a query made only of digits and punctuation is matched against
 * document and phone digits, not against names.
 */
using System.Globalization;
using System.Text;
using FenviBex.Models;
namespace FenviBex.Quotations;

/// <summary>Busca local por tokens, prioriza exatos/prefixos e normaliza acentos, espaços e variações de documentos/telefones.</summary>
public static class QuotationSearch
{
    public static IReadOnlyList<Product> Products(IEnumerable<Product> products, string query, int limit = 12)
    {
        // Returns an empty list for a query that is blank after normalising or for a limit of zero
        // or less.
        string q = Normalize(query); if (q.Length == 0 || limit <= 0) return [];
        var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ranked = new List<(Product product, int rank)>();
        foreach (Product product in products)
        {
            // Input and complement products are never offered.
            if (product.IsInput || product.IsComplement) continue;
            var codes = new List<string> { product.Ean, product.EffectiveFiscal.InternalCode }; codes.AddRange(product.AlternativeBarcodes.Select(b => b.Code));
            var normalizedCodes = codes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(Normalize).ToList();
            int rank;
            // Rank 0 is an exact code match and rank 1 a code prefix. Either one returns a product
            // even if its name shares no token with the query.
            if (normalizedCodes.Any(c => c == q)) rank = 0;
            else if (normalizedCodes.Any(c => c.StartsWith(q, StringComparison.Ordinal))) rank = 1;
            else
            {
                string name = Normalize(product.Name), haystack = name + " " + string.Join(' ', normalizedCodes) + " " + Normalize(product.Department);
                // Every query token must appear somewhere in the name, codes or department, in any
                // order.
                if (!tokens.All(t => haystack.Contains(t, StringComparison.Ordinal))) continue;
                var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // For example, query "arroz" ranks "arroz branco" 2 and "feijao e arroz" 3, while
                // "arr bra" ranks "arroz branco" 4, because each token starts a word. Matches
                // found only through codes or the department get 5.
                rank = name.StartsWith(q, StringComparison.Ordinal) ? 2 : name.Contains(q, StringComparison.Ordinal) ? 3 : tokens.All(t => words.Any(w => w.StartsWith(t, StringComparison.Ordinal))) ? 4 : 5;
            }
            ranked.Add((product, rank));
        }
        // Ties are sorted by name in the current culture, ignoring case, and the limit is applied
        // after sorting.
        return ranked.OrderBy(r => r.rank).ThenBy(r => r.product.Name, StringComparer.CurrentCultureIgnoreCase).Take(limit).Select(r => r.product).ToList();
    }

    public static IReadOnlyList<CustomerData> Customers(IEnumerable<CustomerData> customers, string query, int limit = 10)
    {
        string q = Normalize(query); if (q.Length == 0 || limit <= 0) return [];
        var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string documentQuery = Digits(query ?? ""), phoneQuery = documentQuery;
        // A query such as "(11) 98765-4321" has 11 digits and only allowed characters, so it
        // counts as numeric. Any letter, or fewer than 3 digits, makes it a text search.
        bool numeric = phoneQuery.Length >= 3 && (query ?? "").All(ch => char.IsAsciiDigit(ch) || ch is ' ' or '-' or '(' or ')' or '.' or '+' or '/');
        var ranked = new List<(CustomerData customer, int rank)>();
        foreach (CustomerData customer in customers)
        {
            string name = Normalize(customer.Name), trade = Normalize(customer.TradeName); int rank;
            if (numeric)
            {
                string document = Digits(customer.Document), phone = Digits(customer.Phone);
                // With 8 or more digits, a query also matches the end of a stored phone, so
                // "987654321" gives rank 0 for "11987654321".
                if (document == documentQuery || phone == phoneQuery || phoneQuery.Length >= 8 && phone.EndsWith(phoneQuery, StringComparison.Ordinal)) rank = 0;
                else if (document.Contains(documentQuery, StringComparison.Ordinal) || phone.Contains(phoneQuery, StringComparison.Ordinal)) rank = 1;
                else continue;
            }
            else
            {
                string haystack = name + " " + trade + " " + Normalize(customer.Email) + " " + Normalize(customer.City);
                if (!tokens.All(t => haystack.Contains(t, StringComparison.Ordinal))) continue;
                // A prefix of the name or trade name gives rank 2, a substring gives 3, and tokens
                // found only across fields give 4.
                rank = name.StartsWith(q, StringComparison.Ordinal) || trade.StartsWith(q, StringComparison.Ordinal) ? 2 : name.Contains(q, StringComparison.Ordinal) || trade.Contains(q, StringComparison.Ordinal) ? 3 : 4;
            }
            ranked.Add((customer, rank));
        }
        return ranked.OrderBy(r => r.rank).ThenBy(r => r.customer.Name, StringComparer.CurrentCultureIgnoreCase).Take(limit).Select(r => r.customer).ToList();
    }

    /// <summary>
    /// Eleven digits such as "12345678901" become "123.456.789-01" and fourteen become
    /// "12.345.678/9012-34". Text with other characters, or any other digit count, comes back
    /// trimmed but otherwise unchanged.
    /// </summary>
    public static string FormatDocument(string document) { string t = document?.Trim() ?? ""; if (!t.All(ch => char.IsAsciiDigit(ch) || ch is ' ' or '-' or '.' or '/')) return t; string d = Digits(t); return d.Length == 11 ? $"{d[..3]}.{d.Substring(3,3)}.{d.Substring(6,3)}-{d[9..]}" : d.Length == 14 ? $"{d[..2]}.{d.Substring(2,3)}.{d.Substring(5,3)}/{d.Substring(8,4)}-{d[12..]}" : t; }
    /// <summary>
    /// "11987654321" becomes "(11) 98765-4321" and ten digits become "(11) 8765-4321". Any other
    /// count returns the input trimmed.
    /// </summary>
    public static string FormatPhone(string phone) { string d = Digits(phone ?? ""); return d.Length == 11 ? $"({d[..2]}) {d.Substring(2,5)}-{d[7..]}" : d.Length == 10 ? $"({d[..2]}) {d.Substring(2,4)}-{d[6..]}" : phone?.Trim() ?? ""; }
    public static string Normalize(string value)
    {
        if (String.IsNullOrWhiteSpace(value)) return "";
        // FormD splits accented letters into a base letter and combining marks, so removing the
        // marks turns "Ação" into "acao".
        string folded = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(folded.Length); bool lastSpace = false;
        foreach (char ch in folded)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Each run of whitespace becomes one space.
            if (char.IsWhiteSpace(ch)) { if (!lastSpace && sb.Length > 0) sb.Append(' '); lastSpace = true; }
            else { sb.Append(ch); lastSpace = false; }
        }
        // FormC recomposes any sequences that remain decomposed.
        return sb.ToString().TrimEnd().Normalize(NormalizationForm.FormC);
    }
    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());
}
