// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): modelo XML da NF-e/NFC-e 4.00
// (enviNFe/NFe/infNFe), com os nomes de tag e a ordem do leiaute oficial. Os campos "...Field" são a forma
// textual (código/formatação do leiaute) de cada propriedade; opcionais vazios/zerados ficam fora do XML.
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using static Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Xml.NFe;

/// <summary>
/// Models the enviNFe batch for XmlSerializer. EnviNFe holds a list of NFe, and each NFe wraps one
/// InfNFe whose child groups are declared in the order the serializer writes them: ide, emit, dest,
/// entrega, det items, totals, transport, billing, payment and additional info. Enum and numeric
/// values live in [XmlIgnore] properties. The element that is actually serialized is a companion
/// "...Field" property, which turns the value into text on write and parses it back on read through
/// the Leiaute helpers. Optional groups are nullable references, and XmlSerializer writes no
/// element for a null reference.
/// </summary>
[XmlRoot("enviNFe")]
public class EnviNFe : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    [XmlElement("idLote")] public string IdLote { get; set; } = "1";
    [XmlIgnore] public SimNao IndSinc { get; set; }
    [XmlElement("indSinc")] public int IndSincField { get => (int)IndSinc; set => IndSinc = (SimNao)value; }
    [XmlElement("NFe")] public List<NFe> NFe { get; set; } = new();
}

[XmlRoot("NFe")]
public class NFe : XMLBase
{
    [XmlElement("infNFe")] public InfNFe InfNFeField { get; set; } = new();
}

public class InfNFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    /// <summary>"NFe" + chave de acesso; calculado pelo serviço de autorização quando vazio.</summary>
    [XmlAttribute("Id")] public string? Id { get; set; }
    [XmlElement("ide")] public Ide Ide { get; set; } = new();
    [XmlElement("emit")] public Emit Emit { get; set; } = new();
    [XmlElement("dest")] public Dest? Dest { get; set; }
    [XmlElement("entrega")] public Entrega? Entrega { get; set; }
    [XmlElement("det")] public List<Det> Det { get; set; } = new();
    [XmlElement("total")] public Total Total { get; set; } = new();
    [XmlElement("transp")] public Transp Transp { get; set; } = new();
    [XmlElement("cobr")] public Cobr? Cobr { get; set; }
    [XmlElement("pag")] public Pag Pag { get; set; } = new();
    [XmlElement("infAdic")] public InfAdic? InfAdic { get; set; }
    [XmlElement("infRespTec")] public InfRespTec? InfRespTec { get; set; }
}

