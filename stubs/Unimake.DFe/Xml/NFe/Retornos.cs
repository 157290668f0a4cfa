// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): pedidos de consulta e
// retornos da SEFAZ (NF-e 4.00 / distribuição DF-e 1.35), e os XML de distribuição nfeProc/procEventoNFe.
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using static Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Xml.NFe;

[XmlRoot("consStatServ")]
public class ConsStatServ : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    [XmlIgnore] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpAmb")] public int TpAmbField { get => (int)TpAmb; set => TpAmb = (TipoAmbiente)value; }
    [XmlIgnore] public UFBrasil CUF { get; set; }
    [XmlElement("cUF")] public int CUFField { get => (int)CUF; set => CUF = (UFBrasil)value; }
    [XmlElement("xServ")] public string XServ { get; set; } = "STATUS";
}

[XmlRoot("distDFeInt")]
public class DistDFeInt : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.35";
    [XmlIgnore] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpAmb")] public int TpAmbField { get => (int)TpAmb; set => TpAmb = (TipoAmbiente)value; }
    [XmlIgnore] public UFBrasil CUFAutor { get; set; }
    [XmlElement("cUFAutor")] public int CUFAutorField { get => (int)CUFAutor; set => CUFAutor = (UFBrasil)value; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("distNSU")] public DistNSU? DistNSU { get; set; }
}

public class DistNSU
{
    [XmlElement("ultNSU")] public string UltNSU { get; set; } = "000000000000000";
}

/// <summary>Campos comuns aos retornos da SEFAZ.</summary>
public abstract class RetornoBase : XMLBase
{
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
}

[XmlRoot("retEnviNFe")]
public class RetEnviNFe : RetornoBase
{
    [XmlElement("protNFe")] public ProtNFe? ProtNFe { get; set; }
}

public class ProtNFe
{
    [XmlElement("infProt")] public InfProt? InfProt { get; set; }
}

public class InfProt
{
    [XmlElement("chNFe")] public string? ChNFe { get; set; }
    [XmlElement("nProt")] public string? NProt { get; set; }
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
}

[XmlRoot("retConsSitNFe")]
public class RetConsSitNFe : RetornoBase
{
    [XmlElement("protNFe")] public ProtNFe? ProtNFe { get; set; }
}

[XmlRoot("retConsStatServ")]
public class RetConsStatServ : RetornoBase
{
    [XmlElement("verAplic")] public string? VerAplic { get; set; }
    [XmlIgnore] public DateTimeOffset DhRecbto { get; set; }
    [XmlElement("dhRecbto")] public string DhRecbtoField { get => DataHora(DhRecbto); set => DhRecbto = DataHora(value); }
    [XmlElement("tMed")] public int TMed { get; set; }
}

[XmlRoot("retEnvEvento")]
public class RetEnvEvento : RetornoBase
{
    [XmlElement("retEvento")] public List<RetEvento> RetEvento { get; set; } = new();
}

public class RetEvento
{
    [XmlElement("infEvento")] public InfEventoRet? InfEvento { get; set; }
}

public class InfEventoRet
{
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
    [XmlIgnore] public DateTimeOffset DhRegEvento { get; set; }
    [XmlElement("dhRegEvento")] public string DhRegEventoField { get => DataHora(DhRegEvento); set => DhRegEvento = DataHora(value); }
    [XmlElement("nProt")] public string? NProt { get; set; }
}

[XmlRoot("retInutNFe")]
public class RetInutNFe : XMLBase
{
    [XmlElement("infInut")] public InfInutRet? InfInut { get; set; }
}

public class InfInutRet
{
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string? XMotivo { get; set; }
    [XmlIgnore] public DateTimeOffset DhRecbto { get; set; }
    [XmlElement("dhRecbto")] public string DhRecbtoField { get => DataHora(DhRecbto); set => DhRecbto = DataHora(value); }
    [XmlElement("nProt")] public string? NProt { get; set; }
}

[XmlRoot("retDistDFeInt")]
public class RetDistDFeInt : RetornoBase
{
    [XmlElement("ultNSU")] public string? UltNSU { get; set; }
    [XmlElement("maxNSU")] public string? MaxNSU { get; set; }
    [XmlArray("loteDistDFeInt"), XmlArrayItem("docZip")] public List<DocZip> LoteDistDFeInt { get; set; } = new();
}

/// <summary>Documento distribuído: XML compactado (gzip) em base64, com o NSU e o schema.</summary>
public class DocZip
{
    [XmlAttribute("NSU")] public string NSU { get; set; } = "";
    [XmlAttribute("schema")] public string Schema { get; set; } = "";
    [XmlText] public string Conteudo { get; set; } = "";
}

/// <summary>NF-e autorizada para distribuição: a NFe assinada + o protNFe da SEFAZ.</summary>
[XmlRoot("nfeProc")]
public class NfeProc : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    [XmlAnyElement] public XmlElement[] Conteudo { get; set; } = Array.Empty<XmlElement>();
}

/// <summary>Evento registrado para distribuição: o evento assinado + o retEvento da SEFAZ.</summary>
[XmlRoot("procEventoNFe")]
public class ProcEventoNFe : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.00";
    [XmlAnyElement] public XmlElement[] Conteudo { get; set; } = Array.Empty<XmlElement>();
}
