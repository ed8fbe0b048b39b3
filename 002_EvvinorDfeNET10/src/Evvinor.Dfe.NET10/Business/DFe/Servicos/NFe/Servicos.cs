/*
 * Builds NF-e web service requests, signs them where required and parses the replies. Each
 * constructor fills ConteudoXML. The signing constructors first derive each Id from the request
 * fields, then generate and sign the XML, and point ConteudoXMLAssinado at that same document.
 * Servico and Operacao name the web service and operation, and each LerRetorno override turns the
 * reply element into the class's typed Result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Evvinor.Business.DFe.Security;
using Evvinor.Business.DFe.Xml;
using Evvinor.Business.DFe.Xml.NFe;

namespace Evvinor.Business.DFe.Servicos.NFe;

// Serviços da NF-e (modelo 55). Os da NFC-e (modelo 65) derivam destes em Servicos.NFCe.

/// <summary>NFeAutorizacao4: monta, assina e envia o lote (indSinc 1).</summary>
public class Autorizacao : ServicoBase
{
    /// <summary>Monta o XML do lote, calcula a chave de acesso, assina cada NFe e, na NFC-e, grava o QR Code.</summary>
    public Autorizacao(EnviNFe envio, Configuracao configuracao) : base(configuracao)
    {
        // Each Id must be set before XmlModelo.Gerar runs, because Assinar references the signed
        // element by "#" plus that Id.
        foreach (var nota in envio.NFe)
        {
            var inf = nota.InfNFeField;
            var ide = inf.Ide;
            // The 43-digit key is cUF(2), issue yyMM(4), CNPJ(14), model(2), series(3), number(9),
            // tpEmis(1) and cNF(8); for example, series 1 becomes 001 and number 123 becomes
            // 000000123.
            var chave = ((int)ide.CUF).ToString("D2") + ide.DhEmi.ToString("yyMM", CultureInfo.InvariantCulture) +
                inf.Emit.CNPJ.PadLeft(14, '0') + ((int)ide.Mod).ToString("D2") + ide.Serie.ToString("D3") +
                ide.NNF.ToString("D9") + ((int)ide.TpEmis).ToString("D1") + ide.CNF.PadLeft(8, '0');
            ide.CDV = DigitoChave(chave);
            // The check digit makes the key 44 digits, so the Id is 47 characters with its NFe
            // prefix.
            inf.Id = "NFe" + chave + ide.CDV;
        }
        ConteudoXML = XmlModelo.Gerar(envio);
        AssinaturaDigital.Assinar(ConteudoXML, "NFe", "infNFe", configuracao.Certificado(), AlgorithmType.Sha1, true, "Id", false, true);
        // QR Codes are written only for notes whose XML has mod 65, and only after signing,
        // because the off-line form reads DigestValue from the Signature.
        foreach (XmlElement nota in ConteudoXML.GetElementsByTagName("NFe", XmlModelo.NamespaceNFe))
            if (XmlModelo.Ler(nota, "mod") == "65") GravarQRCode(nota);
        // Both properties reference one XmlDocument, so the infNFeSupl added above is present in
        // both.
        ConteudoXMLAssinado = ConteudoXML;
    }

    /// <summary>Envia um lote já montado e assinado (por exemplo, o gravado antes da transmissão).</summary>
    public Autorizacao(string conteudoXMLAssinado, Configuracao configuracao) : base(configuracao)
    {
        // Keeping whitespace leaves the signed content exactly as stored; altered whitespace would
        // change the canonical form and break the digest.
        var documento = new XmlDocument { PreserveWhitespace = true };
        documento.LoadXml(conteudoXMLAssinado);
        ConteudoXML = documento;
        ConteudoXMLAssinado = documento;
    }

    public RetEnviNFe Result { get; private set; } = null!;
    /// <summary>
    /// Set only when the protocol has cStat 100 or 150 and a signed NFe's Id matches its key.
    /// </summary>
    public NfeProc? NfeProcResult { get; private set; }

    protected override string Servico => "NFeAutorizacao4";
    protected override string Operacao => "nfeAutorizacaoLote";

    protected override void LerRetorno(XmlElement retorno)
    {
        Result = RetEnviNFe.Ler(retorno);
        // Cleared first, so a reply without an accepted protocol never leaves an earlier nfeProc
        // behind.
        NfeProcResult = null;
        if (Result.ProtNFe is not { InfProt.CStat: 100 or 150 } protocolo) return;
        // Only the note whose infNFe Id equals NFe plus the protocol key is paired with the
        // protocol. With no match, NfeProcResult stays null.
        foreach (XmlElement nota in ConteudoXMLAssinado!.GetElementsByTagName("NFe", XmlModelo.NamespaceNFe))
            if (XmlModelo.Elemento(nota, "infNFe")?.GetAttribute("Id") == "NFe" + protocolo.InfProt.ChNFe)
                NfeProcResult = new NfeProc { NFe = nota.OuterXml, ProtNFe = protocolo.Xml };
    }

    /// <summary>
    /// Grupo infNFeSupl da NFC-e (QR Code versão 2): on-line chave|2|tpAmb|idCSC; em contingência off-line
    /// chave|2|tpAmb|dia|vNF|digVal|idCSC; em ambos seguido do SHA-1 (hexadecimal) do texto com o CSC.
    /// </summary>
    private void GravarQRCode(XmlElement nota)
    {
        // Both CSC values feed the hash, so a blank CSC or an id of zero or less stops QR
        // generation with an exception.
        if (string.IsNullOrWhiteSpace(Configuracao.CSC) || Configuracao.CSCIDToken <= 0)
            throw new InvalidOperationException("Informe o CSC e o ID do CSC para gerar o QR Code da NFC-e.");
        // Drops the three-character NFe prefix, leaving the 44-digit key.
        var chave = XmlModelo.Elemento(nota, "infNFe")!.GetAttribute("Id")[3..];
        var ambiente = XmlModelo.Ler(nota, "tpAmb");
        // tpEmis 9 selects the off-line form. dhEmi[8..10] takes the day from a yyyy-MM-ddT...
        // value, and digVal is the lowercase hex of the DigestValue text's ASCII bytes.
        var parametros = XmlModelo.Ler(nota, "tpEmis") == "9"
            ? string.Join('|', chave, "2", ambiente, XmlModelo.Ler(nota, "dhEmi")![8..10], XmlModelo.Ler(XmlModelo.Elemento(nota, "ICMSTot"), "vNF"),
                Convert.ToHexString(Encoding.ASCII.GetBytes(XmlModelo.Ler(nota, "DigestValue") ?? "")).ToLowerInvariant(), Configuracao.CSCIDToken.ToString())
            : string.Join('|', chave, "2", ambiente, Configuracao.CSCIDToken.ToString());
        // The hash is the SHA-1 of the parameters immediately followed by the trimmed CSC, written
        // as uppercase hex by Convert.ToHexString.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(parametros + Configuracao.CSC.Trim())));
        var endereco = Configuracao.EnderecoBase() + "/nfce";
        var documento = nota.OwnerDocument;
        var supl = documento.CreateElement("infNFeSupl", XmlModelo.NamespaceNFe);
        supl.AppendChild(documento.CreateElement("qrCode", XmlModelo.NamespaceNFe))!.InnerText = $"{endereco}/qrcode?p={parametros}|{hash}";
        supl.AppendChild(documento.CreateElement("urlChave", XmlModelo.NamespaceNFe))!.InnerText = endereco + "/consulta";
        // infNFeSupl is placed right after infNFe, before the Signature that Assinar appended
        // last. It lies outside the element referenced by #Id, so the digest is unaffected.
        nota.InsertAfter(supl, XmlModelo.Elemento(nota, "infNFe"));
    }
}

public class StatusServico : ServicoBase
{
    public StatusServico(ConsStatServ consulta, Configuracao configuracao) : base(configuracao) => ConteudoXML = XmlModelo.Gerar(consulta);

    public RetConsStatServ Result { get; private set; } = null!;
    protected override string Servico => "NFeStatusServico4";
    protected override string Operacao => "nfeStatusServicoNF";

    protected override void LerRetorno(XmlElement retorno) =>
        Result = new RetConsStatServ { CStat = XmlModelo.LerInt(retorno, "cStat"), XMotivo = XmlModelo.Ler(retorno, "xMotivo") };
}

public class ConsultaProtocolo : ServicoBase
{
    public ConsultaProtocolo(ConsSitNFe consulta, Configuracao configuracao) : base(configuracao) => ConteudoXML = XmlModelo.Gerar(consulta);

    public RetConsSitNFe Result { get; private set; } = null!;
    protected override string Servico => "NFeConsultaProtocolo4";
    protected override string Operacao => "nfeConsultaNF";

    protected override void LerRetorno(XmlElement retorno) => Result = new RetConsSitNFe
    {
        CStat = XmlModelo.LerInt(retorno, "cStat"),
        XMotivo = XmlModelo.Ler(retorno, "xMotivo"),
        ProtNFe = ProtNFe.Ler(retorno)
    };
}

public class RecepcaoEvento : ServicoBase
{
    public RecepcaoEvento(EnvEvento envio, Configuracao configuracao) : base(configuracao)
    {
        foreach (var evento in envio.Evento)
        {
            var inf = evento.InfEvento;
            // The Id is ID, the event type code, the key and a two-digit sequence. Cancellation
            // 110111 with sequence 1 and a 44-digit key gives 54 characters ending in 01.
            inf.Id = "ID" + (int)inf.TpEvento + inf.ChNFe + inf.NSeqEvento.ToString("D2");
        }
        ConteudoXML = XmlModelo.Gerar(envio);
        AssinaturaDigital.Assinar(ConteudoXML, "evento", "infEvento", configuracao.Certificado(), AlgorithmType.Sha1, true, "Id", false, true);
        ConteudoXMLAssinado = ConteudoXML;
    }

    public RetEnvEvento Result { get; private set; } = null!;
    protected override string Servico => "NFeRecepcaoEvento4";
    protected override string Operacao => "nfeRecepcaoEvento";

    /// <summary>
    /// One RetEvento is built per direct retEvento child of the reply, in document order.
    /// </summary>
    protected override void LerRetorno(XmlElement retorno) => Result = new RetEnvEvento
    {
        CStat = XmlModelo.LerInt(retorno, "cStat"),
        XMotivo = XmlModelo.Ler(retorno, "xMotivo"),
        RetEvento = retorno.SelectNodes("*[local-name()='retEvento']")!.Cast<XmlNode>()
            .Select(item => new RetEvento { InfEvento = RetInf.Ler(XmlModelo.Elemento(item, "infEvento")) }).ToList()
    };
}

public class Inutilizacao : ServicoBase
{
    public Inutilizacao(InutNFe pedido, Configuracao configuracao) : base(configuracao)
    {
        var inf = pedido.InfInut;
        // The Id is ID, cUF(2), year, CNPJ(14), model(2), series(3) and the first and last numbers
        // (9 digits each); for example, numbers 10 to 15 become 000000010 and 000000015.
        inf.Id = "ID" + ((int)inf.CUF).ToString("D2") + inf.Ano + inf.CNPJ.PadLeft(14, '0') + ((int)inf.Mod).ToString("D2") +
            inf.Serie.ToString("D3") + inf.NNFIni.ToString("D9") + inf.NNFFin.ToString("D9");
        ConteudoXML = XmlModelo.Gerar(pedido);
        AssinaturaDigital.Assinar(ConteudoXML, "inutNFe", "infInut", configuracao.Certificado(), AlgorithmType.Sha1, true, "Id", false, true);
        ConteudoXMLAssinado = ConteudoXML;
    }

    public RetInutNFe Result { get; private set; } = null!;
    protected override string Servico => "NFeInutilizacao4";
    protected override string Operacao => "nfeInutilizacaoNF";

    protected override void LerRetorno(XmlElement retorno) =>
        Result = new RetInutNFe { InfInut = RetInf.Ler(XmlModelo.Elemento(retorno, "infInut")) };
}