public class Ide
{
    [XmlIgnore] public UFBrasil CUF { get; set; }
    [XmlElement("cUF")] public int CUFField { get => (int)CUF; set => CUF = (UFBrasil)value; }
    [XmlElement("cNF")] public string? CNF { get; set; }
    [XmlElement("natOp")] public string NatOp { get; set; } = "";
    [XmlIgnore] public ModeloDFe Mod { get; set; }
    [XmlElement("mod")] public int ModField { get => (int)Mod; set => Mod = (ModeloDFe)value; }
    [XmlElement("serie")] public int Serie { get; set; }
    [XmlElement("nNF")] public int NNF { get; set; }
    [XmlIgnore] public DateTimeOffset DhEmi { get; set; }
    [XmlElement("dhEmi")] public string DhEmiField { get => DataHora(DhEmi); set => DhEmi = DataHora(value); }
    [XmlIgnore] public TipoOperacao TpNF { get; set; }
    [XmlElement("tpNF")] public int TpNFField { get => (int)TpNF; set => TpNF = (TipoOperacao)value; }
    [XmlIgnore] public DestinoOperacao IdDest { get; set; }
    [XmlElement("idDest")] public int IdDestField { get => (int)IdDest; set => IdDest = (DestinoOperacao)value; }
    [XmlElement("cMunFG")] public int CMunFG { get; set; }
    [XmlIgnore] public FormatoImpressaoDANFE TpImp { get; set; }
    [XmlElement("tpImp")] public int TpImpField { get => (int)TpImp; set => TpImp = (FormatoImpressaoDANFE)value; }
    [XmlIgnore] public TipoEmissao TpEmis { get; set; } = TipoEmissao.Normal;
    [XmlElement("tpEmis")] public int TpEmisField { get => (int)TpEmis; set => TpEmis = (TipoEmissao)value; }
    [XmlElement("cDV")] public int CDV { get; set; }
    [XmlIgnore] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpAmb")] public int TpAmbField { get => (int)TpAmb; set => TpAmb = (TipoAmbiente)value; }
    [XmlIgnore] public FinalidadeNFe FinNFe { get; set; } = FinalidadeNFe.Normal;
    [XmlElement("finNFe")] public int FinNFeField { get => (int)FinNFe; set => FinNFe = (FinalidadeNFe)value; }
    [XmlIgnore] public SimNao IndFinal { get; set; }
    [XmlElement("indFinal")] public int IndFinalField { get => (int)IndFinal; set => IndFinal = (SimNao)value; }
    [XmlIgnore] public IndicadorPresenca IndPres { get; set; }
    [XmlElement("indPres")] public int IndPresField { get => (int)IndPres; set => IndPres = (IndicadorPresenca)value; }
    [XmlIgnore] public IndicadorIntermediario? IndIntermed { get; set; }
    [XmlElement("indIntermed")] public string? IndIntermedField { get => IndIntermed is null ? null : ((int)IndIntermed).ToString(); set => IndIntermed = value is null ? null : (IndicadorIntermediario)I(value); }
    [XmlIgnore] public ProcessoEmissao ProcEmi { get; set; }
    [XmlElement("procEmi")] public int ProcEmiField { get => (int)ProcEmi; set => ProcEmi = (ProcessoEmissao)value; }
    [XmlElement("verProc")] public string VerProc { get; set; } = "";
}

public class Emit
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("xNome")] public string XNome { get; set; } = "";
    [XmlElement("xFant")] public string? XFant { get; set; }
    [XmlElement("enderEmit")] public EnderEmit EnderEmit { get; set; } = new();
    [XmlElement("IE")] public string? IE { get; set; }
    [XmlIgnore] public CRT CRT { get; set; }
    [XmlElement("CRT")] public int CRTField { get => (int)CRT; set => CRT = (CRT)value; }
}

public class EnderEmit
{
    [XmlElement("xLgr")] public string XLgr { get; set; } = "";
    [XmlElement("nro")] public string Nro { get; set; } = "";
    [XmlElement("xCpl")] public string? XCpl { get; set; }
    [XmlElement("xBairro")] public string XBairro { get; set; } = "";
    [XmlElement("cMun")] public int CMun { get; set; }
    [XmlElement("xMun")] public string XMun { get; set; } = "";
    [XmlElement("UF")] public UFBrasil UF { get; set; }
    [XmlElement("CEP")] public string? CEP { get; set; }
    [XmlElement("cPais")] public int CPais { get; set; }
    [XmlElement("xPais")] public string? XPais { get; set; }
    [XmlElement("fone")] public string? Fone { get; set; }
}

public class EnderDest : EnderEmit { }

public class Dest
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("xNome")] public string? XNome { get; set; }
    [XmlElement("enderDest")] public EnderDest? EnderDest { get; set; }
    [XmlIgnore] public IndicadorIEDestinatario IndIEDest { get; set; } = IndicadorIEDestinatario.NaoContribuinte;
    [XmlElement("indIEDest")] public int IndIEDestField { get => (int)IndIEDest; set => IndIEDest = (IndicadorIEDestinatario)value; }
    [XmlElement("IE")] public string? IE { get; set; }
    [XmlElement("email")] public string? Email { get; set; }
}

public class Entrega
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("xLgr")] public string XLgr { get; set; } = "";
    [XmlElement("nro")] public string Nro { get; set; } = "";
    [XmlElement("xCpl")] public string? XCpl { get; set; }
    [XmlElement("xBairro")] public string XBairro { get; set; } = "";
    [XmlElement("cMun")] public int CMun { get; set; }
    [XmlElement("xMun")] public string XMun { get; set; } = "";
    [XmlElement("UF")] public UFBrasil UF { get; set; }
    [XmlElement("CEP")] public string? CEP { get; set; }
    [XmlElement("cPais")] public int CPais { get; set; }
    [XmlElement("xPais")] public string? XPais { get; set; }
}

