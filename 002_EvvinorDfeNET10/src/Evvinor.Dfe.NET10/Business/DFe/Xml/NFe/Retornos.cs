/*
 * These are typed results read from SEFAZ replies through XmlModelo's local-name searches, so
 * namespace prefixes don't matter. A missing element gives null text or a status of 0. NfeProc
 * joins the NF-e XML and the raw protNFe XML into an nfeProc document.
 */
using System.Xml;

namespace Evvinor.Business.DFe.Xml.NFe;

// Retornos da SEFAZ, lidos do XML recebido.

public class RetEnviNFe
{
    public int CStat { get; set; }
    public string? XMotivo { get; set; }
    public ProtNFe? ProtNFe { get; set; }

    /// <summary>
    /// Ler searches descendants, so cStat and xMotivo are taken from the first match in document
    /// order below xml.
    /// </summary>
    public static RetEnviNFe Ler(XmlElement xml) => new()
    {
        CStat = XmlModelo.LerInt(xml, "cStat"),
        XMotivo = XmlModelo.Ler(xml, "xMotivo"),
        ProtNFe = ProtNFe.Ler(xml)
    };
}

public class ProtNFe
{
    public InfProt InfProt { get; set; } = new();
    /// <summary>O protNFe como veio da SEFAZ, para o nfeProc.</summary>
    public string Xml { get; set; } = "";

    public static ProtNFe? Ler(XmlElement xml)
    {
        // protNFe may sit at any depth. When it is absent, or lacks infProt, the result is null.
        var prot = xml.SelectSingleNode(".//*[local-name()='protNFe']") as XmlElement;
        // Elemento accepts a null prot and also matches the node itself.
        var inf = XmlModelo.Elemento(prot, "infProt");
        if (prot is null || inf is null) return null;
        return new ProtNFe
        {
            Xml = prot.OuterXml,
            InfProt = new InfProt
            {
                CStat = XmlModelo.LerInt(inf, "cStat"),
                XMotivo = XmlModelo.Ler(inf, "xMotivo") ?? "",
                ChNFe = XmlModelo.Ler(inf, "chNFe") ?? "",
                NProt = XmlModelo.Ler(inf, "nProt") ?? ""
            }
        };
    }
}

public class InfProt
{
    public int CStat { get; set; }
    public string XMotivo { get; set; } = "";
    public string ChNFe { get; set; } = "";
    public string NProt { get; set; } = "";
}

public class RetConsStatServ
{
    public int CStat { get; set; }
    public string? XMotivo { get; set; }
}

public class RetConsSitNFe
{
    public int CStat { get; set; }
    public string? XMotivo { get; set; }
    public ProtNFe? ProtNFe { get; set; }
}

public class RetEnvEvento
{
    public int CStat { get; set; }
    public string? XMotivo { get; set; }
    public List<RetEvento> RetEvento { get; set; } = [];
}

public class RetEvento
{
    public RetInf InfEvento { get; set; } = new();
}

public class RetInf
{
    public int CStat { get; set; }
    public string? XMotivo { get; set; }
    public string? NProt { get; set; }

    /// <summary>
    /// A null xml yields CStat 0 and null strings.
    /// </summary>
    public static RetInf Ler(XmlNode? xml) => new()
    {
        CStat = XmlModelo.LerInt(xml, "cStat"),
        XMotivo = XmlModelo.Ler(xml, "xMotivo"),
        NProt = XmlModelo.Ler(xml, "nProt")
    };
}

public class RetInutNFe
{
    public RetInf InfInut { get; set; } = new();
}

public class NfeProc
{
    public string Versao { get; set; } = "4.00";
    public string NFe { get; set; } = "";
    public string ProtNFe { get; set; } = "";

    /// <summary>
    /// NFe and ProtNFe are concatenated without escaping, so each must be a well-formed XML
    /// fragment or LoadXml throws XmlException.
    /// </summary>
    public XmlDocument GerarXML()
    {
        var documento = new XmlDocument { PreserveWhitespace = true };
        documento.LoadXml($"<nfeProc versao=\"{Versao}\" xmlns=\"{XmlModelo.NamespaceNFe}\">{NFe}{ProtNFe}</nfeProc>");
        return documento;
    }
}
