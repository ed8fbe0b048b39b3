/*
 * Signs, transmits and files NF-e documents, changing the given FiscalDocument in place and
 * returning it. Validate builds the configuration and the envelope only for their exceptions, so
 * bad input fails before anything is signed. PrepareSignedXml stores the signed XML under
 * "pendentes". Transmit sends that saved file, rebuilding it when it is missing, and files the
 * result under "processadas" or "rejeitadas".
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using FenviBex.Models;
using FenviBex.Sync;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFe;
using Evvinor.Business.DFe.Xml;

namespace FenviBex.Fiscal;

public static class NfeEmissionService
{
    public static void Validate(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document)
    {
        NfeSaleValidator.Validate(settings, sale);
        if (document.DocumentType != "nfe")
            throw new InvalidOperationException("A tentativa fiscal não pertence a uma NF-e.");
        if (document.EmissionType != (int)TipoEmissao.Normal)
            throw new InvalidOperationException("A NF-e não permite contingência off-line neste PDV.");
        FiscalConfiguration.PrepareXmlFolder(settings);
        FiscalConfiguration.Create(settings, "nfe");
        // The envelope builder is shared with NfceEmissionService, and its result is discarded
        // here.
        NfceEmissionService.BuildEnvelope(settings, sale, document, "nfe", false);
    }

    public static FiscalDocument PrepareSignedXml(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document)
    {
        Validate(settings, sale, document);
        // The Autorizacao is built without calling Executar, which yields the signed content
        // without transmitting it.
        var service = new Autorizacao(NfceEmissionService.BuildEnvelope(settings, sale, document, "nfe", false),
            FiscalConfiguration.Create(settings, "nfe"));
        var signedXml = service.ConteudoXMLAssinado?.OuterXml ?? "";
        if (string.IsNullOrWhiteSpace(signedXml))
            throw new InvalidOperationException("A DLL fiscal não disponibilizou o XML assinado antes da transmissão.");
        // The batch id is the number zero-padded to 15 digits, e.g. 123 becomes "000000000000123".
        document.BatchId = document.Number.ToString("D15");
        document.SignedXmlPath = SaveXml(settings, document, "pendentes", signedXml, "assinado");
        document.XmlPath = document.SignedXmlPath;
        document.XmlHash = Hash(signedXml);
        var xml = new XmlDocument();
        xml.LoadXml(signedXml);
        // The access key is the infNFe Id attribute without its "NFe" prefix; when there is no
        // such Id, the existing AccessKey is kept.
        var infNfe = xml.SelectSingleNode("//*[local-name()='infNFe']");
        var id = infNfe?.Attributes?["Id"]?.Value ?? "";
        if (id.StartsWith("NFe", StringComparison.Ordinal)) document.AccessKey = id[3..];
        return document;
    }
    public static async Task<FiscalDocument> TransmitAsync(TerminalSettings settings, SaleSnapshot sale,
        FiscalDocument document, CancellationToken cancellationToken = default)
    {
        Validate(settings, sale, document);
        // Validation runs on the caller before Task.Run, so its exceptions surface directly.
        return await Task.Run(() => Transmit(settings, sale, document, cancellationToken), cancellationToken);
    }

    private static FiscalDocument Transmit(TerminalSettings settings, SaleSnapshot sale,
        FiscalDocument document, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The signed file is rebuilt only when it is missing, which runs validation again;
        // otherwise a retry sends the same signed content.
        if (string.IsNullOrWhiteSpace(document.SignedXmlPath) || !File.Exists(document.SignedXmlPath))
            PrepareSignedXml(settings, sale, document);
        var signedXml = File.ReadAllText(document.SignedXmlPath!);
        var service = new Autorizacao(signedXml, FiscalConfiguration.Create(settings, "nfe"));
        FiscalA3Bridge.Route(service);
        service.Executar();
        var response = service.Result;
        var protocol = response.ProtNFe?.InfProt;
        document.ErrorCode = (protocol?.CStat ?? response.CStat).ToString();
        document.ErrorMessage = protocol?.XMotivo ?? response.XMotivo ?? "Retorno sem protocolo.";
        document.AccessKey = protocol?.ChNFe ?? document.AccessKey;
        document.Protocol = protocol?.NProt ?? "";
        // Code, message and status come from the protocol when there is one, else from the batch
        // response.
        document.Status = FiscalTransmissionResultClassifier.Classify(protocol?.CStat ?? response.CStat, true);
        document.ProcessingStartedAt = null;
        var signed = service.ConteudoXMLAssinado?.OuterXml ?? File.ReadAllText(document.SignedXmlPath!);
        // An authorized document stores the processed XML, or the signed XML when none is
        // returned, and clears its error fields. Any other status files the signed XML as
        // rejected.
        if (document.Status == "autorizada")
        {
            var xml = service.NfeProcResult?.GerarXML().OuterXml ?? signed;
            document.XmlPath = SaveXml(settings, document, "processadas", xml, "autorizada");
            document.XmlHash = Hash(xml);
            document.AuthorizationAt = DateTimeOffset.Now;
            document.ErrorCode = "";
            document.ErrorMessage = "";
        }
        else
        {
            document.XmlPath = SaveXml(settings, document, "rejeitadas", signed, "rejeitada");
            document.XmlHash = Hash(signed);
        }
        return document;
    }

    private static string SaveXml(TerminalSettings settings, FiscalDocument document, string folderName,
        string xml, string suffix)
    {
        var folder = Path.Combine(settings.Fiscal.XmlFolder, folderName);
        Directory.CreateDirectory(folder);
        // For example, series 1 and number 42 give
        // "nfe-1-000000042-normal-<timestamp>-assinado.xml"; the millisecond timestamp keeps saves
        // made at different times from overwriting each other.
        var fileName = $"nfe-{document.Series}-{document.Number:D9}-normal-{DateTime.Now:yyyyMMddHHmmssfff}-{suffix}.xml";
        var path = Path.Combine(folder, fileName);
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, written as 64 lowercase hex characters.
    /// </summary>
    private static string Hash(string xml)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(xml));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