public class Det
{
    [XmlAttribute("nItem")] public int NItem { get; set; }
    [XmlElement("prod")] public Prod Prod { get; set; } = new();
    [XmlElement("imposto")] public Imposto Imposto { get; set; } = new();
}

public class Prod
{
    [XmlElement("cProd")] public string CProd { get; set; } = "";
    [XmlIgnore] public string? CEAN { get; set; }
    [XmlElement("cEAN")] public string CEANField { get => string.IsNullOrWhiteSpace(CEAN) ? "SEM GTIN" : CEAN!; set => CEAN = value; }
    [XmlElement("xProd")] public string XProd { get; set; } = "";
    [XmlElement("NCM")] public string NCM { get; set; } = "";
    [XmlElement("CEST")] public string? CEST { get; set; }
    [XmlElement("CFOP")] public string CFOP { get; set; } = "";
    [XmlElement("uCom")] public string UCom { get; set; } = "";
    [XmlIgnore] public decimal QCom { get; set; }
    [XmlElement("qCom")] public string QComField { get => QCom.ToString("0.0###", Inv); set => QCom = Dec(value); }
    [XmlIgnore] public decimal VUnCom { get; set; }
    [XmlElement("vUnCom")] public string VUnComField { get => VUnCom.ToString("0.00########", Inv); set => VUnCom = Dec(value); }
    [XmlIgnore] public double VProd { get; set; }
    [XmlElement("vProd")] public string? VProdField { get => N(VProd); set => VProd = D(value); }
    [XmlIgnore] public string? CEANTrib { get; set; }
    [XmlElement("cEANTrib")] public string CEANTribField { get => string.IsNullOrWhiteSpace(CEANTrib) ? "SEM GTIN" : CEANTrib!; set => CEANTrib = value; }
    [XmlElement("uTrib")] public string UTrib { get; set; } = "";
    [XmlIgnore] public decimal QTrib { get; set; }
    [XmlElement("qTrib")] public string QTribField { get => QTrib.ToString("0.0###", Inv); set => QTrib = Dec(value); }
    [XmlIgnore] public decimal VUnTrib { get; set; }
    [XmlElement("vUnTrib")] public string VUnTribField { get => VUnTrib.ToString("0.00########", Inv); set => VUnTrib = Dec(value); }
    [XmlIgnore] public double VFrete { get; set; }
    [XmlElement("vFrete")] public string? VFreteField { get => N(VFrete, opcional: true); set => VFrete = D(value); }
    [XmlIgnore] public double VSeg { get; set; }
    [XmlElement("vSeg")] public string? VSegField { get => N(VSeg, opcional: true); set => VSeg = D(value); }
    [XmlIgnore] public double VDesc { get; set; }
    [XmlElement("vDesc")] public string? VDescField { get => N(VDesc, opcional: true); set => VDesc = D(value); }
    [XmlIgnore] public double VOutro { get; set; }
    [XmlElement("vOutro")] public string? VOutroField { get => N(VOutro, opcional: true); set => VOutro = D(value); }
    [XmlIgnore] public SimNao IndTot { get; set; } = SimNao.Sim;
    [XmlElement("indTot")] public int IndTotField { get => (int)IndTot; set => IndTot = (SimNao)value; }
}

public class Imposto
{
    [XmlElement("ICMS")] public ICMS? ICMS { get; set; }
    [XmlElement("PIS")] public PIS? PIS { get; set; }
    [XmlElement("COFINS")] public COFINS? COFINS { get; set; }
    [XmlElement("IS")] public IS? IS { get; set; }
    [XmlElement("IBSCBS")] public IBSCBS? IBSCBS { get; set; }
}

