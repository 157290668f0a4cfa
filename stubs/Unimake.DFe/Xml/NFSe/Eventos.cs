// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): modelo XML da NFS-e padrão
// nacional 1.01 (DPS, pedido de registro de evento, NFS-e e evento devolvidos pelo Ambiente Nacional).
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using static Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Xml.NFSe.NACIONAL.Eventos;

/// <summary>Detalhe do evento de cancelamento de NFS-e.</summary>
public class E101101
{
    [XmlElement("xDesc")] public string XDesc { get; set; } = "Cancelamento";
    [XmlIgnore] public CodigoJustificativaCancelamento CMotivo { get; set; }
    [XmlElement("cMotivo")] public int CMotivoField { get => (int)CMotivo; set => CMotivo = (CodigoJustificativaCancelamento)value; }
    [XmlElement("xMotivo")] public string XMotivo { get; set; } = "";
}
