using Evvinor.Business.DFe.Security;
using Evvinor.Business.DFe.Servicos;

namespace FenviBex.Sync;

/// <summary>
/// Guarda o PIN do token A3 do certificado preparado por <see cref="FiscalConfiguration"/> e o entrega de novo
/// ao token antes de cada chamada à SEFAZ, para que a sessão vencida do PIN ainda assine o TLS. O A1 passa direto.
/// </summary>
public static class FiscalA3Bridge
{
    /// <summary>
    /// Keyed by certificate thumbprint, ignoring case. Access is locked because preparation and
    /// service calls may run on different threads.
    /// </summary>
    private static readonly Dictionary<string, string> Pins = new(StringComparer.OrdinalIgnoreCase);

    public static void Prepare(Configuracao configuration, string thumbprint, string pin)
    {
        // Preparing the same certificate again replaces its PIN.
        lock (Pins) Pins[thumbprint] = pin;
    }

    public static void Route(ServicoBase service)
    {
        // Without a certificate or without a stored PIN the service is left untouched, which is
        // how A1 certificates pass through.
        if (service.Configuracao.CertificadoDigital is not { } certificate) return;
        string? pin;
        lock (Pins) Pins.TryGetValue(certificate.Thumbprint, out pin);
        if (pin is not null) ClsX509Certificate2Extension.SetPinPrivateKey(certificate, pin);
    }

    public static void Stop()
    {
        lock (Pins) Pins.Clear();
    }
}