public class ICMS
{
    [XmlElement("ICMS00")] public ICMS00? ICMS00 { get; set; }
    [XmlElement("ICMS20")] public ICMS20? ICMS20 { get; set; }
    [XmlElement("ICMS40")] public ICMS40? ICMS40 { get; set; }
    [XmlElement("ICMS60")] public ICMS60? ICMS60 { get; set; }
    [XmlElement("ICMS90")] public ICMS90? ICMS90 { get; set; }
    [XmlElement("ICMSSN101")] public ICMSSN101? ICMSSN101 { get; set; }
    [XmlElement("ICMSSN102")] public ICMSSN102? ICMSSN102 { get; set; }
    [XmlElement("ICMSSN500")] public ICMSSN500? ICMSSN500 { get; set; }
    [XmlElement("ICMSSN900")] public ICMSSN900? ICMSSN900 { get; set; }
}

public class ICMS00
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlIgnore] public ModalidadeBaseCalculoICMS ModBC { get; set; }
    [XmlElement("modBC")] public int ModBCField { get => (int)ModBC; set => ModBC = (ModalidadeBaseCalculoICMS)value; }
    [XmlIgnore] public double VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = D(value); }
    [XmlIgnore] public double PICMS { get; set; }
    [XmlElement("pICMS")] public string? PICMSField { get => N(PICMS, "0.00##"); set => PICMS = D(value); }
    [XmlIgnore] public double VICMS { get; set; }
    [XmlElement("vICMS")] public string? VICMSField { get => N(VICMS); set => VICMS = D(value); }
}

public class ICMS20
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlIgnore] public ModalidadeBaseCalculoICMS ModBC { get; set; }
    [XmlElement("modBC")] public int ModBCField { get => (int)ModBC; set => ModBC = (ModalidadeBaseCalculoICMS)value; }
    [XmlIgnore] public double PRedBC { get; set; }
    [XmlElement("pRedBC")] public string? PRedBCField { get => N(PRedBC, "0.00##"); set => PRedBC = D(value); }
    [XmlIgnore] public double VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = D(value); }
    [XmlIgnore] public double PICMS { get; set; }
    [XmlElement("pICMS")] public string? PICMSField { get => N(PICMS, "0.00##"); set => PICMS = D(value); }
    [XmlIgnore] public double VICMS { get; set; }
    [XmlElement("vICMS")] public string? VICMSField { get => N(VICMS); set => VICMS = D(value); }
}

public class ICMS40
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CST")] public string CST { get; set; } = "";
}

public class ICMS60
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CST")] public string CST { get; set; } = "";
}

public class ICMS90
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlIgnore] public ModalidadeBaseCalculoICMS? ModBC { get; set; }
    [XmlElement("modBC")] public string? ModBCField { get => ModBC is null ? null : ((int)ModBC).ToString(); set => ModBC = value is null ? null : (ModalidadeBaseCalculoICMS)I(value); }
    [XmlIgnore] public double? VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = value is null ? null : D(value); }
    [XmlIgnore] public double? PICMS { get; set; }
    [XmlElement("pICMS")] public string? PICMSField { get => N(PICMS, "0.00##"); set => PICMS = value is null ? null : D(value); }
    [XmlIgnore] public double? VICMS { get; set; }
    [XmlElement("vICMS")] public string? VICMSField { get => N(VICMS); set => VICMS = value is null ? null : D(value); }
}

public class ICMSSN101
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; } = "";
    [XmlIgnore] public double PCredSN { get; set; }
    [XmlElement("pCredSN")] public string? PCredSNField { get => N(PCredSN, "0.00##"); set => PCredSN = D(value); }
    [XmlIgnore] public double VCredICMSSN { get; set; }
    [XmlElement("vCredICMSSN")] public string? VCredICMSSNField { get => N(VCredICMSSN); set => VCredICMSSN = D(value); }
}

public class ICMSSN102
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; } = "";
}

public class ICMSSN500
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; } = "";
}

