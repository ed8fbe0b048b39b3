using Evvinor.Business.DFe.Security;
using Evvinor.Business.DFe.Servicos;

namespace FenviBex.Sync;

/// <summary>
/// Keeps the A3 token's PIN for the certificate prepared by <see cref="FiscalConfiguration"/> and hands it to the
/// token again before each SEFAZ call, so a token whose PIN session expired still signs the TLS handshake.
/// A1 configurations pass through untouched.
/// </summary>
public static class FiscalA3Bridge
{
    private static readonly Dictionary<string, string> Pins = new(StringComparer.OrdinalIgnoreCase);

    public static void Prepare(Configuracao configuration, string thumbprint, string pin)
    {
        lock (Pins) Pins[thumbprint] = pin;
    }

    public static void Route(ServicoBase service)
    {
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
