// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): modelo XML do MDF-e 3.00
// (modal rodoviário), com os nomes de tag e a ordem do leiaute oficial, e os retornos/XML de distribuição.
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using static Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Xml.MDFe;

[XmlRoot("MDFe")]
public class MDFe : XMLBase
{
    [XmlElement("infMDFe")] public InfMDFe InfMDFe { get; set; } = new();
}

public class InfMDFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    /// <summary>"MDFe" + chave de acesso; calculado pelo serviço de autorização quando vazio.</summary>
    [XmlAttribute("Id")] public string? Id { get; set; }
    [XmlElement("ide")] public Ide Ide { get; set; } = new();
    [XmlElement("emit")] public Emit Emit { get; set; } = new();
    [XmlElement("infModal")] public InfModal InfModal { get; set; } = new();
    [XmlElement("infDoc")] public InfDocInfMDFe InfDoc { get; set; } = new();
    [XmlElement("seg")] public List<Seg>? Seg { get; set; }
    [XmlElement("prodPred")] public ProdPred? ProdPred { get; set; }
    /// <summary>
    /// This stub's infMDFe ends at tot. Unimake.DFe's InfMDFe also maps later groups of the layout,
    /// such as infAdic and infRespTec.
    /// </summary>
    [XmlElement("tot")] public Tot Tot { get; set; } = new();
}

public class Ide
{
    [XmlIgnore] public UFBrasil CUF { get; set; }
    [XmlElement("cUF")] public int CUFField { get => (int)CUF; set => CUF = (UFBrasil)value; }
    [XmlIgnore] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpAmb")] public int TpAmbField { get => (int)TpAmb; set => TpAmb = (TipoAmbiente)value; }
    [XmlIgnore] public TipoEmitenteMDFe TpEmit { get; set; }
    [XmlElement("tpEmit")] public int TpEmitField { get => (int)TpEmit; set => TpEmit = (TipoEmitenteMDFe)value; }
    [XmlIgnore] public TipoTransportadorMDFe? TpTransp { get; set; }
    [XmlElement("tpTransp")] public string? TpTranspField { get => TpTransp is null ? null : ((int)TpTransp).ToString(); set => TpTransp = value is null ? null : (TipoTransportadorMDFe)I(value); }
    [XmlIgnore] public ModeloDFe Mod { get; set; } = ModeloDFe.MDFe;
    [XmlElement("mod")] public int ModField { get => (int)Mod; set => Mod = (ModeloDFe)value; }
    [XmlElement("serie")] public int Serie { get; set; }
    [XmlElement("nMDF")] public int NMDF { get; set; }
    [XmlElement("cMDF")] public string? CMDF { get; set; }
    [XmlElement("cDV")] public int CDV { get; set; }
    [XmlIgnore] public ModalidadeTransporteMDFe Modal { get; set; }
    [XmlElement("modal")] public int ModalField { get => (int)Modal; set => Modal = (ModalidadeTransporteMDFe)value; }
    [XmlIgnore] public DateTimeOffset DhEmi { get; set; }
    [XmlElement("dhEmi")] public string DhEmiField { get => DataHora(DhEmi); set => DhEmi = DataHora(value); }
    [XmlIgnore] public TipoEmissao TpEmis { get; set; } = TipoEmissao.Normal;
    [XmlElement("tpEmis")] public int TpEmisField { get => (int)TpEmis; set => TpEmis = (TipoEmissao)value; }
    [XmlIgnore] public ProcessoEmissao ProcEmi { get; set; }
    [XmlElement("procEmi")] public int ProcEmiField { get => (int)ProcEmi; set => ProcEmi = (ProcessoEmissao)value; }
    [XmlElement("verProc")] public string VerProc { get; set; } = "";
    [XmlElement("UFIni")] public UFBrasil UFIni { get; set; }
    [XmlElement("UFFim")] public UFBrasil UFFim { get; set; }
    [XmlElement("infMunCarrega")] public List<InfMunCarrega> InfMunCarrega { get; set; } = new();
    [XmlElement("infPercurso")] public List<InfPercurso>? InfPercurso { get; set; }
    [XmlIgnore] public DateTimeOffset DhIniViagem { get; set; }
    [XmlElement("dhIniViagem")] public string? DhIniViagemField { get => DhIniViagem == default ? null : DataHora(DhIniViagem); set => DhIniViagem = DataHora(value); }
}

public class InfMunCarrega
{
    [XmlElement("cMunCarrega")] public long CMunCarrega { get; set; }
    [XmlElement("xMunCarrega")] public string XMunCarrega { get; set; } = "";
}

public class InfPercurso
{
    [XmlElement("UFPer")] public UFBrasil UFPer { get; set; }
}

public class Emit
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("IE")] public string? IE { get; set; }
    [XmlElement("xNome")] public string XNome { get; set; } = "";
    [XmlElement("xFant")] public string? XFant { get; set; }
    [XmlElement("enderEmit")] public EnderEmit EnderEmit { get; set; } = new();
}

