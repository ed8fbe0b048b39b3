/*
 * Two checks made before fiscal emission. One asks the SEFAZ status service whether NFC-e or NF-e
 * is running. The other tests a TCP connection to the host named in PDV_SEFAZ_URL. Both turn
 * ordinary failures into result records with a detail text. An OperationCanceledException still
 * propagates once the caller's token is cancelled.
 */
using System.Diagnostics;
using System.Net.Sockets;
using FenviBex.Models;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Xml.NFe;

namespace FenviBex.Sync;

public sealed record FiscalServiceStatus(bool Available, int Code, string Message, TimeSpan Elapsed);

/// <summary>Consulta na SEFAZ o status do serviço da NFC-e ou da NF-e (NFeStatusServico4, 107 = em operação).</summary>
public static class FiscalStatusProbe
{
    /// <summary>
    /// Runs on the thread pool because Executar is synchronous; the token can only stop the work
    /// before it starts, and it tells caller cancellation apart from other errors.
    /// </summary>
    public static Task<FiscalServiceStatus> CheckAsync(TerminalSettings settings, string documentType, CancellationToken token) => Task.Run(() =>
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var configuration = FiscalConfiguration.Create(settings, documentType);
            var request = new ConsStatServ
            {
                Versao = "4.00",
                CUF = (UFBrasil)configuration.CodigoUF,
                TpAmb = configuration.TipoAmbiente
            };
            // Exactly "nfce" selects the NFC-e service; any other document type uses the NF-e one.
            Evvinor.Business.DFe.Servicos.NFe.StatusServico service = documentType == "nfce"
                ? new Evvinor.Business.DFe.Servicos.NFCe.StatusServico(request, configuration)
                : new Evvinor.Business.DFe.Servicos.NFe.StatusServico(request, configuration);
            // Must run before Executar so a stored A3 PIN is applied to the certificate first.
            FiscalA3Bridge.Route(service);
            service.Executar();
            // Available only when CStat is 107. Elapsed also includes building the configuration.
            return new FiscalServiceStatus(service.Result.CStat == 107, service.Result.CStat, service.Result.XMotivo ?? "", watch.Elapsed);
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // Any other failure gives unavailable with code 0 and a detail text.
            return new FiscalServiceStatus(false, 0, FiscalConfiguration.ErrorDetail(error), watch.Elapsed);
        }
    }, token);
}

public sealed record InternetAvailability(bool Available, string Detail);

/// <summary>Antes de emitir, confere se o servidor da SEFAZ (PDV_SEFAZ_URL) aceita conexão.</summary>
public static class InternetAvailabilityProbe
{
    public static async Task<InternetAvailability> CheckAsync(CancellationToken token)
    {
        // A missing or relative address returns unavailable without trying to connect.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("PDV_SEFAZ_URL"), UriKind.Absolute, out var address))
            return new InternetAvailability(false, "Endereço dos serviços da SEFAZ não configurado (PDV_SEFAZ_URL).");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Limits the connect to 5 seconds while still following the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var client = new TcpClient();
            await client.ConnectAsync(address.Host, address.Port, timeout.Token);
            return new InternetAvailability(true, "");
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException && !token.IsCancellationRequested)
        {
            // Socket errors and the 5-second timeout become unavailable, unless the caller's token
            // has been cancelled; other exceptions propagate.
            return new InternetAvailability(false, $"Sem conexão com {address.Host}: {error.Message}");
        }
    }
}
