/*
 * Turns an optional sale customer into the NFC-e recipient block, returning null when there is no
 * customer or no usable document. The document decides between CPF and CNPJ, and in homologation
 * the name is replaced by a fixed text. The e-mail is kept only if it parses, and the address is
 * attached only when every required field is valid.
 */
using System.Net.Mail;
using FenviBex.Models;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Xml.NFe;

namespace FenviBex.Fiscal;

public static class NfceRecipientMapper
{
    public const string HomologationRecipientName =
        "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";

    public static Dest? Build(CustomerData? customer, bool homologation = false)
    {
        if (customer is null)
            return null;
        // The document is uppercased and only digits and letters A to Z are kept, so punctuation
        // is dropped but letters survive for the CNPJ check.
        var digits = new string((customer.Document ?? "").ToUpperInvariant()
            .Where(ch => char.IsDigit(ch) || (ch >= 'A' && ch <= 'Z')).ToArray());
        // A blank document means no identified recipient rather than an error.
        if (digits.Length == 0)
            return null;
        var cpf = digits.Length == 11 && digits.All(char.IsDigit);
        // A CPF needs 11 characters, all digits. A CNPJ needs 14 characters, and only the last two
        // must be digits, so "12ABC34501DE35" passes as a CNPJ. Anything else throws.
        var cnpj = digits.Length == 14 && digits[12..].All(char.IsDigit);
        if (!cpf && !cnpj)
            throw new InvalidOperationException("O cliente vinculado à venda não possui CPF ou CNPJ válido para a NFC-e.");
        return new Dest
        {
            CPF = cpf ? digits : null,
            CNPJ = cnpj ? digits : null,
            XNome = homologation ? HomologationRecipientName : NullIfBlank(customer.Name),
            IndIEDest = IndicadorIEDestinatario.NaoContribuinte,
            IE = null,
            Email = MailAddress.TryCreate(NullIfBlank(customer.Email), out _) ? customer.Email!.Trim() : null,
            EnderDest = BuildAddress(customer)
        };
    }

    /// <summary>
    /// Returns null, so no address is sent, when any required text field is blank, the city code is
    /// not 7 digits, the CEP is not 8 digits, or the UF does not parse as UFBrasil.
    /// </summary>
    private static EnderDest? BuildAddress(CustomerData customer)
    {
        var cityCode = Digits(customer.CityCode);
        var cep = Digits(customer.Cep);
        if (string.IsNullOrWhiteSpace(customer.Street) || string.IsNullOrWhiteSpace(customer.Number) ||
            string.IsNullOrWhiteSpace(customer.District) || string.IsNullOrWhiteSpace(customer.City) ||
            string.IsNullOrWhiteSpace(customer.Uf) || cityCode.Length != 7 || cep.Length != 8 ||
            !int.TryParse(cityCode, out var municipalityCode) ||
            !Enum.TryParse<UFBrasil>(customer.Uf.Trim(), true, out var uf))
            return null;
        return new EnderDest
        {
            XLgr = customer.Street.Trim(),
            Nro = customer.Number.Trim(),
            XCpl = NullIfBlank(customer.Complement),
            XBairro = customer.District.Trim(),
            CMun = municipalityCode,
            XMun = customer.City.Trim(),
            UF = uf,
            CEP = cep,
            CPais = 1058,
            XPais = "BRASIL",
            Fone = NullIfBlank(Digits(customer.Phone))
        };
    }

    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Trims the value and turns a blank one into null, so a phone with no digits is left out.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