public class ICMSSN900
{
    [XmlIgnore] public OrigemMercadoria Orig { get; set; }
    [XmlElement("orig")] public int OrigField { get => (int)Orig; set => Orig = (OrigemMercadoria)value; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; } = "";
    [XmlIgnore] public ModalidadeBaseCalculoICMS? ModBC { get; set; }
    [XmlElement("modBC")] public string? ModBCField { get => ModBC is null ? null : ((int)ModBC).ToString(); set => ModBC = value is null ? null : (ModalidadeBaseCalculoICMS)I(value); }
    [XmlIgnore] public double? VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = value is null ? null : D(value); }
    [XmlIgnore] public double? PICMS { get; set; }
    [XmlElement("pICMS")] public string? PICMSField { get => N(PICMS, "0.00##"); set => PICMS = value is null ? null : D(value); }
    [XmlIgnore] public double? VICMS { get; set; }
    [XmlElement("vICMS")] public string? VICMSField { get => N(VICMS); set => VICMS = value is null ? null : D(value); }
}

public class PIS
{
    [XmlElement("PISAliq")] public PISAliq? PISAliq { get; set; }
    [XmlElement("PISNT")] public PISNT? PISNT { get; set; }
}

public class PISAliq
{
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlIgnore] public double VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = D(value); }
    [XmlIgnore] public double PPIS { get; set; }
    [XmlElement("pPIS")] public string? PPISField { get => N(PPIS, "0.00##"); set => PPIS = D(value); }
    [XmlIgnore] public double VPIS { get; set; }
    [XmlElement("vPIS")] public string? VPISField { get => N(VPIS); set => VPIS = D(value); }
}

public class PISNT
{
    [XmlElement("CST")] public string CST { get; set; } = "";
}

public class COFINS
{
    [XmlElement("COFINSAliq")] public COFINSAliq? COFINSAliq { get; set; }
    [XmlElement("COFINSNT")] public COFINSNT? COFINSNT { get; set; }
}

public class COFINSAliq
{
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlIgnore] public double VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = D(value); }
    [XmlIgnore] public double PCOFINS { get; set; }
    [XmlElement("pCOFINS")] public string? PCOFINSField { get => N(PCOFINS, "0.00##"); set => PCOFINS = D(value); }
    [XmlIgnore] public double VCOFINS { get; set; }
    [XmlElement("vCOFINS")] public string? VCOFINSField { get => N(VCOFINS); set => VCOFINS = D(value); }
}

public class COFINSNT
{
    [XmlElement("CST")] public string CST { get; set; } = "";
}

/// <summary>Imposto Seletivo do item (reforma tributária).</summary>
public class IS
{
    [XmlElement("CSTIS")] public string CSTIS { get; set; } = "";
    [XmlElement("cClassTribIS")] public string? CClassTribIS { get; set; }
    [XmlIgnore] public double VBCIS { get; set; }
    [XmlElement("vBCIS")] public string? VBCISField { get => N(VBCIS); set => VBCIS = D(value); }
    [XmlIgnore] public double PIS { get; set; }
    [XmlElement("pIS")] public string? PISField { get => N(PIS, "0.00##"); set => PIS = D(value); }
    [XmlIgnore] public double VIS { get; set; }
    [XmlElement("vIS")] public string? VISField { get => N(VIS); set => VIS = D(value); }
}

/// <summary>IBS/CBS do item (reforma tributária).</summary>
public class IBSCBS
{
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlElement("cClassTrib")] public string CClassTrib { get; set; } = "";
    [XmlElement("gIBSCBS")] public GIBSCBS? GIBSCBS { get; set; }
}

public class GIBSCBS
{
    [XmlIgnore] public double VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = D(value); }
    [XmlElement("gIBSUF")] public GIBSUF? GIBSUF { get; set; }
    [XmlElement("gIBSMun")] public GIBSMun? GIBSMun { get; set; }
    [XmlIgnore] public double VIBS { get; set; }
    [XmlElement("vIBS")] public string? VIBSField { get => N(VIBS); set => VIBS = D(value); }
    [XmlElement("gCBS")] public GCBS? GCBS { get; set; }
}

