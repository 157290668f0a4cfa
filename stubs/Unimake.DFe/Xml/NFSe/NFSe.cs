// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): modelo XML da NFS-e padrão
// nacional 1.01 (DPS, pedido de registro de evento, NFS-e e evento devolvidos pelo Ambiente Nacional).
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using static Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Xml.NFSe.NACIONAL.NFSe;

/// <summary>NFS-e gerada pelo Ambiente Nacional a partir da DPS.</summary>
[XmlRoot("NFSe")]
public class NFSe : XMLBase
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.01";
    [XmlElement("infNFSe")] public InfNFSe? InfNFSe { get; set; }
    [XmlAnyElement] public XmlElement[] Assinatura { get; set; } = Array.Empty<XmlElement>();
}

/// <summary>Dados da NFS-e; os grupos emit, valores e a DPS ficam em <see cref="Conteudo"/>, na ordem recebida.</summary>
public class InfNFSe
{
    [XmlAttribute("Id")] public string Id { get; set; } = "";
    [XmlElement("xLocEmi")] public string? XLocEmi { get; set; }
    [XmlElement("xLocPrestacao")] public string? XLocPrestacao { get; set; }
    [XmlElement("nNFSe")] public string? NNFSe { get; set; }
    [XmlElement("cLocIncid")] public string? CLocIncid { get; set; }
    [XmlElement("xLocIncid")] public string? XLocIncid { get; set; }
    [XmlElement("xTribNac")] public string? XTribNac { get; set; }
    [XmlElement("verAplic")] public string? VerAplic { get; set; }
    [XmlElement("ambGer")] public string? AmbGer { get; set; }
    [XmlElement("tpEmis")] public string? TpEmis { get; set; }
    [XmlElement("procEmi")] public string? ProcEmi { get; set; }
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("dhProc")] public string? DhProc { get; set; }
    [XmlElement("nDFSe")] public string? NDFSe { get; set; }
    [XmlAnyElement] public XmlElement[] Conteudo { get; set; } = Array.Empty<XmlElement>();
}
