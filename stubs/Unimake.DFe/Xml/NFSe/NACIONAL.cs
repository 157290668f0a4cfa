// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): modelo XML da NFS-e padrão
// nacional 1.01 (DPS, pedido de registro de evento, NFS-e e evento devolvidos pelo Ambiente Nacional).
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using static Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Xml.NFSe.NACIONAL;

[XmlRoot("DPS")]
public class DPS : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.01";
    [XmlElement("infDPS")] public InfDPS InfDPS { get; set; } = new();
}

/// <summary>
/// Only part of the national infDPS layout is modelled here; groups of the real layout such as the
/// intermediary (interm) and the substituted document (subst) are absent.
/// </summary>
public class InfDPS
{
    [XmlAttribute("Id")] public string Id { get; set; } = "";
    [XmlIgnore] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpAmb")] public int TpAmbField { get => (int)TpAmb; set => TpAmb = (TipoAmbiente)value; }
    [XmlIgnore] public DateTimeOffset DhEmi { get; set; }
    [XmlElement("dhEmi")] public string DhEmiField { get => DataHora(DhEmi); set => DhEmi = DataHora(value); }
    [XmlElement("verAplic")] public string VerAplic { get; set; } = "";
    [XmlElement("serie")] public string Serie { get; set; } = "";
    [XmlElement("nDPS")] public string NDPS { get; set; } = "";
    [XmlIgnore] public DateTimeOffset DCompet { get; set; }
    [XmlElement("dCompet")] public string DCompetField { get => Data(DCompet); set => DCompet = DataHora(value); }
    [XmlIgnore] public TipoEmitenteNFSe TpEmit { get; set; }
    [XmlElement("tpEmit")] public int TpEmitField { get => (int)TpEmit; set => TpEmit = (TipoEmitenteNFSe)value; }
    [XmlElement("cLocEmi")] public int CLocEmi { get; set; }
    [XmlElement("prest")] public Prest Prest { get; set; } = new();
    [XmlElement("toma")] public Toma? Toma { get; set; }
    [XmlElement("serv")] public Serv Serv { get; set; } = new();
    [XmlElement("valores")] public Valores Valores { get; set; } = new();
    [XmlElement("IBSCBS")] public IBSCBS? IBSCBS { get; set; }
}

public class Prest
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("IM")] public string? IM { get; set; }
    [XmlElement("regTrib")] public RegTrib RegTrib { get; set; } = new();
}

public class RegTrib
{
    [XmlIgnore] public OptSimplesNacional OpSimpNac { get; set; }
    [XmlElement("opSimpNac")] public int OpSimpNacField { get => (int)OpSimpNac; set => OpSimpNac = (OptSimplesNacional)value; }
    [XmlIgnore] public RegApTribSN? RegApTribSN { get; set; }
    [XmlElement("regApTribSN")] public string? RegApTribSNField { get => RegApTribSN is null ? null : ((int)RegApTribSN).ToString(); set => RegApTribSN = value is null ? null : (RegApTribSN)I(value); }
    [XmlIgnore] public RegEspTrib RegEspTrib { get; set; }
    [XmlElement("regEspTrib")] public int RegEspTribField { get => (int)RegEspTrib; set => RegEspTrib = (RegEspTrib)value; }
}

public class Toma
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("xNome")] public string XNome { get; set; } = "";
}

public class Serv
{
    [XmlElement("locPrest")] public LocPrest LocPrest { get; set; } = new();
    [XmlElement("cServ")] public CServ CServ { get; set; } = new();
}

public class LocPrest
{
    [XmlElement("cLocPrestacao")] public int CLocPrestacao { get; set; }
}

public class CServ
{
    [XmlElement("cTribNac")] public string CTribNac { get; set; } = "";
    [XmlElement("cTribMun")] public string? CTribMun { get; set; }
    [XmlElement("xDescServ")] public string XDescServ { get; set; } = "";
}

public class Valores
{
    [XmlElement("vServPrest")] public VServPrest VServPrest { get; set; } = new();
    [XmlElement("vDescCondIncond")] public VDescCondIncond? vDescCondIncond { get; set; }
    [XmlElement("vDedRed")] public VDedRed? VDedRed { get; set; }
    [XmlElement("trib")] public Trib Trib { get; set; } = new();
}

public class VServPrest
{
    [XmlIgnore] public double VServ { get; set; }
    [XmlElement("vServ")] public string? VServField { get => N(VServ); set => VServ = D(value); }
}

public class VDescCondIncond
{
    [XmlIgnore] public double VDescIncond { get; set; }
    [XmlElement("vDescIncond")] public string? VDescIncondField { get => N(VDescIncond, opcional: true); set => VDescIncond = D(value); }
    [XmlIgnore] public double VDescCond { get; set; }
    [XmlElement("vDescCond")] public string? VDescCondField { get => N(VDescCond, opcional: true); set => VDescCond = D(value); }
}

public class VDedRed
{
    [XmlIgnore] public double VDR { get; set; }
    [XmlElement("vDR")] public string? VDRField { get => N(VDR); set => VDR = D(value); }
}

public class Trib
{
    [XmlElement("tribMun")] public TribMun TribMun { get; set; } = new();
    [XmlElement("totTrib")] public TotTrib TotTrib { get; set; } = new();
}