public class EnderEmit
{
    [XmlElement("xLgr")] public string XLgr { get; set; } = "";
    [XmlElement("nro")] public string Nro { get; set; } = "";
    [XmlElement("xBairro")] public string XBairro { get; set; } = "";
    [XmlElement("cMun")] public int CMun { get; set; }
    [XmlElement("xMun")] public string XMun { get; set; } = "";
    [XmlElement("CEP")] public string? CEP { get; set; }
    [XmlElement("UF")] public UFBrasil UF { get; set; }
    [XmlElement("fone")] public string? Fone { get; set; }
    [XmlElement("email")] public string? Email { get; set; }
}

public class InfModal
{
    [XmlAttribute("versaoModal")] public string VersaoModal { get; set; } = "3.00";
    /// <summary>
    /// Only the road modal is modelled here. Unimake.DFe's InfModal also carries the air, waterway
    /// and rail modals.
    /// </summary>
    [XmlElement("rodo")] public Rodo Rodo { get; set; } = new();
}

public class Rodo
{
    [XmlElement("infANTT")] public InfANTT? InfANTT { get; set; }
    [XmlElement("veicTracao")] public VeicTracao VeicTracao { get; set; } = new();
}

public class InfANTT
{
    [XmlElement("RNTRC")] public string? RNTRC { get; set; }
    [XmlElement("infContratante")] public List<InfContratante>? InfContratante { get; set; }
    [XmlElement("infPag")] public List<InfPag>? InfPag { get; set; }
}

