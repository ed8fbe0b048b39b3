/*
 * These are plain property classes forming the tree of an NF-e/NFC-e send batch, from EnviNFe down
 * to items, taxes, totals and payments. XmlModelo.Gerar walks the tree by reflection and takes
 * element names from property names. A null property, an empty list and an empty or blank string
 * all produce no element. A double marked DefaultValue(0d) is left out when it is zero, but any
 * other number is written even when zero. Each set subgroup in ICMS, PIS and COFINS is written. Id
 * and CDV stay unset until signing.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Evvinor.Business.DFe.Servicos;

namespace Evvinor.Business.DFe.Xml.NFe;

// Modelo do XML da NF-e/NFC-e 4.00 (com os grupos IBS/CBS da NT 2025.002), gravado por XmlModelo
// na ordem de declaração das propriedades, que é a ordem do leiaute.

public class EnviNFe
{
    public string Versao { get; set; } = "4.00";
    /// <summary>
    /// Left at "", no idLote element is written.
    /// </summary>
    public string IdLote { get; set; } = "";
    /// <summary>
    /// SimNao is written as its integer code, as is every enum except UF and MeioPagamento.
    /// </summary>
    public SimNao IndSinc { get; set; } = SimNao.Sim;
    /// <summary>
    /// Each item becomes a sibling element named NFe, because the "NFe" prefix in Grupos keeps the
    /// name unchanged.
    /// </summary>
    public List<NFe> NFe { get; set; } = [];
}

public class NFe
{
    /// <summary>
    /// Without this attribute the element would be named infNFeField.
    /// </summary>
    [XmlElement("infNFe")]
    public InfNFe InfNFeField { get; set; } = new();
}

public class InfNFe
{
    /// <summary>
    /// Versao is written as the versao attribute, and Id as the Id attribute once it is set.
    /// </summary>
    public string Versao { get; set; } = "4.00";
    /// <summary>"NFe" + chave de acesso; calculado na assinatura.</summary>
    public string? Id { get; set; }
    public Ide Ide { get; set; } = new();
    public Emit Emit { get; set; } = new();
    /// <summary>
    /// When null, the dest group is omitted entirely.
    /// </summary>
    public Dest? Dest { get; set; }
    /// <summary>
    /// Each Det becomes one det element, with NItem as its nItem attribute.
    /// </summary>
    public List<Det> Det { get; set; } = [];
    public Total Total { get; set; } = new();
    public Transp Transp { get; set; } = new();
    public Pag Pag { get; set; } = new();
    public InfAdic? InfAdic { get; set; }
}

public class Ide
{
    /// <summary>
    /// The property is not named "UF", so the UF is written as its numeric code in cUF.
    /// </summary>
    public UFBrasil CUF { get; set; }
    /// <summary>
    /// Left at "", cNF is omitted.
    /// </summary>
    public string CNF { get; set; } = "";
    public string NatOp { get; set; } = "";
    /// <summary>
    /// The model is written as the enum's numeric value.
    /// </summary>
    public ModeloDFe Mod { get; set; }
    public int Serie { get; set; }
    public int NNF { get; set; }
    /// <summary>
    /// Written as yyyy-MM-ddTHH:mm:ss followed by the offset, using XmlModelo.Data.
    /// </summary>
    public DateTimeOffset DhEmi { get; set; }
    public TipoOperacao TpNF { get; set; }
    public DestinoOperacao IdDest { get; set; }
    public int CMunFG { get; set; }
    public FormatoImpressaoDANFE TpImp { get; set; }
    public TipoEmissao TpEmis { get; set; }
    /// <summary>Dígito verificador da chave; calculado na assinatura.</summary>
    public int CDV { get; set; }
    /// <summary>
    /// CDV is an int with no DefaultValue, so until signing sets it, cDV is written as 0.
    /// </summary>
    public TipoAmbiente TpAmb { get; set; }
    public FinalidadeNFe FinNFe { get; set; }
    public SimNao IndFinal { get; set; }
    public IndicadorPresenca IndPres { get; set; }
    public ProcessoEmissao ProcEmi { get; set; }
    public string VerProc { get; set; } = "";
    /// <summary>
    /// When null, dhCont is omitted. When set, it uses the same format as DhEmi.
    /// </summary>
    public DateTimeOffset? DhCont { get; set; }
    /// <summary>
    /// When null, xJust is omitted.
    /// </summary>
    public string? XJust { get; set; }
}

public class Emit
{
    /// <summary>
    /// The name stays CNPJ through MantemNome. The other properties get a lowercased first letter,
    /// such as xNome.
    /// </summary>
    public string CNPJ { get; set; } = "";
    public string XNome { get; set; } = "";
    public string? XFant { get; set; }
    public EnderEmit EnderEmit { get; set; } = new();
    public string IE { get; set; } = "";
    /// <summary>
    /// CRT keeps its name and is written as its numeric code.
    /// </summary>
    public CRT CRT { get; set; }
}

public class EnderEmit
{
    public string XLgr { get; set; } = "";
    public string Nro { get; set; } = "";
    public string XBairro { get; set; } = "";
    public int CMun { get; set; }
    public string XMun { get; set; } = "";
    /// <summary>
    /// Because the property is named "UF", it is written as the enum member name rather than a
    /// number.
    /// </summary>
    public UFBrasil UF { get; set; }
    public string CEP { get; set; } = "";
    /// <summary>
    /// CPais and XPais default together, so both must be changed for a foreign address.
    /// </summary>
    public int CPais { get; set; } = 1058;
    public string XPais { get; set; } = "BRASIL";
    /// <summary>
    /// When null, fone is omitted.
    /// </summary>
    public string? Fone { get; set; }
}

public class Dest
{
    /// <summary>
    /// Whichever of CNPJ and CPF is set is written. If both are set, both are written.
    /// </summary>
    public string? CNPJ { get; set; }
    public string? CPF { get; set; }
    public string? XNome { get; set; }
    public EnderDest? EnderDest { get; set; }
    /// <summary>
    /// IndIEDest is a non-nullable enum, so indIEDest is always written, with the non-taxpayer
    /// default unless changed.
    /// </summary>
    public IndicadorIEDestinatario IndIEDest { get; set; } = IndicadorIEDestinatario.NaoContribuinte;
    public string? IE { get; set; }
    public string? Email { get; set; }
}

public class EnderDest
{
    public string XLgr { get; set; } = "";
    public string Nro { get; set; } = "";
    public string? XCpl { get; set; }
    public string XBairro { get; set; } = "";
    public int CMun { get; set; }
    public string XMun { get; set; } = "";
    public UFBrasil UF { get; set; }
    public string CEP { get; set; } = "";
    public int CPais { get; set; } = 1058;
    public string XPais { get; set; } = "BRASIL";
    public string? Fone { get; set; }
}

public class Det
{
    [XmlAttribute("nItem")]
    public int NItem { get; set; }
    public Prod Prod { get; set; } = new();
    public Imposto Imposto { get; set; } = new();
    /// <summary>Valor total do item (IBS/CBS); fora do XML quando zero.</summary>
    [DefaultValue(0d)]
    public double VItem { get; set; }
}

public class Prod
{
    public string CProd { get; set; } = "";
    /// <summary>
    /// CEAN is not in MantemNome, so it is written as cEAN. CEANTrib becomes cEANTrib.
    /// </summary>
    public string CEAN { get; set; } = "SEM GTIN";
    public string XProd { get; set; } = "";
    public string NCM { get; set; } = "";
    /// <summary>
    /// CEST keeps its name and is omitted when null.
    /// </summary>
    public string? CEST { get; set; }
    public string CFOP { get; set; } = "";
    public string UCom { get; set; } = "";
    /// <summary>
    /// A decimal whose name starts with Q gets 4 places, so 2.5 becomes "2.5000". VUnCom gets at
    /// least 2 and up to 10, so 10 becomes "10.00" and 10.123 becomes "10.123".
    /// </summary>
    public decimal QCom { get; set; }
    public decimal VUnCom { get; set; }
    /// <summary>
    /// A double without a P prefix gets 2 places, so 25.3 becomes "25.30".
    /// </summary>
    public double VProd { get; set; }
    public string CEANTrib { get; set; } = "SEM GTIN";
    public string UTrib { get; set; } = "";
    public decimal QTrib { get; set; }
    public decimal VUnTrib { get; set; }
    /// <summary>
    /// VDesc and VOutro are omitted when zero.
    /// </summary>
    [DefaultValue(0d)] public double VDesc { get; set; }
    [DefaultValue(0d)] public double VOutro { get; set; }
    public SimNao IndTot { get; set; } = SimNao.Sim;
}

public class Imposto
{
    /// <summary>
    /// Each tax group is omitted while null.
    /// </summary>
    public ICMS? ICMS { get; set; }
    public PIS? PIS { get; set; }
    public COFINS? COFINS { get; set; }
    public IBSCBS? IBSCBS { get; set; }
}

/// <summary>Grupo ICMS: só um dos subgrupos é preenchido.</summary>
public class ICMS
{
    /// <summary>
    /// The "ICMS" prefix keeps each subgroup's element name, such as ICMS00 or ICMSSN102.
    /// </summary>
    public ICMS00? ICMS00 { get; set; }
    public ICMS20? ICMS20 { get; set; }
    public ICMS40? ICMS40 { get; set; }
    public ICMS51? ICMS51 { get; set; }
    public ICMS60? ICMS60 { get; set; }
    public ICMS90? ICMS90 { get; set; }
    public ICMSSN102? ICMSSN102 { get; set; }
    public ICMSSN202? ICMSSN202 { get; set; }
    public ICMSSN500? ICMSSN500 { get; set; }
    public ICMSSN900? ICMSSN900 { get; set; }
}

public class ICMS00
{
    public OrigemMercadoria Orig { get; set; }
    /// <summary>
    /// The default CST matches the subgroup. A name in MantemNome keeps CST uppercase.
    /// </summary>
    public string CST { get; set; } = "00";
    public ModalidadeBaseCalculoICMS ModBC { get; set; }
    public double VBC { get; set; }
    /// <summary>
    /// A P followed by an uppercase letter marks a rate: pICMS gets 4 places, so 18 becomes
    /// "18.0000".
    /// </summary>
    public double PICMS { get; set; }
    public double VICMS { get; set; }
    /// <summary>
    /// The FCP fields are omitted when zero.
    /// </summary>
    [DefaultValue(0d)] public double PFCP { get; set; }
    [DefaultValue(0d)] public double VFCP { get; set; }
}

public class ICMS20
{
    public OrigemMercadoria Orig { get; set; }
    public string CST { get; set; } = "20";
    public ModalidadeBaseCalculoICMS ModBC { get; set; }
    /// <summary>
    /// PRedBC is a rate as well and is written with 4 places as pRedBC.
    /// </summary>
    public double PRedBC { get; set; }
    public double VBC { get; set; }
    public double PICMS { get; set; }
    public double VICMS { get; set; }
    [DefaultValue(0d)] public double VBCFCP { get; set; }
    [DefaultValue(0d)] public double PFCP { get; set; }
    [DefaultValue(0d)] public double VFCP { get; set; }
}

public class ICMS40
{
    public OrigemMercadoria Orig { get; set; }
    public string CST { get; set; } = "40";
}

public class ICMS51
{
    public OrigemMercadoria Orig { get; set; }
    public string CST { get; set; } = "51";
    public ModalidadeBaseCalculoICMS ModBC { get; set; }
    public double PRedBC { get; set; }
    public double VBC { get; set; }
    public double PICMS { get; set; }
    /// <summary>
    /// VICMSOp, PDif and VICMSDif have no DefaultValue, so they are written even at zero.
    /// </summary>
    public double VICMSOp { get; set; }
    public double PDif { get; set; }
    public double VICMSDif { get; set; }
    public double VICMS { get; set; }
    [DefaultValue(0d)] public double VBCFCP { get; set; }
    [DefaultValue(0d)] public double PFCP { get; set; }
    [DefaultValue(0d)] public double VFCP { get; set; }
}

public class ICMS60
{
    public OrigemMercadoria Orig { get; set; }
    public string CST { get; set; } = "60";
}

public class ICMS90
{
    public OrigemMercadoria Orig { get; set; }
    public string CST { get; set; } = "90";
    public ModalidadeBaseCalculoICMS ModBC { get; set; }
    public double VBC { get; set; }
    public double PRedBC { get; set; }
    public double PICMS { get; set; }
    public double VICMS { get; set; }
    [DefaultValue(0d)] public double VBCFCP { get; set; }
    [DefaultValue(0d)] public double PFCP { get; set; }
    [DefaultValue(0d)] public double VFCP { get; set; }
    /// <summary>
    /// Nullable ST fields are omitted only when null. PMVAST and PRedBCST set to 0 are still
    /// written as "0.0000".
    /// </summary>
    public ModalidadeBaseCalculoICMSST? ModBCST { get; set; }
    public double? PMVAST { get; set; }
    public double? PRedBCST { get; set; }
    /// <summary>
    /// Doubles marked DefaultValue(0d) are omitted when zero.
    /// </summary>
    [DefaultValue(0d)] public double VBCST { get; set; }
    [DefaultValue(0d)] public double PICMSST { get; set; }
    [DefaultValue(0d)] public double VICMSST { get; set; }
    [DefaultValue(0d)] public double VBCFCPST { get; set; }
    [DefaultValue(0d)] public double PFCPST { get; set; }
    [DefaultValue(0d)] public double VFCPST { get; set; }
}

public class ICMSSN102
{
    public OrigemMercadoria Orig { get; set; }
    /// <summary>
    /// CSOSN keeps its name and defaults to the subgroup's code.
    /// </summary>
    public string CSOSN { get; set; } = "102";
}

public class ICMSSN202
{
    public OrigemMercadoria Orig { get; set; }
    public string CSOSN { get; set; } = "202";
    /// <summary>
    /// Here the ST fields are non-nullable, so modBCST, pMVAST and pRedBCST are always written,
    /// unlike in ICMS90.
    /// </summary>
    public ModalidadeBaseCalculoICMSST ModBCST { get; set; }
    public double PMVAST { get; set; }
    public double PRedBCST { get; set; }
    public double VBCST { get; set; }
    public double PICMSST { get; set; }
    public double VICMSST { get; set; }
    [DefaultValue(0d)] public double VBCFCPST { get; set; }
    [DefaultValue(0d)] public double PFCPST { get; set; }
    [DefaultValue(0d)] public double VFCPST { get; set; }
}

public class ICMSSN500
{
    public OrigemMercadoria Orig { get; set; }
    public string CSOSN { get; set; } = "500";
}

public class ICMSSN900
{
    public OrigemMercadoria Orig { get; set; }
    public string CSOSN { get; set; } = "900";
    public ModalidadeBaseCalculoICMS ModBC { get; set; }
    public double VBC { get; set; }
    public double PRedBC { get; set; }
    public double PICMS { get; set; }
    public double VICMS { get; set; }
    public ModalidadeBaseCalculoICMSST ModBCST { get; set; }
    public double PMVAST { get; set; }
    public double PRedBCST { get; set; }
    public double VBCST { get; set; }
    public double PICMSST { get; set; }
    public double VICMSST { get; set; }
    [DefaultValue(0d)] public double VBCFCPST { get; set; }
    [DefaultValue(0d)] public double PFCPST { get; set; }
    [DefaultValue(0d)] public double VFCPST { get; set; }
}

/// <summary>
/// The "PIS" prefix keeps PISAliq, PISQtde, PISNT and PISOutr as they are.
/// </summary>
public class PIS
{
    public PISAliq? PISAliq { get; set; }
    public PISQtde? PISQtde { get; set; }
    public PISNT? PISNT { get; set; }
    public PISOutr? PISOutr { get; set; }
}

public class PISAliq
{
    /// <summary>
    /// An unset CST of "" produces no CST element.
    /// </summary>
    public string CST { get; set; } = "";
    public double VBC { get; set; }
    /// <summary>
    /// PPIS becomes pPIS with 4 places.
    /// </summary>
    public double PPIS { get; set; }
    public double VPIS { get; set; }
}

public class PISQtde
{
    public string CST { get; set; } = "";
    /// <summary>
    /// QBCProd and VAliqProd are named explicitly as 4-place values in XmlModelo.Percentual.
    /// </summary>
    public double QBCProd { get; set; }
    public double VAliqProd { get; set; }
    public double VPIS { get; set; }
}

public class PISNT
{
    public string CST { get; set; } = "";
}

public class PISOutr
{
    public string CST { get; set; } = "";
    public double VBC { get; set; }
    public double PPIS { get; set; }
    public double VPIS { get; set; }
}

/// <summary>
/// The "COFINS" prefix keeps the subgroup names, and the rules match PIS.
/// </summary>
public class COFINS
{
    public COFINSAliq? COFINSAliq { get; set; }
    public COFINSQtde? COFINSQtde { get; set; }
    public COFINSNT? COFINSNT { get; set; }
    public COFINSOutr? COFINSOutr { get; set; }
}

public class COFINSAliq
{
    public string CST { get; set; } = "";
    public double VBC { get; set; }
    public double PCOFINS { get; set; }
    public double VCOFINS { get; set; }
}

public class COFINSQtde
{
    public string CST { get; set; } = "";
    public double QBCProd { get; set; }
    public double VAliqProd { get; set; }
    public double VCOFINS { get; set; }
}

public class COFINSNT
{
    public string CST { get; set; } = "";
}

public class COFINSOutr
{
    public string CST { get; set; } = "";
    public double VBC { get; set; }
    public double PCOFINS { get; set; }
    public double VCOFINS { get; set; }
}

public class IBSCBS
{
    public string CST { get; set; } = "";
    /// <summary>
    /// Written as cClassTrib. If left "", it is omitted.
    /// </summary>
    public string CClassTrib { get; set; } = "";
    /// <summary>
    /// No keep rule matches, so the name is lowercased to gIBSCBS, and likewise gIBSUF, gIBSMun and
    /// gCBS.
    /// </summary>
    public GIBSCBS? GIBSCBS { get; set; }
}

public class GIBSCBS
{
    public double VBC { get; set; }
    public GIBSUF GIBSUF { get; set; } = new();
    public GIBSMun GIBSMun { get; set; } = new();
    public double VIBS { get; set; }
    public GCBS GCBS { get; set; } = new();
}

public class GIBSUF
{
    /// <summary>
    /// pIBSUF is a rate with 4 places.
    /// </summary>
    public double PIBSUF { get; set; }
    /// <summary>
    /// When null, gRed is omitted.
    /// </summary>
    public GRed? GRed { get; set; }
    public double VIBSUF { get; set; }
}

public class GIBSMun
{
    public double PIBSMun { get; set; }
    public GRed? GRed { get; set; }
    public double VIBSMun { get; set; }
}

public class GCBS
{
    public double PCBS { get; set; }
    public GRed? GRed { get; set; }
    public double VCBS { get; set; }
}

public class GRed
{
    /// <summary>
    /// pRedAliq and pAliqEfet are written with 4 places.
    /// </summary>
    public double PRedAliq { get; set; }
    public double PAliqEfet { get; set; }
}

public class Total
{
    /// <summary>
    /// The "ICMS" and "IBSCBS" prefixes keep ICMSTot and IBSCBSTot unchanged.
    /// </summary>
    public ICMSTot ICMSTot { get; set; } = new();
    public IBSCBSTot? IBSCBSTot { get; set; }
    /// <summary>
    /// VNFTot is omitted when zero.
    /// </summary>
    [DefaultValue(0d)] public double VNFTot { get; set; }
}

public class ICMSTot
{
    /// <summary>
    /// No ICMSTot field has DefaultValue, so every total is written, with zero as "0.00".
    /// </summary>
    public double VBC { get; set; }
    public double VICMS { get; set; }
    public double VICMSDeson { get; set; }
    public double VFCP { get; set; }
    public double VBCST { get; set; }
    public double VST { get; set; }
    public double VFCPST { get; set; }
    public double VFCPSTRet { get; set; }
    public double VProd { get; set; }
    public double VFrete { get; set; }
    public double VSeg { get; set; }
    public double VDesc { get; set; }
    public double VII { get; set; }
    public double VIPI { get; set; }
    public double VIPIDevol { get; set; }
    public double VPIS { get; set; }
    public double VCOFINS { get; set; }
    public double VOutro { get; set; }
    public double VNF { get; set; }
    public double VTotTrib { get; set; }
}

public class IBSCBSTot
{
    public double VBCIBSCBS { get; set; }
    /// <summary>
    /// Written as gIBS and gCBS.
    /// </summary>
    public GIBSTot GIBS { get; set; } = new();
    public GCBSTot GCBS { get; set; } = new();
}

public class GIBSTot
{
    public GIBSUFTot GIBSUF { get; set; } = new();
    public GIBSMunTot GIBSMun { get; set; } = new();
    public double VIBS { get; set; }
    public double VCredPres { get; set; }
    public double VCredPresCondSus { get; set; }
}

public class GIBSUFTot
{
    public double VDif { get; set; }
    public double VDevTrib { get; set; }
    public double VIBSUF { get; set; }
}

public class GIBSMunTot
{
    public double VDif { get; set; }
    public double VDevTrib { get; set; }
    public double VIBSMun { get; set; }
}

public class GCBSTot
{
    public double VDif { get; set; }
    public double VDevTrib { get; set; }
    public double VCBS { get; set; }
    public double VCredPres { get; set; }
    public double VCredPresCondSus { get; set; }
}

public class Transp
{
    /// <summary>
    /// ModFrete is a non-nullable enum, so modFrete is always written.
    /// </summary>
    public ModalidadeFrete ModFrete { get; set; } = ModalidadeFrete.SemOcorrenciaTransporte;
}

public class Pag
{
    /// <summary>
    /// Each payment is written as its own detPag element.
    /// </summary>
    public List<DetPag> DetPag { get; set; } = [];
    /// <summary>
    /// VTroco is omitted when zero.
    /// </summary>
    [DefaultValue(0d)] public double VTroco { get; set; }
}

public class DetPag
{
    public IndicadorPagamento IndPag { get; set; }
    /// <summary>
    /// MeioPagamento is padded to two digits, so value 1 becomes "01".
    /// </summary>
    public MeioPagamento TPag { get; set; }
    /// <summary>
    /// XPag is omitted when null, and Card likewise.
    /// </summary>
    public string? XPag { get; set; }
    public double VPag { get; set; }
    public Card? Card { get; set; }
}

public class Card
{
    /// <summary>
    /// TpIntegra is written as the enum's integer code.
    /// </summary>
    public TipoIntegracaoPagamento TpIntegra { get; set; }
}

public class InfAdic
{
    public string InfCpl { get; set; } = "";
}
