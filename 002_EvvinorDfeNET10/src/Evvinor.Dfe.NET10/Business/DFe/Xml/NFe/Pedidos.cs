/*
 * These are request bodies for the status, lookup, event and number-voiding services, each written
 * by XmlModelo.Gerar. The root element is the class name with its first letter lowercased, so
 * ConsStatServ becomes consStatServ. Versao and Id become attributes, and a null or empty value is
 * left out.
 */
using System.Xml.Serialization;
using Evvinor.Business.DFe.Servicos;

namespace Evvinor.Business.DFe.Xml.NFe;

// Pedidos aos serviços de status, consulta, evento e inutilização (leiaute 4.00 / eventos 1.00).

public class ConsStatServ
{
    public string Versao { get; set; } = "4.00";
    public TipoAmbiente TpAmb { get; set; }
    /// <summary>
    /// CUF is not named "UF", so it is written as a numeric code.
    /// </summary>
    public UFBrasil CUF { get; set; }
    /// <summary>
    /// XServ is written as xServ, and the defaults carry the fixed service words.
    /// </summary>
    public string XServ { get; set; } = "STATUS";
}

public class ConsSitNFe
{
    public string Versao { get; set; } = "4.00";
    public TipoAmbiente TpAmb { get; set; }
    public string XServ { get; set; } = "CONSULTAR";
    /// <summary>
    /// An empty key produces no chNFe element.
    /// </summary>
    public string ChNFe { get; set; } = "";
}

public class EnvEvento
{
    public string Versao { get; set; } = "1.00";
    public string IdLote { get; set; } = "";
    /// <summary>
    /// Each event is written as its own evento element.
    /// </summary>
    public List<Evento> Evento { get; set; } = [];
}

public class Evento
{
    public string Versao { get; set; } = "1.00";
    /// <summary>
    /// InfEvento has no parameterless constructor and must be assigned. A null value is skipped by
    /// the writer, leaving no infEvento element.
    /// </summary>
    public InfEvento InfEvento { get; set; } = null!;
}

public class InfEvento
{
    public InfEvento(DetEvento detEvento) => DetEvento = detEvento;

    /// <summary>"ID" + tpEvento + chave + nSeqEvento; calculado na assinatura.</summary>
    public string? Id { get; set; }
    /// <summary>
    /// COrgao is written as a numeric code, not as the UF letters.
    /// </summary>
    public UFBrasil COrgao { get; set; }
    public TipoAmbiente TpAmb { get; set; }
    public string CNPJ { get; set; } = "";
    public string ChNFe { get; set; } = "";
    public DateTimeOffset DhEvento { get; set; }
    public TipoEventoNFe TpEvento { get; set; }
    /// <summary>
    /// NSeqEvento defaults to 1 and is part of the Id built at signing.
    /// </summary>
    public int NSeqEvento { get; set; } = 1;
    public string VerEvento { get; set; } = "1.00";
    /// <summary>
    /// The writer reads properties from the runtime type, so the fields of a subclass such as
    /// DetEventoCanc land inside detEvento.
    /// </summary>
    public DetEvento DetEvento { get; set; }
}

public abstract class DetEvento
{
    public string Versao { get; set; } = "1.00";
}

public class DetEventoCanc : DetEvento
{
    public string DescEvento { get; set; } = "Cancelamento";
    public string NProt { get; set; } = "";
    public string XJust { get; set; } = "";
}

public class InutNFe
{
    public string Versao { get; set; } = "4.00";
    public InutNFeInfInut InfInut { get; set; } = new();
}

public class InutNFeInfInut
{
    /// <summary>"ID" + cUF + ano + CNPJ + modelo + série + número inicial + final; calculado na assinatura.</summary>
    public string? Id { get; set; }
    public TipoAmbiente TpAmb { get; set; }
    public string XServ { get; set; } = "INUTILIZAR";
    public UFBrasil CUF { get; set; }
    public string Ano { get; set; } = "";
    public string CNPJ { get; set; } = "";
    /// <summary>
    /// Mod is written as the enum's numeric value.
    /// </summary>
    public ModeloDFe Mod { get; set; }
    public int Serie { get; set; }
    [XmlElement("nNFIni")] public int NNFIni { get; set; }
    [XmlElement("nNFFin")] public int NNFFin { get; set; }
    public string XJust { get; set; } = "";
}