public class GIBSUF
{
    [XmlIgnore] public double PIBSUF { get; set; }
    [XmlElement("pIBSUF")] public string? PIBSUFField { get => N(PIBSUF, "0.00##"); set => PIBSUF = D(value); }
    [XmlElement("gRed")] public GRed? GRed { get; set; }
    [XmlIgnore] public double VIBSUF { get; set; }
    [XmlElement("vIBSUF")] public string? VIBSUFField { get => N(VIBSUF); set => VIBSUF = D(value); }
}

public class GIBSMun
{
    [XmlIgnore] public double PIBSMun { get; set; }
    [XmlElement("pIBSMun")] public string? PIBSMunField { get => N(PIBSMun, "0.00##"); set => PIBSMun = D(value); }
    [XmlElement("gRed")] public GRed? GRed { get; set; }
    [XmlIgnore] public double VIBSMun { get; set; }
    [XmlElement("vIBSMun")] public string? VIBSMunField { get => N(VIBSMun); set => VIBSMun = D(value); }
}

public class GCBS
{
    [XmlIgnore] public double PCBS { get; set; }
    [XmlElement("pCBS")] public string? PCBSField { get => N(PCBS, "0.00##"); set => PCBS = D(value); }
    [XmlElement("gRed")] public GRed? GRed { get; set; }
    [XmlIgnore] public double VCBS { get; set; }
    [XmlElement("vCBS")] public string? VCBSField { get => N(VCBS); set => VCBS = D(value); }
}

public class GRed
{
    [XmlIgnore] public double PRedAliq { get; set; }
    [XmlElement("pRedAliq")] public string? PRedAliqField { get => N(PRedAliq, "0.00##"); set => PRedAliq = D(value); }
    [XmlIgnore] public double PAliqEfet { get; set; }
    [XmlElement("pAliqEfet")] public string? PAliqEfetField { get => N(PAliqEfet, "0.00##"); set => PAliqEfet = D(value); }
}

public class Total
{
    [XmlElement("ICMSTot")] public ICMSTot ICMSTot { get; set; } = new();
    [XmlElement("ISTot")] public ISTot? ISTot { get; set; }
    [XmlElement("IBSCBSTot")] public IBSCBSTot? IBSCBSTot { get; set; }
}

/// <summary>Totais do ICMS: todos obrigatórios (os que o emissor não usa saem zerados).</summary>
public class ICMSTot
{
    [XmlIgnore] public double VBC { get; set; }
    [XmlElement("vBC")] public string? VBCField { get => N(VBC); set => VBC = D(value); }
    [XmlIgnore] public double VICMS { get; set; }
    [XmlElement("vICMS")] public string? VICMSField { get => N(VICMS); set => VICMS = D(value); }
    /// <summary>
    /// In this stub, vICMSDeson, vFCP, vBCST, vST, vFCPST and vFCPSTRet always serialize as "0.00",
    /// and any value read back into them is discarded by the empty setter. In Unimake.DFe, by
    /// contrast, these ICMSTot totals are settable properties.
    /// </summary>
    [XmlElement("vICMSDeson")] public string VICMSDesonField { get => "0.00"; set { } }
    [XmlElement("vFCP")] public string VFCPField { get => "0.00"; set { } }
    [XmlElement("vBCST")] public string VBCSTField { get => "0.00"; set { } }
    [XmlElement("vST")] public string VSTField { get => "0.00"; set { } }
    [XmlElement("vFCPST")] public string VFCPSTField { get => "0.00"; set { } }
    [XmlElement("vFCPSTRet")] public string VFCPSTRetField { get => "0.00"; set { } }
    [XmlIgnore] public double VProd { get; set; }
    [XmlElement("vProd")] public string? VProdField { get => N(VProd); set => VProd = D(value); }
    [XmlIgnore] public double VFrete { get; set; }
    [XmlElement("vFrete")] public string? VFreteField { get => N(VFrete); set => VFrete = D(value); }
    [XmlIgnore] public double VSeg { get; set; }
    [XmlElement("vSeg")] public string? VSegField { get => N(VSeg); set => VSeg = D(value); }
    [XmlIgnore] public double VDesc { get; set; }
    [XmlElement("vDesc")] public string? VDescField { get => N(VDesc); set => VDesc = D(value); }
    /// <summary>
    /// Likewise, vII, vIPI and vIPIDevol are fixed at "0.00" here and their setters ignore the
    /// incoming value, whereas Unimake.DFe lets callers assign them.
    /// </summary>
    [XmlElement("vII")] public string VIIField { get => "0.00"; set { } }
    [XmlElement("vIPI")] public string VIPIField { get => "0.00"; set { } }
    [XmlElement("vIPIDevol")] public string VIPIDevolField { get => "0.00"; set { } }
    [XmlIgnore] public double VPIS { get; set; }
    [XmlElement("vPIS")] public string? VPISField { get => N(VPIS); set => VPIS = D(value); }
    [XmlIgnore] public double VCOFINS { get; set; }
    [XmlElement("vCOFINS")] public string? VCOFINSField { get => N(VCOFINS); set => VCOFINS = D(value); }
    [XmlIgnore] public double VOutro { get; set; }
    [XmlElement("vOutro")] public string? VOutroField { get => N(VOutro); set => VOutro = D(value); }
    [XmlIgnore] public double VNF { get; set; }
    [XmlElement("vNF")] public string? VNFField { get => N(VNF); set => VNF = D(value); }
}

