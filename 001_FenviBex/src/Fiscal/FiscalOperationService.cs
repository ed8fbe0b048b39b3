/*
 * Runs NF-e status queries, cancellations and number voiding (inutilização) through the DFe
 * library, and hands NFC-e documents to NfceFiscalOperationService. Each NF-e operation runs on
 * the thread pool through Task.Run and follows the same steps. It validates its input, builds the
 * request payload, creates the library service with FiscalConfiguration.Create(settings, "nfe")
 * and passes it to FiscalA3Bridge.Route. It then calls Executar and maps the returned status code,
 * message, protocol and raw response text into a FiscalOperationResult. Validation errors are
 * thrown as InvalidOperationException inside the task, so callers see them when they await.
 */
using FenviBex.Models;
using FenviBex.Sync;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFe;
using EvvinorEnums = Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Xml.NFe;

namespace FenviBex.Fiscal;

public static class FiscalOperationService
{
    /// <summary>
    /// The match is case-sensitive, so "NFe" or any other value throws instead of defaulting to a
    /// model.
    /// </summary>
    public static ModeloDFe DocumentModel(FiscalDocument document) =>
        document.DocumentType switch
        {
            "nfe" => ModeloDFe.NFe,
            "nfce" => ModeloDFe.NFCe,
            _ => throw new InvalidOperationException("Tipo de documento fiscal inválido.")
        };

    public static Task<FiscalOperationResult> QueryAsync(
        TerminalSettings settings,
        FiscalDocument document,
        CancellationToken token = default)
    {
        // Only the exact string "nfce" is delegated; every other DocumentType, including unknown
        // ones, takes the NF-e path.
        if (document.DocumentType == "nfce")
            return NfceFiscalOperationService.QueryAsync(settings, document, token);

        return Task.Run(() =>
        {
            // The token is only checked here and by Task.Run; once Executar starts, cancellation
            // is no longer observed.
            token.ThrowIfCancellationRequested();
            ValidateKey(document);
            var service = new ConsultaProtocolo(new ConsSitNFe
            {
                Versao = "4.00",
                TpAmb = Environment(settings),
                ChNFe = document.AccessKey
            }, FiscalConfiguration.Create(settings, "nfe"));
            FiscalA3Bridge.Route(service);
            service.Executar();
            var protocol = service.Result.ProtNFe?.InfProt;
            // A top-level CStat that the policy treats as already cancelled wins. Otherwise the
            // protocol's CStat is used, falling back to the top-level one. The message follows the
            // same choice: with no ProtNFe, protocol is null, statusCode equals Result.CStat, and
            // Result.XMotivo is used.
            var statusCode = FiscalCancellationPolicy.IsAlreadyCancelled(service.Result.CStat)
                ? service.Result.CStat : protocol?.CStat ?? service.Result.CStat;
            return new FiscalOperationResult(statusCode,
                (statusCode == service.Result.CStat ? service.Result.XMotivo : protocol?.XMotivo) ?? "Retorno sem descrição.",
                protocol?.NProt ?? "", service.RetornoWSString ?? "",
                statusCode is 100 or 150, statusCode == 217);
        }, token);
    }

