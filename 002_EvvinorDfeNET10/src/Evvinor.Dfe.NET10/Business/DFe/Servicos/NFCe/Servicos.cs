/*
 * Gives each NF-e service an NFC-e variant that changes only the Modelo property to 65. Id
 * derivation, signing and reply parsing are inherited unchanged from the NF-e classes.
 */
using Evvinor.Business.DFe.Xml.NFe;

namespace Evvinor.Business.DFe.Servicos.NFCe;

// Serviços da NFC-e (modelo 65): os mesmos da NF-e, nos endereços da NFC-e.

public class Autorizacao : NFe.Autorizacao
{
    /// <summary>
    /// The base constructor adds the QR Code whenever the built XML has mod 65, so it depends on
    /// the envio data, not on this Modelo override.
    /// </summary>
    public Autorizacao(EnviNFe envio, Configuracao configuracao) : base(envio, configuracao) { }
    public Autorizacao(string conteudoXMLAssinado, Configuracao configuracao) : base(conteudoXMLAssinado, configuracao) { }
    protected override ModeloDFe Modelo => ModeloDFe.NFCe;
}

public class StatusServico(ConsStatServ consulta, Configuracao configuracao) : NFe.StatusServico(consulta, configuracao)
{
    protected override ModeloDFe Modelo => ModeloDFe.NFCe;
}

public class ConsultaProtocolo(ConsSitNFe consulta, Configuracao configuracao) : NFe.ConsultaProtocolo(consulta, configuracao)
{
    protected override ModeloDFe Modelo => ModeloDFe.NFCe;
}

public class RecepcaoEvento(EnvEvento envio, Configuracao configuracao) : NFe.RecepcaoEvento(envio, configuracao)
{
    protected override ModeloDFe Modelo => ModeloDFe.NFCe;
}

public class Inutilizacao(InutNFe pedido, Configuracao configuracao) : NFe.Inutilizacao(pedido, configuracao)
{
    protected override ModeloDFe Modelo => ModeloDFe.NFCe;
}
