// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): serviços da NFS-e padrão
// nacional — gerar NFS-e a partir da DPS (assina infDPS) e registrar evento (assina infPedReg). Rejeições vêm em
// RetornoWSString com <Codigo>, <Descricao> e <Complemento>; Result fica nulo.
using System.Xml;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFSe.NACIONAL;

namespace Unimake.Business.DFe.Servicos.NFSe;

public class GerarNfse : ServicoBase
{
    public GerarNfse(XmlDocument conteudoXML, Configuracao configuracao) : base(configuracao) =>
        Preparar(Carregar(conteudoXML.OuterXml), "infDPS");

    protected override string Servico => "nfse/dps";
    public global::Unimake.Business.DFe.Xml.NFSe.NACIONAL.NFSe.NFSe? Result { get; private set; }

    protected override void TratarRetorno() =>
        Result = Carregar(RetornoWSString).DocumentElement?.LocalName == "NFSe"
            ? XMLUtility.Deserializar<global::Unimake.Business.DFe.Xml.NFSe.NACIONAL.NFSe.NFSe>(RetornoWSString) : null;
}

public class RecepcionarEvento : ServicoBase
{
    public RecepcionarEvento(XmlDocument conteudoXML, Configuracao configuracao) : base(configuracao) =>
        Preparar(Carregar(conteudoXML.OuterXml), "infPedReg");

    protected override string Servico => "nfse/eventos";
    public Evento? Result { get; private set; }

    protected override void TratarRetorno() =>
        Result = Carregar(RetornoWSString).DocumentElement?.LocalName == "evento"
            ? XMLUtility.Deserializar<Evento>(RetornoWSString) : null;
}
