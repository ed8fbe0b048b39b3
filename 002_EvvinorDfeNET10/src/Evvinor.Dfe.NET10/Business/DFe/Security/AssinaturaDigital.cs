using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evvinor.Business.DFe.Security;

public enum AlgorithmType { Sha1 }

/// <summary>Assinatura XML-DSig envelopada (C14N, RSA) dos documentos fiscais.</summary>
public static class AssinaturaDigital
{
    /// <summary>
    /// Assina o elemento <paramref name="tagAtributoId"/> de cada <paramref name="tagAssinatura"/> do documento e
    /// grava a &lt;Signature&gt; como último filho de <paramref name="tagAssinatura"/>.
    /// </summary>
    /// <param name="definirURI">Referência pelo atributo de identificação ("#Id"); sem ela, o documento inteiro.</param>
    /// <param name="nomeAtributoId">Nome do atributo de identificação do elemento assinado.</param>
    /// <param name="manterAssinado">Deixa como está o elemento que já tem assinatura.</param>
    /// <param name="exigirTag">Falha quando o documento não tem a tag a assinar.</param>
    public static void Assinar(XmlDocument conteudoXML, string tagAssinatura, string tagAtributoId, X509Certificate2 certificado,
        AlgorithmType algoritmo = AlgorithmType.Sha1, bool definirURI = true, string nomeAtributoId = "Id",
        bool manterAssinado = false, bool exigirTag = true)
    {
        var alvos = conteudoXML.SelectNodes($"//*[local-name()='{tagAssinatura}']")!.Cast<XmlElement>().ToList();
        if (alvos.Count == 0 && exigirTag)
            throw new InvalidOperationException($"A tag {tagAssinatura} não foi encontrada no XML a assinar.");
        using var chave = certificado.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("O certificado digital não possui chave privada RSA.");
        foreach (var alvo in alvos)
        {
            if (manterAssinado && alvo.ChildNodes.Cast<XmlNode>().Any(no => no.LocalName == "Signature")) continue;
            var assinado = alvo.LocalName == tagAtributoId ? alvo
                : alvo.SelectSingleNode($".//*[local-name()='{tagAtributoId}']") as XmlElement
                ?? throw new InvalidOperationException($"A tag {tagAtributoId} não foi encontrada dentro de {tagAssinatura}.");
            var id = assinado.GetAttribute(nomeAtributoId);
            var referencia = new Reference(definirURI ? "#" + id : "") { DigestMethod = SignedXml.XmlDsigSHA1Url };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            var assinatura = new SignedXml(conteudoXML) { SigningKey = chave };
            assinatura.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            assinatura.AddReference(referencia);
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.KeyInfo = keyInfo;
            assinatura.ComputeSignature();
            alvo.AppendChild(conteudoXML.ImportNode(assinatura.GetXml(), true));
        }
    }
}

/// <summary>Liberação da chave privada de certificados A3 (token/cartão) pelo PIN, no Windows.</summary>
public static class ClsX509Certificate2Extension
{
    public static void SetPinPrivateKey(this X509Certificate2 certificado, string pin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("O PIN de certificado A3 só pode ser informado no Windows.");
        using var chave = certificado.GetRSAPrivateKey();
        switch (chave)
        {
            case RSACng cng:
                cng.Key.SetProperty(new CngProperty("SmartCardPin", System.Text.Encoding.Unicode.GetBytes(pin + "\0"), CngPropertyOptions.None));
                break;
            case RSACryptoServiceProvider csp:
                var senha = new System.Security.SecureString();
                foreach (var caractere in pin) senha.AppendChar(caractere);
                var info = csp.CspKeyContainerInfo;
                // Abrir o contêiner com a senha guarda o PIN no provedor para este processo.
                _ = new RSACryptoServiceProvider(new CspParameters(info.ProviderType, info.ProviderName, info.KeyContainerName)
                {
                    KeyPassword = senha,
                    Flags = CspProviderFlags.NoPrompt | CspProviderFlags.UseExistingKey,
                    KeyNumber = (int)info.KeyNumber
                });
                break;
            default:
                throw new InvalidOperationException("O provedor da chave privada do certificado A3 não aceita PIN.");
        }
    }
}
