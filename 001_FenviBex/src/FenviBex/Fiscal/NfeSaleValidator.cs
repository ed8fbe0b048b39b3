/*
 * Checks a sale before NF-e model 55 transmission. Validate requires the nfe document type, then
 * runs the recipient checks and throws only the first problem found, then requires items and a
 * positive total. RecipientProblems collects every recipient issue as messages for display. It
 * uses the mapper's digit extraction, so its checks see the same values NfeRecipientMapper later
 * writes.
 */
using FenviBex.Models;

namespace FenviBex.Fiscal;

/// <summary>
/// Validações específicas de NF-e modelo 55 aplicadas antes da transmissão SEFAZ.
/// </summary>
public static class NfeSaleValidator
{
    public static void Validate(TerminalSettings settings, SaleSnapshot sale)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sale);
        if (sale.DocumentType != "nfe")
            throw new InvalidOperationException("O documento selecionado não é uma NF-e modelo 55.");

        // Recipient checks run before the item check, so a sale with both a bad customer and no
        // items reports the customer message.
        var problems = RecipientProblems(sale.Customer);
        if (problems.Count > 0)
            throw new InvalidOperationException(problems[0]);

        if (sale.Items.Count == 0 || sale.Total <= 0)
            throw new InvalidOperationException("A NF-e deve possuir itens e total positivo.");
    }

    /// <summary>
    /// Returns an empty list when the customer is complete; a null customer yields only the message
    /// asking to link a customer.
    /// </summary>
    public static IReadOnlyList<string> RecipientProblems(CustomerData? customer)
    {
        var problems = new List<string>();
        if (customer is null)
            problems.Add("Vincule um cliente com CNPJ para emitir a NF-e.");
        else
        {
            if (!FiscalDocumentSelectionPolicy.IsCompanyCustomer(customer))
                problems.Add("O cliente não possui CNPJ válido para emissão da NF-e.");
            if ((customer.Name ?? "").Trim().Length < 2)
                problems.Add("Informe a Razão Social do destinatário.");
            // Only contributors (indicator 1) need an IE, matching the mapper, which writes IE
            // only for that indicator.
            if (customer.IndIEDest == "1" && string.IsNullOrWhiteSpace(customer.Ie))
                problems.Add("Informe a Inscrição Estadual do destinatário contribuinte.");
            // Both a blank and an unknown indicator add this message; 9, like any value other than
            // 1 or 2, maps to non-contributor in NfeRecipientMapper.
            if (customer.IndIEDest is not ("1" or "2" or "9"))
                problems.Add("Informe o indicador de Inscrição Estadual do destinatário.");
            if (string.IsNullOrWhiteSpace(customer.Street))
                problems.Add("Informe o logradouro do destinatário.");
            if (string.IsNullOrWhiteSpace(customer.Number))
                problems.Add("Informe o número do endereço do destinatário.");
            if (string.IsNullOrWhiteSpace(customer.District))
                problems.Add("Informe o bairro do destinatário.");
            if (string.IsNullOrWhiteSpace(customer.City))
                problems.Add("Informe o município do destinatário.");
            // Only digits count, so 35.503-08 gives 3550308, seven digits, and passes; the mapper
            // parses that same digit string as the municipality code.
            if (NfeRecipientMapper.Digits(customer.CityCode).Length != 7)
                problems.Add("Informe o código IBGE do município com 7 dígitos.");
            if (NfeRecipientMapper.Digits(customer.Cep).Length != 8)
                problems.Add("Informe o CEP do destinatário com 8 dígitos.");
            // Trimmed and case-insensitive like the mapper's Enum.Parse, so sp and SP both pass
            // here and map later.
            if (!Enum.TryParse<Evvinor.Business.DFe.Servicos.UFBrasil>(customer.Uf?.Trim(), true, out _))
                problems.Add("Informe uma UF válida para o destinatário.");
            // Email is optional; only a filled value must parse as an address.
            if (!string.IsNullOrWhiteSpace(customer.Email) && !System.Net.Mail.MailAddress.TryCreate(customer.Email, out _))
                problems.Add("Informe um e-mail válido para o destinatário.");
        }
        return problems;
    }
}
