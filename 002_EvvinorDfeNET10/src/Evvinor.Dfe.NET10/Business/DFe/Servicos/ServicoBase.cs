/*
 * Posts a request document to a SEFAZ web service inside a SOAP 1.2 envelope, offering the
 * configured certificate for TLS, and passes the unwrapped reply to the derived class. A subclass
 * supplies Servico and Operacao, may override Modelo, and fills ConteudoXML or ConteudoXMLAssinado
 * before calling Executar. Executar prefers the signed document, blocks until the reply arrives,
 * keeps its text in RetornoWSString and then calls LerRetorno. DigitoChave is a separate helper
 * for the access key check digit.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Xml;

namespace Evvinor.Business.DFe.Servicos;

/// <summary>
/// Base dos serviços da SEFAZ: envia o XML do pedido em SOAP 1.2, com o certificado como certificado
/// cliente do TLS, a {PDV_SEFAZ_URL}/{nfe|nfce}/{serviço}, e lê o retorno.
/// </summary>
public abstract class ServicoBase
{
    /// <summary>
    /// Servico is appended to this prefix to form both the nfeDadosMsg namespace and, with
    /// Operacao, the SOAP action.
    /// </summary>
    private const string Wsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/";

    protected ServicoBase(Configuracao configuracao) => Configuracao = configuracao;

    public Configuracao Configuracao { get; }
    public XmlDocument ConteudoXML { get; protected set; } = new();
    /// <summary>XML do pedido já assinado, nos serviços que exigem assinatura.</summary>
    public XmlDocument? ConteudoXMLAssinado { get; protected set; }
    /// <summary>XML do retorno da SEFAZ (conteúdo de nfeResultMsg).</summary>
    public string? RetornoWSString { get; private set; }

    protected abstract string Servico { get; }
    protected abstract string Operacao { get; }
    protected virtual ModeloDFe Modelo => ModeloDFe.NFe;

    protected abstract void LerRetorno(XmlElement retorno);

    /// <summary>
    /// For example, Modelo NFCe with Servico "X" gives {EnderecoBase()}/nfce/X, and every other
    /// model uses /nfe/.
    /// </summary>
    public string Url => $"{Configuracao.EnderecoBase()}/{(Modelo == ModeloDFe.NFCe ? "nfce" : "nfe")}/{Servico}";

    public virtual void Executar()
    {
        // If ConteudoXMLAssinado is set it takes precedence. An empty document has no
        // DocumentElement, so reading OuterXml throws NullReferenceException.
        var pedido = (ConteudoXMLAssinado ?? ConteudoXML).DocumentElement!.OuterXml;
        var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
            $"<nfeDadosMsg xmlns=\"{Wsdl}{Servico}\">{pedido}</nfeDadosMsg></soap12:Body></soap12:Envelope>";
        // Manual mode makes the handler offer the certificate added on the next line.
        using var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
        handler.ClientCertificates.Add(Configuracao.Certificado());
        // A TimeOutWebServiceConnect of zero or less falls back to 60000 ms.
        using var cliente = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(Configuracao.TimeOutWebServiceConnect > 0 ? Configuracao.TimeOutWebServiceConnect : 60000)
        };
        using var requisicao = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(envelope, Encoding.UTF8) };
        requisicao.Content.Headers.ContentType = MediaTypeHeaderValue.Parse($"application/soap+xml; charset=utf-8; action=\"{Wsdl}{Servico}/{Operacao}\"");
        // Send is synchronous and blocks the calling thread for the whole round trip.
        using var resposta = cliente.Send(requisicao);
        // The body is read before the status check so that an error message can include what SEFAZ
        // returned.
        var texto = resposta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!resposta.IsSuccessStatusCode)
            throw new HttpRequestException($"A SEFAZ respondeu HTTP {(int)resposta.StatusCode} em {Servico}: {texto}");
        var soap = new XmlDocument { PreserveWhitespace = true };
        soap.LoadXml(texto);
        // local-name() ignores the SOAP and WSDL prefixes. The first child element of nfeResultMsg
        // is the service's own reply.
        var retorno = soap.SelectSingleNode("//*[local-name()='nfeResultMsg']/*") as XmlElement
            ?? throw new InvalidOperationException($"O retorno de {Servico} não contém nfeResultMsg.");
        // The reply is copied into its own document so that LerRetorno receives a root without the
        // SOAP envelope around it.
        var retornoXML = new XmlDocument { PreserveWhitespace = true };
        retornoXML.LoadXml(retorno.OuterXml);
        RetornoWSString = retornoXML.OuterXml;
        LerRetorno(retornoXML.DocumentElement!);
    }

    /// <summary>Dígito verificador módulo 11 da chave de acesso (pesos 2 a 9 da direita para a esquerda).</summary>
    public static int DigitoChave(string chave43)
    {
        var soma = 0;
        // Weights run 2..9 from the rightmost digit and then repeat. For "12": 2×2 + 1×3 = 7, 7 %
        // 11 = 7, and the digit is 11 − 7 = 4.
        for (int i = chave43.Length - 1, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
            soma += (chave43[i] - '0') * peso;
        var resto = soma % 11;
        // A remainder of 0 or 1 gives digit 0.
        return resto < 2 ? 0 : 11 - resto;
    }
}