public class ISTot
{
    [XmlIgnore] public double VIS { get; set; }
    [XmlElement("vIS")] public string? VISField { get => N(VIS); set => VIS = D(value); }
}

public class IBSCBSTot
{
    [XmlIgnore] public double VBCIBSCBS { get; set; }
    [XmlElement("vBCIBSCBS")] public string? VBCIBSCBSField { get => N(VBCIBSCBS); set => VBCIBSCBS = D(value); }
    [XmlElement("gIBS")] public GIBSTot? GIBS { get; set; }
    [XmlElement("gCBS")] public GCBSTot? GCBS { get; set; }
}

public class GIBSTot
{
    [XmlElement("gIBSUF")] public GIBSUFTot? GIBSUF { get; set; }
    [XmlElement("gIBSMun")] public GIBSMunTot? GIBSMun { get; set; }
    [XmlIgnore] public double VIBS { get; set; }
    [XmlElement("vIBS")] public string? VIBSField { get => N(VIBS); set => VIBS = D(value); }
    [XmlElement("vCredPres")] public string VCredPresField { get => "0.00"; set { } }
    [XmlElement("vCredPresCondSus")] public string VCredPresCondSusField { get => "0.00"; set { } }
}

public class GIBSUFTot
{
    [XmlElement("vDif")] public string VDifField { get => "0.00"; set { } }
    [XmlElement("vDevTrib")] public string VDevTribField { get => "0.00"; set { } }
    [XmlIgnore] public double VIBSUF { get; set; }
    [XmlElement("vIBSUF")] public string? VIBSUFField { get => N(VIBSUF); set => VIBSUF = D(value); }
}

public class GIBSMunTot
{
    [XmlElement("vDif")] public string VDifField { get => "0.00"; set { } }
    [XmlElement("vDevTrib")] public string VDevTribField { get => "0.00"; set { } }
    [XmlIgnore] public double VIBSMun { get; set; }
    [XmlElement("vIBSMun")] public string? VIBSMunField { get => N(VIBSMun); set => VIBSMun = D(value); }
}

public class GCBSTot
{
    [XmlElement("vDif")] public string VDifField { get => "0.00"; set { } }
    [XmlElement("vDevTrib")] public string VDevTribField { get => "0.00"; set { } }
    [XmlIgnore] public double VCBS { get; set; }
    [XmlElement("vCBS")] public string? VCBSField { get => N(VCBS); set => VCBS = D(value); }
    [XmlElement("vCredPres")] public string VCredPresField { get => "0.00"; set { } }
    [XmlElement("vCredPresCondSus")] public string VCredPresCondSusField { get => "0.00"; set { } }
}