public class TribMun
{
    [XmlIgnore] public TribISSQN TribISSQN { get; set; }
    [XmlElement("tribISSQN")] public int TribISSQNField { get => (int)TribISSQN; set => TribISSQN = (TribISSQN)value; }
    [XmlElement("exigSusp")] public ExigSusp? ExigSusp { get; set; }
    [XmlIgnore] public TipoRetencaoISSQN TpRetISSQN { get; set; }
    [XmlElement("tpRetISSQN")] public int TpRetISSQNField { get => (int)TpRetISSQN; set => TpRetISSQN = (TipoRetencaoISSQN)value; }
    [XmlIgnore] public double PAliq { get; set; }
    [XmlElement("pAliq")] public string? PAliqField { get => N(PAliq, opcional: true); set => PAliq = D(value); }
}

public class ExigSusp
{
    [XmlIgnore] public TipoExigibilidadeSuspensa TpSusp { get; set; }
    [XmlElement("tpSusp")] public int TpSuspField { get => (int)TpSusp; set => TpSusp = (TipoExigibilidadeSuspensa)value; }
    [XmlElement("nProcesso")] public string NProcesso { get; set; } = "";
}

public class TotTrib
{
    [XmlElement("vTotTrib")] public VTotTrib? VTotTrib { get; set; }
}

public class VTotTrib
{
    [XmlIgnore] public double VTotTribFed { get; set; }
    [XmlElement("vTotTribFed")] public string? VTotTribFedField { get => N(VTotTribFed); set => VTotTribFed = D(value); }
    [XmlIgnore] public double VTotTribEst { get; set; }
    [XmlElement("vTotTribEst")] public string? VTotTribEstField { get => N(VTotTribEst); set => VTotTribEst = D(value); }
    [XmlIgnore] public double VTotTribMun { get; set; }
    [XmlElement("vTotTribMun")] public string? VTotTribMunField { get => N(VTotTribMun); set => VTotTribMun = D(value); }
}

/// <summary>Grupo IBS/CBS da DPS (reforma tributária).</summary>
public class IBSCBS
{
    [XmlIgnore] public FinalidadeNFSeRTC FinNFSe { get; set; }
    [XmlElement("finNFSe")] public int FinNFSeField { get => (int)FinNFSe; set => FinNFSe = (FinalidadeNFSeRTC)value; }
    [XmlIgnore] public IndicadorFinalNFSeRTC IndFinal { get; set; }
    [XmlElement("indFinal")] public int IndFinalField { get => (int)IndFinal; set => IndFinal = (IndicadorFinalNFSeRTC)value; }
    [XmlElement("cIndOp")] public string CIndOp { get; set; } = "";
    [XmlIgnore] public IndicadorDestinatarioNFSeRTC IndDest { get; set; }
    [XmlElement("indDest")] public int IndDestField { get => (int)IndDest; set => IndDest = (IndicadorDestinatarioNFSeRTC)value; }
    [XmlElement("valores")] public IBSCBSValores Valores { get; set; } = new();
}

public class IBSCBSValores
{
    [XmlElement("trib")] public IBSCBSValoresTrib Trib { get; set; } = new();
}

public class IBSCBSValoresTrib
{
    [XmlElement("gIBSCBS")] public GIBSCBS GIBSCBS { get; set; } = new();
}

public class GIBSCBS
{
    [XmlElement("CST")] public string CST { get; set; } = "";
    [XmlElement("cClassTrib")] public string CClassTrib { get; set; } = "";
}

/// <summary>Pedido de registro de evento da NFS-e (cancelamento 101101).</summary>
[XmlRoot("pedRegEvento")]
public class PedRegEvento : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.01";
    [XmlElement("infPedReg")] public InfPedReg InfPedReg { get; set; } = new();
}

public class InfPedReg
{
    [XmlAttribute("Id")] public string Id { get; set; } = "";
    [XmlIgnore] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpAmb")] public int TpAmbField { get => (int)TpAmb; set => TpAmb = (TipoAmbiente)value; }
    [XmlElement("verAplic")] public string VerAplic { get; set; } = "";
    [XmlIgnore] public DateTimeOffset DhEvento { get; set; }
    [XmlElement("dhEvento")] public string DhEventoField { get => DataHora(DhEvento); set => DhEvento = DataHora(value); }
    [XmlElement("CNPJAutor")] public string? CNPJAutor { get; set; }
    [XmlElement("CPFAutor")] public string? CPFAutor { get; set; }
    [XmlElement("chNFSe")] public string ChNFSe { get; set; } = "";
    /// <summary>Número do pedido: os 3 últimos dígitos do Id.</summary>
    [XmlElement("nPedRegEvento")] public string NPedRegEventoField { get => Id.Length >= 3 ? Id.Substring(Id.Length - 3) : "001"; set { } }
    [XmlElement("e101101")] public Eventos.E101101? E101101 { get; set; }
}

/// <summary>Evento registrado devolvido pelo Ambiente Nacional (contém o pedido assinado).</summary>
[XmlRoot("evento")]
public class Evento : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.01";
    [XmlElement("infEvento")] public InfEvento? InfEvento { get; set; }
    [XmlAnyElement] public XmlElement[] Assinatura { get; set; } = Array.Empty<XmlElement>();
}

public class InfEvento
{
    [XmlAttribute("Id")] public string Id { get; set; } = "";
    [XmlElement("verAplic")] public string? VerAplic { get; set; }
    [XmlElement("ambGer")] public string? AmbGer { get; set; }
    [XmlElement("nSeqEvento")] public string? NSeqEvento { get; set; }
    [XmlElement("dhProc")] public string? DhProc { get; set; }
    [XmlElement("nDFe")] public string? NDFe { get; set; }
    [XmlAnyElement] public XmlElement[] Conteudo { get; set; } = Array.Empty<XmlElement>();
}
