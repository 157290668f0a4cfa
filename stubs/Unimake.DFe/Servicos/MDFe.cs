// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): serviços do MDF-e 3.00 —
// autorização síncrona (calcula chave, Id, cMDF, cDV e o infMDFeSupl/qrCodMDFe; assina infMDFe) e eventos.
using System.Xml;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.MDFe;
using NS = Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Servicos.MDFe;

public class AutorizacaoSinc : ServicoBase
{
    public AutorizacaoSinc(global::Unimake.Business.DFe.Xml.MDFe.MDFe mdfe, Configuracao configuracao) : base(configuracao)
    {
        var inf = mdfe.InfMDFe;
        if (string.IsNullOrWhiteSpace(inf.Id))
        {
            var ide = inf.Ide;
            ide.CMDF ??= ChaveAcesso.CodigoNumerico(inf.Emit.CNPJ ?? "", (int)ide.Mod, ide.Serie, ide.NMDF);
            var chave = ChaveAcesso.Montar((int)ide.CUF, ide.DhEmi, inf.Emit.CNPJ ?? "", (int)ide.Mod, ide.Serie, ide.NMDF, (int)ide.TpEmis, ide.CMDF);
            ide.CDV = chave[43] - '0';
            inf.Id = "MDFe" + chave;
        }
        var doc = XMLUtility.Serializar(mdfe);
        var supl = doc.CreateElement("infMDFeSupl", NS.NsMDFe);
        // The QR code points at the configured local server, whereas a real MDF-e QR code points
        // at the SEFAZ consultation page.
        supl.AppendChild(doc.CreateElement("qrCodMDFe", NS.NsMDFe)).InnerText =
            $"{Transmissao.UrlBase()}/mdfe/qrcode?chMDFe={inf.Id!.Substring(4)}&tpAmb={(int)inf.Ide.TpAmb}";
        doc.DocumentElement!.AppendChild(supl);
        Preparar(doc, "infMDFe");
    }

    protected override string Servico => "mdfe/autorizacao";
    public RetMDFe Result { get; private set; } = null!;

    /// <summary>mdfeProc do MDF-e autorizado, pela chave.</summary>
    public Dictionary<string, MdfeProc> MDFeProcResults { get; } = new();

    protected override void TratarRetorno()
    {
        Result = XMLUtility.Deserializar<RetMDFe>(RetornoWSString);
        MDFeProcResults.Clear();
        var prot = Elemento(Carregar(RetornoWSString), "protMDFe");
        if (prot is not null && Texto(prot, "cStat") == "100")
            MDFeProcResults[Texto(prot, "chMDFe")] = new MdfeProc { Conteudo = new[] { Copia(ConteudoXMLAssinado!.DocumentElement!), Copia(prot) } };
    }
}

public class RecepcaoEvento : ServicoBase
{
    public RecepcaoEvento(string conteudoXML, Configuracao configuracao) : base(configuracao) =>
        Preparar(Carregar(conteudoXML), "infEvento");

    protected override string Servico => "mdfe/recepcaoevento";
    public RetEventoMDFe Result { get; private set; } = null!;

    /// <summary>procEventoMDFe do evento registrado (cStat 135/136); nulo se rejeitado.</summary>
    public ProcEventoMDFe? ProcEventoMDFeResult { get; private set; }

    protected override void TratarRetorno()
    {
        Result = XMLUtility.Deserializar<RetEventoMDFe>(RetornoWSString);
        var ret = Carregar(RetornoWSString).DocumentElement!;
        if (Texto(ret, "cStat") is "135" or "136")
            ProcEventoMDFeResult = new ProcEventoMDFe { Conteudo = new[] { Copia(ConteudoXMLAssinado!.DocumentElement!), Copia(ret) } };
    }
}
