using FenviBex.Models;
using System.Globalization;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Xml.NFe;

namespace FenviBex.Fiscal;

/// <summary>
/// Converte o cliente local no grupo <c>dest</c> do layout NF-e 4.00 sem depender da UI.
/// </summary>
public static class NfeRecipientMapper
{
    public static Dest Map(CustomerData customer, bool homologation = false)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var indicadorIe = customer.IndIEDest?.Trim() switch
        {
            "1" => IndicadorIEDestinatario.ContribuinteICMS,
            "2" => IndicadorIEDestinatario.ContribuinteIsento,
            _ => IndicadorIEDestinatario.NaoContribuinte
        };
        return new Dest
        {
            CNPJ = NormalizeCnpj(customer.Document),
            // Em homologação o nome do destinatário é substituído pelo texto padrão sem valor fiscal.
            XNome = homologation
                ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
                : customer.Name.Trim(),
            IndIEDest = indicadorIe,
            IE = indicadorIe == IndicadorIEDestinatario.ContribuinteICMS ? Digits(customer.Ie) : null,
            Email = NullIfBlank(customer.Email),
            EnderDest = new EnderDest
            {
                XLgr = customer.Street.Trim(),
                Nro = customer.Number.Trim(),
                XCpl = NullIfBlank(customer.Complement),
                XBairro = customer.District.Trim(),
                CMun = int.Parse(Digits(customer.CityCode), CultureInfo.InvariantCulture),
                XMun = customer.City.Trim(),
                UF = Enum.Parse<UFBrasil>(customer.Uf.Trim(), true),
                CEP = Digits(customer.Cep),
                CPais = 1058,
                XPais = "BRASIL",
                Fone = NormalizePhone(customer.Phone)
            }
        };
    }

    internal static string NormalizeCnpj(string? value) => new(
        (value ?? "").ToUpperInvariant().Where(ch => char.IsDigit(ch) || ch is >= 'A' and <= 'Z').Take(14).ToArray());
    internal static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Seleciona o telefone principal do destinatário antes de gravar os dígitos no XML.
    /// Múltiplos telefones podem estar separados por <c>/</c>, <c>;</c>, <c>|</c> ou <c>,</c>.
    /// </summary>
    internal static string? NormalizePhone(string? value)
    {
        // Quando o contato tem mais de um número, emitimos o primeiro celular/telefone válido.
        var candidates = (value ?? "").Split(['/', ';', '|', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var candidate in candidates)
        {
            var digits = Digits(candidate);
            if (digits.Length is >= 6 and <= 14) return digits;
        }

        var all = Digits(value);
        // Sem fragmento válido, descarta o telefone em vez de gerar uma composição FONE inválida.
        return all.Length is >= 6 and <= 14 ? all : null;
    }
    // Campos livres só aparecem no XML quando foram preenchidos pelo operador.
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