    public static Task<FiscalOperationResult> CancelAsync(
        TerminalSettings settings,
        FiscalDocument document,
        string reason,
        CancellationToken token = default)
    {
        if (document.DocumentType == "nfce")
            return NfceFiscalOperationService.CancelAsync(settings, document, reason, token);

        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            ValidateKey(document);
            // Trimming happens before the inclusive 15–255 length check, so surrounding spaces
            // don't count, and the trimmed text is what gets sent as XJust.
            reason = reason.Trim();
            // This check runs after ValidateKey, so a bad access key is reported before a missing
            // protocol.
            if (string.IsNullOrWhiteSpace(document.Protocol))
                throw new InvalidOperationException("Cancelamento exige o protocolo da nota autorizada.");
            if (reason.Length is < 15 or > 255)
                throw new InvalidOperationException("A justificativa do cancelamento deve possuir entre 15 e 255 caracteres.");
            // A single timestamp feeds both the batch id and DhEvento, so the two always agree.
            var now = DateTime.Now;
            var payload = new EnvEvento
            {
                Versao = "1.00",
                IdLote = FiscalEventIdentifiers.BatchId(now),
                Evento =
            [
                new Evento
                {
                    Versao = "1.00",
                    InfEvento = new InfEvento(new DetEventoCanc
                    {
                        Versao = "1.00",
                        NProt = document.Protocol,
                        XJust = reason
                    })
                    {
                        // UfCode throws for an unknown state, and that aborts the task before
                        // anything is sent; the sequence number below is always 1.
                        COrgao = (EvvinorEnums.UFBrasil)UfCode(settings.Company.Uf),
                        ChNFe = document.AccessKey,
                        CNPJ = Digits(settings.BranchDocument),
                        DhEvento = now,
                        TpEvento = EvvinorEnums.TipoEventoNFe.Cancelamento,
                        NSeqEvento = 1,
                        VerEvento = "1.00",
                        TpAmb = Environment(settings)
                    }
                }
            ]
            };
            var service = new RecepcaoEvento(payload, FiscalConfiguration.Create(settings, "nfe"));
            FiscalA3Bridge.Route(service);
            service.Executar();
            // Only the first event return is read. If RetEvento is empty, the batch-level status
            // and message are used and the protocol is empty.
            var eventResult = service.Result.RetEvento.FirstOrDefault()?.InfEvento;
            var statusCode = eventResult?.CStat ?? service.Result.CStat;
            return new FiscalOperationResult(statusCode,
                eventResult?.XMotivo ?? service.Result.XMotivo ?? "Retorno sem descrição.",
                eventResult?.NProt ?? "", service.RetornoWSString ?? "",
                statusCode is 135 or 155, false);
        }, token);
    }

    public static Task<FiscalOperationResult> VoidNumberAsync(
        TerminalSettings settings,
        FiscalDocument document,
        string reason,
        CancellationToken token = default)
    {
        if (document.DocumentType == "nfce")
            return NfceFiscalOperationService.VoidNumberAsync(settings, document, reason, token);

        return Task.Run(() =>
        {
            // Voiding identifies the document by series and number rather than by access key, so
            // ValidateKey is not called here.
            token.ThrowIfCancellationRequested();
            reason = reason.Trim();
            if (reason.Length is < 15 or > 255)
                throw new InvalidOperationException("A justificativa da inutilização deve possuir entre 15 e 255 caracteres.");
            // The start and end numbers are both document.Number, so exactly one number is voided.
            // Ano is the two-digit year of EmissionTime, or of the current time when that is null.
            var payload = new InutNFe
            {
                Versao = "4.00",
                InfInut = new InutNFeInfInut
                {
                    Ano = (document.EmissionTime ?? DateTimeOffset.Now).ToString("yy"),
                    CNPJ = Digits(settings.BranchDocument),
                    CUF = (EvvinorEnums.UFBrasil)UfCode(settings.Company.Uf),
                    Mod = ModeloDFe.NFe,
                    NNFIni = document.Number,
                    NNFFin = document.Number,
                    Serie = document.Series,
                    TpAmb = Environment(settings),
                    XJust = reason
                }
            };
            var service = new Evvinor.Business.DFe.Servicos.NFe.Inutilizacao(
                payload, FiscalConfiguration.Create(settings, "nfe"));
            FiscalA3Bridge.Route(service);
            service.Executar();
            var result = service.Result.InfInut;
            // A missing NProt becomes an empty string before it is passed to IsVoidAuthorized,
            // which decides whether the result counts as successful.
            var protocol = result.NProt ?? "";
            return new FiscalOperationResult(result.CStat,
                result.XMotivo ?? "Retorno sem descrição.", protocol,
                service.RetornoWSString ?? "",
                FiscalCancellationPolicy.IsVoidAuthorized(result.CStat, protocol), false);
        }, token);
    }

    private static void ValidateKey(FiscalDocument document)
    {
        // Only the length is checked, so a 44-character key that contains non-digits still passes.
        if (document.AccessKey.Length != 44)
            throw new InvalidOperationException("A operação exige uma chave de acesso válida com 44 dígitos.");
    }

    /// <summary>
    /// Only the value 1 selects production; any other value, including 0, selects homologation.
    /// </summary>
    private static TipoAmbiente Environment(TerminalSettings settings) =>
        settings.Fiscal.Environment == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao;

    /// <summary>
    /// Keeps digits only, so "12.345/6-7" becomes "1234567".
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Input is trimmed and upper-cased first, so " sp" maps to 35; any unlisted abbreviation
    /// throws.
    /// </summary>
    private static int UfCode(string uf) => uf.Trim().ToUpperInvariant() switch
    {
        "AC" => 12, "AL" => 27, "AP" => 16, "AM" => 13, "BA" => 29,
        "CE" => 23, "DF" => 53, "ES" => 32, "GO" => 52, "MA" => 21,
        "MT" => 51, "MS" => 50, "MG" => 31, "PA" => 15, "PB" => 25,
        "PR" => 41, "PE" => 26, "PI" => 22, "RJ" => 33, "RN" => 24,
        "RS" => 43, "RO" => 11, "RR" => 14, "SC" => 42, "SP" => 35,
        "SE" => 28, "TO" => 17,
        _ => throw new InvalidOperationException("UF inválida.")
    };
}