public class InfContratante
{
    [XmlElement("xNome")] public string? XNome { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
}

public class InfPag
{
    [XmlElement("xNome")] public string? XNome { get; set; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("Comp")] public List<Comp> Comp { get; set; } = new();
    [XmlIgnore] public double VContrato { get; set; }
    [XmlElement("vContrato")] public string? VContratoField { get => N(VContrato); set => VContrato = D(value); }
    [XmlIgnore] public IndicadorPagamento IndPag { get; set; }
    [XmlElement("indPag")] public int IndPagField { get => (int)IndPag; set => IndPag = (IndicadorPagamento)value; }
    [XmlElement("infBanc")] public InfBanc? InfBanc { get; set; }
}

public class Comp
{
    [XmlIgnore] public TipoComponenteMDFe TpComp { get; set; }
    [XmlElement("tpComp")] public string TpCompField { get => ((int)TpComp).ToString("00"); set => TpComp = (TipoComponenteMDFe)I(value); }
    [XmlIgnore] public double VComp { get; set; }
    [XmlElement("vComp")] public string? VCompField { get => N(VComp); set => VComp = D(value); }
    [XmlElement("xComp")] public string? XComp { get; set; }
}

public class InfBanc
{
    [XmlElement("PIX")] public string? PIX { get; set; }
}

public class VeicTracao
{
    [XmlElement("placa")] public string Placa { get; set; } = "";
    [XmlElement("RENAVAM")] public string? RENAVAM { get; set; }
    [XmlElement("tara")] public int Tara { get; set; }
    [XmlElement("capKG")] public int CapKG { get; set; }
    [XmlElement("capM3")] public int CapM3 { get; set; }
    [XmlElement("condutor")] public List<Condutor> Condutor { get; set; } = new();
    [XmlIgnore] public TipoRodado TpRod { get; set; }
    [XmlElement("tpRod")] public string TpRodField { get => ((int)TpRod).ToString("00"); set => TpRod = (TipoRodado)I(value); }
    [XmlIgnore] public TipoCarroceriaMDFe TpCar { get; set; }
    [XmlElement("tpCar")] public string TpCarField { get => ((int)TpCar).ToString("00"); set => TpCar = (TipoCarroceriaMDFe)I(value); }
    [XmlElement("UF")] public UFBrasil UF { get; set; }
}

public class Condutor
{
    [XmlElement("xNome")] public string XNome { get; set; } = "";
    [XmlElement("CPF")] public string CPF { get; set; } = "";
}

public class InfDocInfMDFe
{
    [XmlElement("infMunDescarga")] public List<InfMunDescarga> InfMunDescarga { get; set; } = new();
}

public class InfMunDescarga
{
    [XmlElement("cMunDescarga")] public long CMunDescarga { get; set; }
    [XmlElement("xMunDescarga")] public string XMunDescarga { get; set; } = "";
    [XmlElement("infCTe")] public List<InfMunDescargaInfCTe>? InfCTe { get; set; }
    [XmlElement("infNFe")] public List<InfMunDescargaInfNFe>? InfNFe { get; set; }
}

public class InfMunDescargaInfCTe
{
    [XmlElement("chCTe")] public string ChCTe { get; set; } = "";
}

public class InfMunDescargaInfNFe
{
    [XmlElement("chNFe")] public string ChNFe { get; set; } = "";
}

public class Seg
{
    [XmlElement("infResp")] public InfResp InfResp { get; set; } = new();
    [XmlElement("infSeg")] public InfSeg? InfSeg { get; set; }
    [XmlElement("nApol")] public string? NApol { get; set; }
    [XmlElement("nAver")] public List<string>? NAver { get; set; }
}

public class InfResp
{
    [XmlIgnore] public ResponsavelSeguroMDFe RespSeg { get; set; }
    [XmlElement("respSeg")] public int RespSegField { get => (int)RespSeg; set => RespSeg = (ResponsavelSeguroMDFe)value; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
}

public class InfSeg
{
    [XmlElement("xSeg")] public string XSeg { get; set; } = "";
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
}

public class ProdPred
{
    [XmlIgnore] public TipoCargaMDFe TpCarga { get; set; }
    [XmlElement("tpCarga")] public string TpCargaField { get => ((int)TpCarga).ToString("00"); set => TpCarga = (TipoCargaMDFe)I(value); }
    [XmlElement("xProd")] public string XProd { get; set; } = "";
    [XmlElement("NCM")] public string? NCM { get; set; }
    [XmlElement("infLotacao")] public InfLotacao? InfLotacao { get; set; }
}

public class InfLotacao
{
    [XmlElement("infLocalCarrega")] public InfLocalCarrega InfLocalCarrega { get; set; } = new();
    [XmlElement("infLocalDescarrega")] public InfLocalDescarrega InfLocalDescarrega { get; set; } = new();
}

public class InfLocalCarrega
{
    [XmlElement("CEP")] public string CEP { get; set; } = "";
}

public class InfLocalDescarrega
{
    [XmlElement("CEP")] public string CEP { get; set; } = "";
}

public class Tot
{
    [XmlElement("qCTe")] public string? QCTeField { get => QCTe > 0 ? QCTe.ToString() : null; set => QCTe = I(value); }
    [XmlIgnore] public int QCTe { get; set; }
    [XmlElement("qNFe")] public string? QNFeField { get => QNFe > 0 ? QNFe.ToString() : null; set => QNFe = I(value); }
    [XmlIgnore] public int QNFe { get; set; }
    [XmlIgnore] public double VCarga { get; set; }
    [XmlElement("vCarga")] public string? VCargaField { get => N(VCarga); set => VCarga = D(value); }
    [XmlIgnore] public CodigoUnidadeMedidaMDFe CUnid { get; set; }
    [XmlElement("cUnid")] public string CUnidField { get => ((int)CUnid).ToString("00"); set => CUnid = (CodigoUnidadeMedidaMDFe)I(value); }
    [XmlIgnore] public double QCarga { get; set; }
    [XmlElement("qCarga")] public string? QCargaField { get => N(QCarga, "0.0000"); set => QCarga = D(value); }
}

// ---------------------------------------------------------------- retornos e distribuição

[XmlRoot("retMDFe")]
public class RetMDFe : XMLBase
{
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
    [XmlElement("protMDFe")] public ProtMDFe? ProtMDFe { get; set; }
}

public class ProtMDFe
{
    [XmlElement("infProt")] public ProtMDFeInfProt? InfProt { get; set; }
}

public class ProtMDFeInfProt
{
    [XmlElement("chMDFe")] public string? ChMDFe { get; set; }
    [XmlElement("nProt")] public string? NProt { get; set; }
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
}

[XmlRoot("retEventoMDFe")]
public class RetEventoMDFe : XMLBase
{
    /// <summary>
    /// Unimake.DFe's retEventoMDFe infEvento also maps fields such as chMDFe, tpEvento and
    /// nSeqEvento. This stub reads only cStat, xMotivo, dhRegEvento and nProt.
    /// </summary>
    [XmlElement("infEvento")] public RetEventoMDFeInfEvento? InfEvento { get; set; }
}

public class RetEventoMDFeInfEvento
{
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
    [XmlIgnore] public DateTimeOffset DhRegEvento { get; set; }
    [XmlElement("dhRegEvento")] public string DhRegEventoField { get => DataHora(DhRegEvento); set => DhRegEvento = DataHora(value); }
    [XmlElement("nProt")] public string? NProt { get; set; }
}

/// <summary>MDF-e autorizado para distribuição: o MDFe assinado + o protMDFe.</summary>
[XmlRoot("mdfeProc")]
public class MdfeProc : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    /// <summary>
    /// The stub keeps the children of mdfeProc as raw elements. Unimake.DFe exposes the signed MDFe
    /// and the protMDFe as typed properties.
    /// </summary>
    [XmlAnyElement] public XmlElement[] Conteudo { get; set; } = Array.Empty<XmlElement>();
}

/// <summary>Evento do MDF-e registrado: o eventoMDFe assinado + o retEventoMDFe.</summary>
[XmlRoot("procEventoMDFe")]
public class ProcEventoMDFe : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    [XmlAnyElement] public XmlElement[] Conteudo { get; set; } = Array.Empty<XmlElement>();
}
