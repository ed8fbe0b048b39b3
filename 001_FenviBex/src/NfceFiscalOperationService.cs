/*
 * Runs NFC-e web-service operations: a status check, a protocol query, a cancellation event and
 * the voiding of a number. Each public method builds its request from the terminal settings and
 * the stored document, creates a configuration with FiscalConfiguration.Create(settings, "nfce"),
 * passes the service to FiscalA3Bridge.Route and then calls the blocking Executar inside Task.Run.
 * The token is checked only before the work starts, so a request that has been sent runs to
 * completion. The query, cancel and void methods reduce the response to a FiscalOperationResult
 * whose Authorized flag depends on that operation's status codes.
 */
using FenviBex.Models;
using FenviBex.Sync;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFCe;
using Evvinor.Business.DFe.Xml.NFe;

namespace FenviBex.Fiscal;

public static class NfceFiscalOperationService
{
    public static Task<bool> IsServiceAvailableAsync(TerminalSettings settings, CancellationToken token = default) =>
        Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            // ThrowIfCancellationRequested sits outside the try, so cancellation still propagates,
            // while any other failure, including an unknown UF, becomes false.
            try
            {
                var service = new StatusServico(new ConsStatServ { Versao = "4.00", CUF = (UFBrasil)UfCode(settings.Company.Uf), TpAmb = Environment(settings) }, FiscalConfiguration.Create(settings, "nfce"));
                FiscalA3Bridge.Route(service);
                service.Executar();
                // Only status 107 counts as available; any other code returns false.
                return service.Result.CStat == 107;
            }
            catch { return false; }
        }, token);

    public static Task<FiscalOperationResult> QueryAsync(TerminalSettings settings, FiscalDocument document,
        CancellationToken token = default) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        // The key length is checked before any request, so a missing or short key fails locally.
        if (document.AccessKey.Length != 44)
            throw new InvalidOperationException("A consulta exige uma chave de acesso válida com 44 dígitos.");
        var environment = Environment(settings);
        var configuration = FiscalConfiguration.Create(settings, "nfce");
        var query = new ConsultaProtocolo(new ConsSitNFe { Versao = "4.00", TpAmb = environment, ChNFe = document.AccessKey }, configuration);
        FiscalA3Bridge.Route(query);
        query.Executar();
        var result = query.Result;
        var protocol = result.ProtNFe?.InfProt;
        // Nota cancelada volta como 101/151 com o protocolo da autorização original.
        var code = FiscalCancellationPolicy.IsAlreadyCancelled(result.CStat) ? result.CStat : protocol?.CStat ?? result.CStat;
        // The message follows the chosen code: when the code equals the batch status, the batch
        // XMotivo is used, otherwise the protocol's. For example, batch 104 with protocol 100
        // yields code 100 and the protocol message.
        var message = code == result.CStat ? result.XMotivo ?? "Retorno sem descrição." : protocol?.XMotivo ?? "Retorno sem descrição.";
        // Protocol and raw XML fall back to empty strings; Authorized is set only for 100 or 150,
        // and ConfirmedMissing only for 217.
        return new FiscalOperationResult(code, message, protocol?.NProt ?? "", query.RetornoWSString ?? "",
            Authorized: code is 100 or 150, ConfirmedMissing: code == 217);
    }, token);

    public static Task<FiscalOperationResult> CancelAsync(TerminalSettings settings, FiscalDocument document,
        string reason, CancellationToken token = default) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        // The reason is trimmed before its length is checked, so surrounding spaces do not count
        // toward the 15 to 255 limit.
        reason = reason.Trim();
        if (document.AccessKey.Length != 44 || string.IsNullOrWhiteSpace(document.Protocol))
            throw new InvalidOperationException("Cancelamento exige chave e protocolo da nota autorizada.");
        if (reason.Length is < 15 or > 255)
            throw new InvalidOperationException("A justificativa do cancelamento deve possuir entre 15 e 255 caracteres.");
        var now = DateTime.Now;
        // The envelope carries one cancellation event for the stored protocol, with sequence
        // number 1 and the branch document stripped to digits. The same local time is used for the
        // batch id and for the event time.
        var envelope = new EnvEvento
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
                        COrgao = (UFBrasil)UfCode(settings.Company.Uf),
                        ChNFe = document.AccessKey,
                        CNPJ = Digits(settings.BranchDocument),
                        DhEvento = now,
                        TpEvento = TipoEventoNFe.Cancelamento,
                        NSeqEvento = 1,
                        VerEvento = "1.00",
                        TpAmb = Environment(settings)
                    }
                }
            ]
        };
        var service = new RecepcaoEvento(envelope, FiscalConfiguration.Create(settings, "nfce"));
        FiscalA3Bridge.Route(service);
        service.Executar();
        // The first per-event return is preferred; when none comes back, the code and message fall
        // back to the batch-level status. Only 135 or 155 mark the cancellation as authorized.
        var result = service.Result.RetEvento?.FirstOrDefault()?.InfEvento;
        var code = result?.CStat ?? service.Result.CStat;
        var message = result?.XMotivo ?? service.Result.XMotivo ?? "Retorno sem descrição.";
        return new FiscalOperationResult(code, message, result?.NProt ?? "", service.RetornoWSString ?? "",
            Authorized: code is 135 or 155);
    }, token);

    public static Task<FiscalOperationResult> VoidNumberAsync(TerminalSettings settings, FiscalDocument document,
        string reason, CancellationToken token = default) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        reason = reason.Trim();
        if (reason.Length is < 15 or > 255)
            throw new InvalidOperationException("A justificativa da inutilização deve possuir entre 15 e 255 caracteres.");
        // Start and end are both the document number, so only that one number is voided. The year
        // is the two-digit year of the emission time, or of the current time when the document has
        // none.
        var envelope = new InutNFe
        {
            Versao = "4.00",
            InfInut = new InutNFeInfInut
            {
                Ano = (document.EmissionTime ?? DateTimeOffset.Now).ToString("yy"),
                CNPJ = Digits(settings.BranchDocument),
                CUF = (UFBrasil)UfCode(settings.Company.Uf),
                Mod = ModeloDFe.NFCe,
                NNFIni = document.Number,
                NNFFin = document.Number,
                Serie = document.Series,
                TpAmb = Environment(settings),
                XJust = reason
            }
        };
        var service = new Inutilizacao(envelope, FiscalConfiguration.Create(settings, "nfce"));
        FiscalA3Bridge.Route(service);
        service.Executar();
        var result = service.Result.InfInut;
        var code = result.CStat;
        var message = result.XMotivo ?? "Retorno sem descrição.";
        var protocol = result.NProt ?? "";
        // FiscalCancellationPolicy decides from both the code and the returned protocol whether
        // the voiding counts as authorized.
        return new FiscalOperationResult(code, message, protocol, service.RetornoWSString ?? "",
            Authorized: FiscalCancellationPolicy.IsVoidAuthorized(code, protocol));
    }, token);

    /// <summary>
    /// Only the setting value 1 selects production; any other value, including 0, selects
    /// homologation.
    /// </summary>
    private static TipoAmbiente Environment(TerminalSettings settings) =>
        settings.Fiscal.Environment == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao;

    /// <summary>
    /// Keeps only digit characters, e.g. "12.345/6-7" becomes "1234567".
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Maps a state abbreviation to the numeric code in the table, after trimming and ignoring
    /// case, e.g. " sp " gives 35. Any value not listed throws.
    /// </summary>
    private static int UfCode(string uf) => uf.Trim().ToUpperInvariant() switch
    {
        "AC" => 12, "AL" => 27, "AP" => 16, "AM" => 13, "BA" => 29, "CE" => 23, "DF" => 53,
        "ES" => 32, "GO" => 52, "MA" => 21, "MT" => 51, "MS" => 50, "MG" => 31, "PA" => 15,
        "PB" => 25, "PR" => 41, "PE" => 26, "PI" => 22, "RJ" => 33, "RN" => 24, "RS" => 43,
        "RO" => 11, "RR" => 14, "SC" => 42, "SP" => 35, "SE" => 28, "TO" => 17,
        _ => throw new InvalidOperationException("UF inválida.")
    };
}
