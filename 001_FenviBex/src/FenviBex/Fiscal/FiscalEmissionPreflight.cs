/*
 * Collects readable problems that block a sale from fiscal emission, and can throw them as one
 * message. Check runs the emitter, certificate, numbering, recipient (NF-e only), sale and item
 * checks into one shared list. Only when that list is still empty does it try to build the
 * envelope with a throwaway document, so errors from the builder are captured as well. Ensure
 * wraps Check, and Describe turns the list into a single summary that shows at most six numbered
 * items.
 */
using FenviBex.Models;
using FenviBex.Sync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenviBex.Fiscal;

/// <summary>
/// Verifies the business/configuration invariants before a sale reaches SEFAZ so the
/// caller can block it. It does not sign or send the document.
/// </summary>
public static class FiscalEmissionPreflight
{
    public static IReadOnlyList<string> Check(TerminalSettings settings, SaleSnapshot sale, string documentType)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sale);
        var problems = new List<string>();
        // An unsupported document type returns right away with just this one problem, so none of
        // the type-specific checks run.
        if (documentType is not ("nfce" or "nfe"))
        {
            problems.Add("Selecione NFC-e ou NF-e para emitir.");
            return problems;
        }
        var nfe = documentType == "nfe";
        CheckEmitter(settings, nfe, problems);
        CheckCertificate(settings, problems);
        CheckSequence(settings, documentType, problems);
        if (nfe) CheckNfeRecipient(settings, sale, problems);
        CheckSale(sale, nfe ? "NF-e" : "NFC-e", problems);
        // Item problems are added after the general checks, so they appear later in the list and
        // may fall past the six items that Describe shows.
        problems.AddRange(FiscalSaleValidator.ItemProblems(sale, settings));

        // Building the envelope with a dry-run number validates the document
        // without consuming a fiscal number.
        if (problems.Count == 0)
        {
            // Any exception from the envelope builder except cancellation becomes a problem
            // message, and cancellation still propagates to the caller.
            try { NfceEmissionService.BuildEnvelope(settings, sale, DryRunDocument(settings, documentType), documentType, false); }
            catch (Exception error) when (error is not OperationCanceledException) { problems.Add(error.Message); }
        }
        return problems;
    }

    public static void Ensure(TerminalSettings settings, SaleSnapshot sale, string documentType)
    {
        var problems = Check(settings, sale, documentType);
        // Throws only when Check found at least one problem, using the summary that Describe
        // builds.
        if (problems.Count > 0) throw new InvalidOperationException(Describe(problems, documentType));
    }

    public static string Describe(IReadOnlyList<string> problems, string documentType)
    {
        var document = documentType == "nfe" ? "NF-e" : "NFC-e";
        if (problems.Count == 0) return "";
        if (problems.Count == 1) return $"A {document} não foi emitida: {problems[0]}";
        // With eight problems, the first six are numbered 1) to 6) and the suffix reports the
        // remaining two.
        var shown = problems.Take(6).Select((problem, index) => $"{index + 1}) {problem}");
        var suffix = problems.Count > 6 ? $" … e mais {problems.Count - 6}." : "";
        return $"A {document} não foi emitida. Corrija {problems.Count} pendências: " + string.Join(" ", shown) + suffix;
    }

    private static void CheckEmitter(TerminalSettings settings, bool nfe, ICollection<string> problems)
    {
        var company = settings.Company;
        // A null branch document is treated as empty, so it fails the CNPJ check-digit validation.
        if (!FiscalDocumentSelectionPolicy.IsValidCnpj(TerminalSettings.NormalizeDocument(settings.BranchDocument ?? "")))
            problems.Add("Emitente: CNPJ da filial inválido na configuração do PDV.");
        var missing = FiscalConfiguration.MissingEmitterFields(settings, !nfe);
        if (missing.Count > 0) problems.Add("Emitente: complete " + FiscalConfiguration.JoinMissing(missing) + " na configuração fiscal.");
        var crt = (company.Crt ?? "").Trim();
        // After trimming, CRT must be exactly one of 1 to 4, and a null value counts as empty.
        if (crt is not ("1" or "2" or "3" or "4")) problems.Add("Emitente: informe o CRT (regime tributário).");
        if (string.IsNullOrWhiteSpace(company.Street)) problems.Add("Emitente: informe o logradouro.");
        if (string.IsNullOrWhiteSpace(company.District)) problems.Add("Emitente: informe o bairro.");
        if (string.IsNullOrWhiteSpace(company.City)) problems.Add("Emitente: informe o município.");
        // Only digits are counted, so "12345-678" passes and a CEP with any other number of digits
        // fails.
        if (Digits(company.Cep).Length != 8) problems.Add("Emitente: informe o CEP com 8 dígitos.");
        if (!IsUf(company.Uf)) problems.Add("Emitente: informe uma UF válida.");
    }

    private static void CheckCertificate(TerminalSettings settings, ICollection<string> problems)
    {
        // A3 setups need a thumbprint and a PIN and skip the file check. A1 setups need a
        // certificate file that exists on disk and its password.
        if (settings.Fiscal.UsesA3)
        {
            if (string.IsNullOrWhiteSpace(settings.Fiscal.CertificateThumbprint))
                problems.Add("Certificado: selecione o certificado A3 instalado neste Windows.");
            if (string.IsNullOrWhiteSpace(settings.CertificatePassword))
                problems.Add("Certificado: informe o PIN do certificado A3.");
            return;
        }
        if (string.IsNullOrWhiteSpace(settings.Fiscal.CertificatePath) || !File.Exists(settings.Fiscal.CertificatePath))
            problems.Add("Certificado: informe um certificado A1 existente neste equipamento.");
        if (string.IsNullOrWhiteSpace(settings.CertificatePassword))
            problems.Add("Certificado: informe a senha do certificado A1.");
    }

    private static void CheckSequence(TerminalSettings settings, string documentType, ICollection<string> problems)
    {
        var sequence = settings.Fiscal.GetDocument(documentType);
        // The series must be 0–999 and the next number 1–999,999,999. Either one out of range adds
        // the same single message.
        if (sequence.Series is < 0 or > 999 || sequence.NextNumber is < 1 or > 999_999_999)
            problems.Add($"Numeração: confira a série e a próxima numeração de {sequence.Name}.");
    }

    private static void CheckNfeRecipient(TerminalSettings settings, SaleSnapshot sale, List<string> problems)
    {
        var recipient = NfeSaleValidator.RecipientProblems(sale.Customer);
        problems.AddRange(recipient.Select(x => "Destinatário: " + x));
        var customerUf = (sale.Customer?.Uf ?? "").Trim();
        // The interstate check runs only when the recipient has no other problems and both UFs
        // parse as valid. The comparison ignores case, and both sides are trimmed.
        if (recipient.Count == 0
            && IsUf(customerUf) && IsUf(settings.Company.Uf)
            && !string.Equals(customerUf, settings.Company.Uf.Trim(), StringComparison.OrdinalIgnoreCase))
            problems.Add($"Destinatário: cliente de {customerUf.ToUpperInvariant()} e emitente de {settings.Company.Uf.Trim().ToUpperInvariant()}. A NF-e interestadual ainda não é emitida pelo PDV; emita pela retaguarda.");
    }

    private static void CheckSale(SaleSnapshot sale, string label, ICollection<string> problems)
    {
        if (sale.Status == "cancelada") problems.Add("A venda está cancelada.");
        // Only items that are not cancelled count toward the minimum of one.
        if (sale.Items.Count(x => !x.Cancelled) == 0) problems.Add($"A {label} precisa de ao menos um item.");
        if (sale.Total <= 0) problems.Add($"O total da {label} deve ser maior que zero.");
        // An empty or short payment list would make an unbalanced fiscal document.
        if (sale.Payments.Count == 0 || sale.Payments.Sum(x => x.Amount) < sale.Total)
            problems.Add($"Informe as formas de pagamento da {label} até completar o total.");
    }

    private static FiscalDocument DryRunDocument(TerminalSettings settings, string documentType)
    {
        var sequence = settings.Fiscal.GetDocument(documentType);
        // The number is clamped to at least 1 even if NextNumber is zero, and the throwaway
        // document always uses normal mode and emission type 1, timestamped now.
        return new FiscalDocument
        {
            DocumentType = documentType,
            Series = sequence.Series,
            Number = Math.Max(1, sequence.NextNumber),
            NumericCode = 1,
            EmissionTime = DateTimeOffset.Now,
            EmissionMode = FiscalEmissionMode.Normal,
            EmissionType = 1
        };
    }

    /// <summary>
    /// Parses the trimmed UF case-insensitively as the library's UFBrasil enum and rejects values
    /// whose numeric value is 90 or higher.
    /// </summary>
    private static bool IsUf(string? uf)
        => Enum.TryParse<Evvinor.Business.DFe.Servicos.UFBrasil>((uf ?? "").Trim(), true, out var parsed) && (int)parsed < 90;

    /// <summary>
    /// Keeps only decimal digits, and null gives an empty string.
    /// </summary>
    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
}
