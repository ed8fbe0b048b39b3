/*
 * Builds the fiscal-library configuration that NFC-e and NF-e emission use, from the terminal's
 * saved settings, with either an A1 certificate file or an A3 certificate held in the Windows
 * store. Create checks the document type, the certificate inputs and the emitter fields, and only
 * then builds the configuration; A3 requests go through CreateA3, which loads the certificate
 * through a cache guarded by one lock. ResetA3Cache clears that cache and stops the A3 bridge.
 * ValidateA3 calls it first, so the token is opened again with the current PIN. The remaining
 * helpers list store certificates, test a saved certificate, report missing emitter data and
 * flatten exception chains into messages.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FenviBex.Models;
using Evvinor.Business.DFe.Servicos;

namespace FenviBex.Sync;

public static class FiscalConfiguration
{
    /// <summary>
    /// Lock object that makes every read and write of cachedA3 and cachedA3Key happen as one unit,
    /// so a certificate is never paired with the wrong key.
    /// </summary>
    private static readonly object A3Sync = new();
    /// <summary>
    /// Trimmed thumbprint joined by "|" to the SHA-256 hex of the PIN that opened cachedA3. It is
    /// empty whenever nothing is cached.
    /// </summary>
    private static string cachedA3Key = "";
    /// <summary>
    /// Lower limit for the web-service connect timeout on A3 requests: a configured 5000 ms becomes
    /// 8000, while 12000 stays 12000.
    /// </summary>
    private const int A3MinimumTimeoutMilliseconds = 8_000;
    private static X509Certificate2? cachedA3;

    /// <summary>
    /// Fills a blank XML folder with LocalPaths.Data/xml-fiscal, turns the value into an absolute
    /// path, creates the directory and writes the normalised path back, so later code always gets
    /// an existing absolute folder.
    /// </summary>
    public static void PrepareXmlFolder(TerminalSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Fiscal.XmlFolder))
            settings.Fiscal.XmlFolder = Path.Combine(LocalPaths.Data, "xml-fiscal");
        var folder = Path.GetFullPath(settings.Fiscal.XmlFolder.Trim());
        Directory.CreateDirectory(folder);
        settings.Fiscal.XmlFolder = folder;
    }

    /// <summary>
    /// Builds an A1 configuration after checking, in this order, that the certificate file exists,
    /// that a password is set and that the emitter fields are complete. The first failed check
    /// throws an InvalidOperationException with a user-facing message. A3 settings are passed on to
    /// CreateA3 after only the document-type check.
    /// </summary>
    public static Configuracao Create(TerminalSettings settings, string documentType)
    {
        if (documentType != "nfce" && documentType != "nfe")
            throw new InvalidOperationException("Tipo de documento fiscal inválido.");
        if (settings.Fiscal.UsesA3)
            return CreateA3(settings, documentType);
        if (string.IsNullOrWhiteSpace(settings.Fiscal.CertificatePath) || !File.Exists(settings.Fiscal.CertificatePath))
            throw new InvalidOperationException("Informe um certificado A1 existente neste equipamento.");
        if (string.IsNullOrWhiteSpace(settings.CertificatePassword))
            throw new InvalidOperationException("Informe a senha do certificado A1.");
        var missing = MissingEmitterFields(settings, documentType == "nfce");
        if (missing.Count > 0)
            throw new InvalidOperationException("Complete " + JoinMissing(missing) + ".");
        // For nfce, MissingEmitterFields has already rejected a CSC ID that is not a positive
        // integer, so int.Parse receives a valid number here. NF-e uses 0 and an empty CSC.
        var cscId = documentType == "nfce" ? int.Parse(settings.Fiscal.CscId.Trim()) : 0;
        return new Configuracao
        {
            TipoDFe = documentType == "nfce" ? TipoDFe.NFCe : TipoDFe.NFe,
            TipoAmbiente = settings.Fiscal.Environment == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao,
            CodigoUF = UfCode(settings.Company.Uf),
            CertificadoArquivo = settings.Fiscal.CertificatePath,
            CertificadoSenha = settings.CertificatePassword,
            CSC = documentType == "nfce" ? settings.Csc : "",
            CSCIDToken = documentType == "nfce" ? cscId : 0,
            TimeOutWebServiceConnect = settings.Fiscal.ResponseTimeoutMilliseconds
        };
    }

    /// <summary>
    /// Same checks as the A1 path, except that it requires Windows, a selected thumbprint and a PIN
    /// instead of a file and password. The certificate object comes from LoadA3 and is set directly
    /// rather than as a path. The finished configuration, the thumbprint and the PIN are passed to
    /// FiscalA3Bridge.Prepare before it is returned.
    /// </summary>
    static Configuracao CreateA3(TerminalSettings settings, string documentType)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Certificado A3 só é aceito no PDV Windows. Neste equipamento use o certificado A1.");
        if (string.IsNullOrWhiteSpace(settings.Fiscal.CertificateThumbprint))
            throw new InvalidOperationException("Selecione o certificado A3 instalado neste Windows.");
        if (string.IsNullOrWhiteSpace(settings.CertificatePassword))
            throw new InvalidOperationException("Informe o PIN do certificado A3.");
        var missing = MissingEmitterFields(settings, documentType == "nfce");
        if (missing.Count > 0)
            throw new InvalidOperationException("Complete " + JoinMissing(missing) + ".");
        var cscId = documentType == "nfce" ? int.Parse(settings.Fiscal.CscId.Trim()) : 0;
        var configuration = new Configuracao
        {
            TipoDFe = documentType == "nfce" ? TipoDFe.NFCe : TipoDFe.NFe,
            TipoAmbiente = settings.Fiscal.Environment == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao,
            CodigoUF = UfCode(settings.Company.Uf),
            CertificadoDigital = LoadA3(settings),
            CSC = documentType == "nfce" ? settings.Csc : "",
            CSCIDToken = documentType == "nfce" ? cscId : 0,
            TimeOutWebServiceConnect = Math.Max(settings.Fiscal.ResponseTimeoutMilliseconds, A3MinimumTimeoutMilliseconds)
        };
        FiscalA3Bridge.Prepare(configuration, settings.Fiscal.CertificateThumbprint.Trim(), settings.CertificatePassword);
        return configuration;
    }

    /// <summary>
    /// Walks the InnerException chain and keeps each non-blank trimmed message once, stopping after
    /// five kept messages. For example, outer "Falha" with inner "Falha" and inner "PIN" gives
    /// "Falha -&gt; PIN".
    /// </summary>
    public static string ErrorDetail(Exception exception)
    {
        var messages = new List<string>();
        for (Exception? current = exception; current is not null && messages.Count < 5; current = current.InnerException)
            if (!string.IsNullOrWhiteSpace(current.Message) && !messages.Contains(current.Message.Trim()))
                messages.Add(current.Message.Trim());
        return string.Join(" -> ", messages);
    }

    /// <summary>
    /// The bridge is stopped after the lock is released, so Stop never runs while A3Sync is held.
    /// </summary>
    public static void ResetA3Cache()
    {
        lock (A3Sync)
        {
            cachedA3 = null;
            cachedA3Key = "";
        }
        FiscalA3Bridge.Stop();
    }

    /// <summary>
    /// The cache key holds a hash of the PIN rather than the PIN itself. Changing either the
    /// thumbprint or the PIN produces a new key, and the token is opened again.
    /// </summary>
    static X509Certificate2 LoadA3(TerminalSettings settings)
    {
        var pinHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(settings.CertificatePassword)));
        var key = settings.Fiscal.CertificateThumbprint.Trim() + "|" + pinHash;
        lock (A3Sync)
        {
            // A cached certificate is reused only when its key matches and its handle is still
            // non-zero. Otherwise OpenA3 runs while the lock is held, so concurrent callers open
            // the token only once.
            if (cachedA3 is not null && cachedA3Key == key && cachedA3.Handle != IntPtr.Zero)
                return cachedA3;
            var certificate = OpenA3(settings);
            cachedA3 = certificate;
            cachedA3Key = key;
            return certificate;
        }
    }

    /// <summary>
    /// Looks in the personal store of CurrentUser first and then LocalMachine. The first location
    /// holding the thumbprint decides the result, and a private key that cannot be reached, an
    /// expired certificate or a rejected PIN throws instead of moving on to the next location.
    /// </summary>
    static X509Certificate2 OpenA3(TerminalSettings settings)
    {
        var thumbprint = settings.Fiscal.CertificateThumbprint.Trim();
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            X509Certificate2Collection found;
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            }
            catch (CryptographicException)
            {
                // With OpenExistingOnly, a store that does not exist raises
                // CryptographicException, so that location is skipped.
                continue;
            }
            if (found.Count == 0) continue;
            var certificate = found[0];
            // Only the first match is returned. Any other matching certificates are disposed here.
            for (var index = 1; index < found.Count; index++) found[index].Dispose();
            if (!certificate.HasPrivateKey)
                throw new InvalidOperationException("O certificado A3 selecionado não tem chave privada acessível. Confira se o token/cartão está conectado e o driver instalado.");
            if (certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
                throw new InvalidOperationException("O certificado A3 está vencido.");
            try
            {
                // Sets the PIN on the certificate's private key through the fiscal library. Any
                // failure is rethrown as an InvalidOperationException that keeps the library's
                // message and the original exception.
                Evvinor.Business.DFe.Security.ClsX509Certificate2Extension.SetPinPrivateKey(certificate, settings.CertificatePassword);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Não foi possível liberar o certificado A3 com o PIN informado. Confira o token/cartão e o PIN. " + exception.Message, exception);
            }
            return certificate;
        }
        throw new InvalidOperationException("Certificado A3 não encontrado neste Windows. Conecte o token/cartão e confira se ele aparece em Certificados - Usuário atual > Pessoal.");
    }

    /// <summary>
    /// One row of the A3 picker. Description leaves out the date when NotAfter is
    /// DateTime.MinValue.
    /// </summary>
    public sealed record StoreCertificate(string Thumbprint, string Subject, string Issuer, DateTime NotAfter)
    {
        public string Description => NotAfter == DateTime.MinValue
            ? Subject
            : Subject + " | válido até " + NotAfter.ToString("dd/MM/yyyy");
    }

    /// <summary>
    /// Returns an empty list outside Windows and reads only the CurrentUser personal store. Each
    /// certificate is disposed after its fields are copied out.
    /// </summary>
    public static IReadOnlyList<StoreCertificate> ListStoreCertificates()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<StoreCertificate>();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var result = new List<StoreCertificate>();
        foreach (var certificate in store.Certificates)
        using (certificate)
        {
            if (!certificate.HasPrivateKey) continue;
            // Skips certificates without a private key and those outside their validity window,
            // both checked in UTC.
            if (certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow) continue;
            result.Add(new StoreCertificate(
                certificate.Thumbprint.ToUpperInvariant(),
                certificate.GetNameInfo(X509NameType.SimpleName, false),
                certificate.GetNameInfo(X509NameType.SimpleName, true),
                certificate.NotAfter));
        }
        // Sorted by subject, and by latest expiry first among certificates with the same subject.
        return result.OrderBy(x => x.Subject).ThenByDescending(x => x.NotAfter).ToList();
    }

    /// <summary>
    /// Despite the name, this also handles A3 settings by passing them to ValidateA3. For A1 it
    /// first runs Create for nfce, so incomplete settings throw before the PKCS#12 file is opened.
    /// </summary>
    public static string ValidateA1(TerminalSettings settings)
    {
        if (settings.Fiscal.UsesA3) return ValidateA3(settings);
        Create(settings, "nfce");
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(settings.Fiscal.CertificatePath, settings.CertificatePassword);
        if (!certificate.HasPrivateKey) throw new InvalidOperationException("O certificado A1 não possui chave privada.");
        if (certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow) throw new InvalidOperationException("O certificado A1 está vencido.");
        return "Certificado A1 válido até " + certificate.NotAfter.ToString("dd/MM/yyyy") + ". Configuração NFC-e pronta para homologação.";
    }

    /// <summary>
    /// Proves the token and PIN work by signing a small fixed XML document with the certificate
    /// that Create loaded. The check fails when signing throws or when no Signature element appears
    /// in the result.
    /// </summary>
    static string ValidateA3(TerminalSettings settings)
    {
        // Clears the cache so that Create opens the token again with the PIN that is stored now.
        ResetA3Cache();
        var configured = Create(settings, "nfce");
        var certificate = configured.CertificadoDigital!;
        var test = new System.Xml.XmlDocument();
        test.LoadXml("<teste><infTeste Id=\"PDV1\">PDVControl</infTeste></teste>");
        try
        {
            Evvinor.Business.DFe.Security.AssinaturaDigital.Assinar(
                test, "teste", "infTeste", certificate,
                Evvinor.Business.DFe.Security.AlgorithmType.Sha1, true, "Id", false, false);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("O token/cartão não assinou com o PIN informado: " + exception.Message, exception);
        }
        if (test.GetElementsByTagName("Signature").Count == 0)
            throw new InvalidOperationException("O certificado A3 não gerou a assinatura de teste.");
        return "Certificado A3 válido até " + certificate.NotAfter.ToString("dd/MM/yyyy") + " e assinatura de teste concluída com o PIN gravado. Configuração NFC-e pronta para homologação.";
    }

    /// <summary>
    /// Returns user-facing labels for every gap it finds instead of stopping at the first. A city
    /// code counts only when it is exactly 7 ASCII digits after trimming, and a null value is
    /// treated as empty. CSC checks run only when includeCsc is true.
    /// </summary>
    public static IReadOnlyList<string> MissingEmitterFields(TerminalSettings settings, bool includeCsc = true)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.Company.LegalName)) missing.Add("razão social");
        if (string.IsNullOrWhiteSpace(settings.Company.StateRegistration)) missing.Add("inscrição estadual");
        var city = settings.Company.CityCode?.Trim() ?? "";
        if (city.Length != 7 || !city.All(char.IsAsciiDigit)) missing.Add("código IBGE (7 dígitos)");
        if (includeCsc)
        {
            if (!int.TryParse(settings.Fiscal.CscId?.Trim(), out var cscId) || cscId <= 0) missing.Add("ID do CSC");
            if (string.IsNullOrWhiteSpace(settings.Csc)) missing.Add("código CSC da NFC-e");
        }
        return missing;
    }

    /// <summary>
    /// Joins labels in Portuguese style: ["a"] gives "a", and ["a","b","c"] gives "a, b e c".
    /// Callers here call it only when the list is non-empty.
    /// </summary>
    public static string JoinMissing(IReadOnlyList<string> items) =>
        items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " e " + items[^1];

    /// <summary>
    /// Maps the emitter's UF abbreviation, after trimming and upper-casing, to the numeric code
    /// that CodigoUF takes. A blank or unknown UF throws.
    /// </summary>
    static int UfCode(string uf) => uf.Trim().ToUpperInvariant() switch
    {
        "AC" => 12, "AL" => 27, "AP" => 16, "AM" => 13, "BA" => 29, "CE" => 23, "DF" => 53,
        "ES" => 32, "GO" => 52, "MA" => 21, "MT" => 51, "MS" => 50, "MG" => 31, "PA" => 15,
        "PB" => 25, "PR" => 41, "PE" => 26, "PI" => 22, "RJ" => 33, "RN" => 24, "RS" => 43,
        "RO" => 11, "RR" => 14, "SC" => 42, "SP" => 35, "SE" => 28, "TO" => 17,
        _ => throw new InvalidOperationException("Informe a UF do emitente.")
    };
}
