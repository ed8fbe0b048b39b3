/*
 * Checks that a sale can be sent for fiscal emission. Sale-level checks on document type, items,
 * total and payments come first, and then each item's fiscal registration data is checked against
 * the company's tax regime. ValidateForEmission stops at the first problem it finds, while
 * ItemProblems collects one message per failing item so they can all be shown together.
 */
using System.Globalization;
using FenviBex.Models;

namespace FenviBex.Sync;

public static class FiscalSaleValidator
{
    /// <summary>
    /// Throws InvalidOperationException for the first rule that fails. Items are numbered from 1 in
    /// the messages.
    /// </summary>
    public static void ValidateForEmission(SaleSnapshot sale, TerminalSettings settings, string documentType)
    {
        if (documentType is not ("nfce" or "nfe"))
            throw new InvalidOperationException("Selecione NFC-e ou NF-e para emissão fiscal.");
        if (sale.Items.Count == 0)
            throw new InvalidOperationException("A venda fiscal precisa possuir ao menos um item.");
        if (sale.Total <= 0m)
            throw new InvalidOperationException("O total da venda fiscal deve ser maior que zero.");
        // Payments that add up to more than the total are accepted; only a shortfall is rejected.
        if (sale.Payments.Count == 0 || sale.Payments.Sum(x => x.Amount) < sale.Total)
            throw new InvalidOperationException("Informe as formas de pagamento da venda fiscal.");
        for (var index = 0; index < sale.Items.Count; index++)
            ValidateItem(sale.Items[index], settings.Company.Crt, index + 1);
    }

    /// <summary>
    /// Reports only the first problem of each item, because ValidateItem throws as soon as one
    /// check fails. An item with several gaps still yields one message.
    /// </summary>
    public static IReadOnlyList<string> ItemProblems(SaleSnapshot sale, TerminalSettings settings)
    {
        var problems = new List<string>();
        for (var index = 0; index < sale.Items.Count; index++)
        {
            try { ValidateItem(sale.Items[index], settings.Company.Crt, index + 1); }
            catch (InvalidOperationException error) { problems.Add(error.Message); }
        }
        return problems;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws. Code fields are compared after
    /// stripping non-digits, so an NCM written "2202.10.00" counts as 8 digits.
    /// </summary>
    static void ValidateItem(SaleSnapshotItem item, string crt, int number)
    {
        var fiscal = item.EffectiveFiscal;
        if (string.IsNullOrWhiteSpace(fiscal.InternalCode)) throw Missing(number, item.Name, "código interno");
        if (Digits(fiscal.Ncm).Length != 8) throw Missing(number, item.Name, "NCM de 8 dígitos");
        var cfop = Digits(fiscal.Cfop);
        if (cfop.Length != 4) throw Missing(number, item.Name, "CFOP de 4 dígitos");
        var origin = fiscal.Origin.Trim();
        // Origin must be a single character from 0 to 8.
        if (origin.Length != 1 || origin[0] is < '0' or > '8') throw Missing(number, item.Name, "origem da mercadoria");
        if (string.IsNullOrWhiteSpace(fiscal.PisCst)) throw Missing(number, item.Name, "CST de PIS");
        if (string.IsNullOrWhiteSpace(fiscal.CofinsCst)) throw Missing(number, item.Name, "CST de COFINS");
        if (Digits(fiscal.IbsCbsCst).Length != 3) throw Missing(number, item.Name, "CST de IBS/CBS com 3 dígitos");
        if (Digits(fiscal.IbsCbsTaxClass).Length != 6) throw Missing(number, item.Name, "cClassTrib de IBS/CBS com 6 dígitos");
        // Each rate and reduction must parse through TryRate and fall between 0 and 100. "12,5" is
        // read as 12.5, and an empty or negative value fails.
        foreach (var (label, value, maximum) in new[] {
            ("alíquota IBS/UF", fiscal.IbsStateRate, 100.0), ("alíquota IBS/Município", fiscal.IbsCityRate, 100.0), ("alíquota CBS", fiscal.CbsFederalRate, 100.0),
            ("redução IBS/UF", fiscal.IbsStateRateReduction, 100.0), ("redução IBS/Município", fiscal.IbsCityRateReduction, 100.0), ("redução CBS", fiscal.CbsRateReduction, 100.0)
        })
            if (!TryRate(value, out var rate) || rate < 0 || rate > maximum)
                throw Missing(number, item.Name, label + " válida");
        // When the CRT is 1 or 4 a CSOSN is required, and CSOSN 102 and 500 are tied to specific
        // CFOPs. Other CRTs need only an ICMS CST.
        if (IsSimples(crt))
        {
            var csosn = fiscal.IcmsCsosn.Trim();
            if (string.IsNullOrWhiteSpace(csosn)) throw Missing(number, item.Name, "CSOSN para o Simples Nacional");
            if (csosn == "102" && cfop != "5102") throw new InvalidOperationException($"Item {number} ({item.Name}) com CSOSN 102 deve usar CFOP 5102.");
            if (csosn == "500" && cfop != "5405") throw new InvalidOperationException($"Item {number} ({item.Name}) com CSOSN 500 deve usar CFOP 5405.");
            if (csosn == "500" && Digits(fiscal.Cest).Length != 7) throw Missing(number, item.Name, "CEST de 7 dígitos para CSOSN 500");
        }
        else if (string.IsNullOrWhiteSpace(fiscal.IcmsCst))
        {
            throw Missing(number, item.Name, "CST de ICMS para o regime normal");
        }
    }

    static bool IsSimples(string crt) => crt.Trim() is "1" or "4";
    /// <summary>
    /// Accepts a comma decimal by turning it into a point. Thousands separators are not allowed, so
    /// "1.000,5" becomes "1.000.5" and fails to parse.
    /// </summary>
    static bool TryRate(string value, out double result) => double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
    static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
    static InvalidOperationException Missing(int item, string name, string field) => new($"Item {item} ({name}) sem {field}. Corrija o cadastro fiscal no retaguarda e sincronize antes de emitir.");
}