public class Transp
{
    [XmlIgnore] public ModalidadeFrete ModFrete { get; set; } = ModalidadeFrete.SemOcorrenciaTransporte;
    [XmlElement("modFrete")] public int ModFreteField { get => (int)ModFrete; set => ModFrete = (ModalidadeFrete)value; }
    [XmlElement("transporta")] public Transporta? Transporta { get; set; }
    [XmlElement("vol")] public List<Vol>? Vol { get; set; }
}

public class Transporta
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("xNome")] public string? XNome { get; set; }
    [XmlElement("IE")] public string? IE { get; set; }
    [XmlElement("UF")] public UFBrasil? UF { get; set; }
    public bool ShouldSerializeUF() => UF.HasValue;
}

public class Vol
{
    [XmlIgnore] public double QVol { get; set; }
    [XmlElement("qVol")] public string? QVolField { get => N(QVol, "0", true); set => QVol = D(value); }
    [XmlElement("esp")] public string? Esp { get; set; }
    [XmlElement("marca")] public string? Marca { get; set; }
    [XmlIgnore] public double PesoL { get; set; }
    [XmlElement("pesoL")] public string? PesoLField { get => N(PesoL, "0.000", true); set => PesoL = D(value); }
    [XmlIgnore] public double PesoB { get; set; }
    [XmlElement("pesoB")] public string? PesoBField { get => N(PesoB, "0.000", true); set => PesoB = D(value); }
}

public class Cobr
{
    [XmlElement("fat")] public Fat? Fat { get; set; }
    [XmlElement("dup")] public List<Dup> Dup { get; set; } = new();
}

public class Fat
{
    [XmlElement("nFat")] public string? NFat { get; set; }
    [XmlIgnore] public double VOrig { get; set; }
    [XmlElement("vOrig")] public string? VOrigField { get => N(VOrig); set => VOrig = D(value); }
    [XmlIgnore] public double VDesc { get; set; }
    [XmlElement("vDesc")] public string? VDescField { get => N(VDesc); set => VDesc = D(value); }
    [XmlIgnore] public double VLiq { get; set; }
    [XmlElement("vLiq")] public string? VLiqField { get => N(VLiq); set => VLiq = D(value); }
}

public class Dup
{
    [XmlElement("nDup")] public string? NDup { get; set; }
    [XmlIgnore] public DateTime DVenc { get; set; }
    [XmlElement("dVenc")] public string DVencField { get => Data(DVenc); set => DVenc = DataHora(value).DateTime; }
    [XmlIgnore] public double VDup { get; set; }
    [XmlElement("vDup")] public string? VDupField { get => N(VDup); set => VDup = D(value); }
}

public class Pag
{
    [XmlElement("detPag")] public List<DetPag> DetPag { get; set; } = new();
    [XmlIgnore] public double VTroco { get; set; }
    [XmlElement("vTroco")] public string? VTrocoField { get => N(VTroco, opcional: true); set => VTroco = D(value); }
}

public class DetPag
{
    [XmlIgnore] public MeioPagamento TPag { get; set; }
    [XmlElement("tPag")] public string TPagField { get => ((int)TPag).ToString("00"); set => TPag = (MeioPagamento)I(value); }
    [XmlElement("xPag")] public string? XPag { get; set; }
    [XmlIgnore] public double VPag { get; set; }
    [XmlElement("vPag")] public string? VPagField { get => N(VPag); set => VPag = D(value); }
    [XmlElement("card")] public Card? Card { get; set; }
}

public class Card
{
    [XmlIgnore] public TipoIntegracaoPagamento TpIntegra { get; set; }
    [XmlElement("tpIntegra")] public int TpIntegraField { get => (int)TpIntegra; set => TpIntegra = (TipoIntegracaoPagamento)value; }
}

public class InfAdic
{
    [XmlElement("infAdFisco")] public string? InfAdFisco { get; set; }
    [XmlElement("infCpl")] public string? InfCpl { get; set; }
}

public class InfRespTec
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; } = "";
    [XmlElement("xContato")] public string XContato { get; set; } = "";
    [XmlElement("email")] public string Email { get; set; } = "";
    [XmlElement("fone")] public string Fone { get; set; } = "";
}
