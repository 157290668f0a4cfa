// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): serviços da NF-e/NFC-e 4.00 —
// autorização (calcula chave, Id, cNF, cDV e o infNFeSupl da NFC-e; assina infNFe), consulta de protocolo,
// status, eventos (assina infEvento), inutilização (assina infInut) e distribuição DF-e.
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFe;
using NS = Unimake.Business.DFe.Xml.Leiaute;

namespace Unimake.Business.DFe.Servicos.NFe;

public class Autorizacao : ServicoBase
{
    public Autorizacao(EnviNFe enviNFe, Configuracao configuracao) : base(configuracao)
    {
        foreach (var nfe in enviNFe.NFe) DefinirChave(nfe.InfNFeField);
        PrepararNFe(XMLUtility.Serializar(enviNFe, null));
    }

    public Autorizacao(string conteudoXML, Configuracao configuracao) : base(configuracao) =>
        PrepararNFe(Carregar(conteudoXML));

    protected override string Servico => "nfe/autorizacao";

    public RetEnviNFe Result { get; private set; } = null!;

    /// <summary>nfeProc de cada NF-e autorizada, pela chave.</summary>
    public Dictionary<string, NfeProc> NfeProcResults { get; } = new();

    private static void DefinirChave(InfNFe inf)
    {
        if (!string.IsNullOrWhiteSpace(inf.Id)) return;
        var ide = inf.Ide;
        ide.CNF ??= ChaveAcesso.CodigoNumerico(inf.Emit.CNPJ ?? "", (int)ide.Mod, ide.Serie, ide.NNF);
        var chave = ChaveAcesso.Montar((int)ide.CUF, ide.DhEmi, inf.Emit.CNPJ ?? "", (int)ide.Mod, ide.Serie, ide.NNF, (int)ide.TpEmis, ide.CNF);
        ide.CDV = chave[43] - '0';
        inf.Id = "NFe" + chave;
    }

    /// <summary>NFC-e: acrescenta o infNFeSupl (QR Code e URL de consulta); depois assina cada infNFe.</summary>
    private void PrepararNFe(XmlDocument doc)
    {
        foreach (var inf in doc.GetElementsByTagName("infNFe").OfType<XmlElement>().ToList())
        {
            var nfe = (XmlElement)inf.ParentNode!;
            if (Texto(inf, "mod") != "65" || Elemento(nfe, "infNFeSupl") is not null) continue;
            if (string.IsNullOrWhiteSpace(Configuracao.CSC) || Configuracao.CSCIDToken <= 0)
                throw new InvalidOperationException("Informe o CSC e o ID do CSC (CSCIDToken) para gerar o QR Code da NFC-e.");
            var chave = inf.GetAttribute("Id").Replace("NFe", "");
            var supl = doc.CreateElement("infNFeSupl", NS.NsNFe);
            supl.AppendChild(doc.CreateElement("qrCode", NS.NsNFe)).InnerText =
                ChaveAcesso.QrCodeNfce(chave, int.Parse(Texto(inf, "tpAmb")), Configuracao.CSCIDToken, Configuracao.CSC);
            // The urlChave here is the configured stub server address plus "/nfce/consulta".
            // Unimake.DFe instead takes the NFC-e consultation URL of the issuing state's SEFAZ
            // from its own service configuration.
            supl.AppendChild(doc.CreateElement("urlChave", NS.NsNFe)).InnerText = Transmissao.UrlBase() + "/nfce/consulta";
            nfe.InsertAfter(supl, inf);
        }
        Preparar(doc, "infNFe");
    }

    protected override void TratarRetorno()
    {
        Result = XMLUtility.Deserializar<RetEnviNFe>(RetornoWSString);
        NfeProcResults.Clear();
        var ret = Carregar(RetornoWSString);
        foreach (var prot in ret.GetElementsByTagName("protNFe").OfType<XmlElement>())
        {
            if (Texto(prot, "cStat") is not ("100" or "150")) continue;
            var chave = Texto(prot, "chNFe");
            var nfe = ConteudoXMLAssinado!.GetElementsByTagName("infNFe").OfType<XmlElement>()
                .FirstOrDefault(i => i.GetAttribute("Id") == "NFe" + chave)?.ParentNode as XmlElement;
            if (nfe is not null) NfeProcResults[chave] = new NfeProc { Conteudo = new[] { Copia(nfe), Copia(prot) } };
        }
    }
}

public class ConsultaProtocolo : ServicoBase
{
    public ConsultaProtocolo(string chave, TipoAmbiente tipoAmbiente, Configuracao configuracao) : base(configuracao)
    {
        XNamespace ns = NS.NsNFe;
        var x = new XElement(ns + "consSitNFe", new XAttribute("versao", "4.00"),
            new XElement(ns + "tpAmb", (int)tipoAmbiente), new XElement(ns + "xServ", "CONSULTAR"),
            new XElement(ns + "chNFe", ChaveAcesso.Digitos(chave)));
        Preparar(Carregar(x.ToString(SaveOptions.DisableFormatting)));
    }

    protected override string Servico => "nfe/consultaprotocolo";
    public RetConsSitNFe Result { get; private set; } = null!;
    protected override void TratarRetorno() => Result = XMLUtility.Deserializar<RetConsSitNFe>(RetornoWSString);
}

public class StatusServico : ServicoBase
{
    public StatusServico(ConsStatServ consStatServ, Configuracao configuracao) : base(configuracao) =>
        Preparar(XMLUtility.Serializar(consStatServ));

    protected override string Servico => "nfe/statusservico";
    public RetConsStatServ Result { get; private set; } = null!;
    protected override void TratarRetorno() => Result = XMLUtility.Deserializar<RetConsStatServ>(RetornoWSString);
}

public class RecepcaoEvento : ServicoBase
{
    public RecepcaoEvento(string conteudoXML, Configuracao configuracao) : base(configuracao) =>
        Preparar(Carregar(conteudoXML), "infEvento");

    protected override string Servico => "nfe/recepcaoevento";
    public RetEnvEvento Result { get; private set; } = null!;

    /// <summary>procEventoNFe de cada evento registrado (cStat 135, 136 ou 155).</summary>
    public List<ProcEventoNFe> ProcEventoNFeResult { get; } = new();

    protected override void TratarRetorno()
    {
        Result = XMLUtility.Deserializar<RetEnvEvento>(RetornoWSString);
        ProcEventoNFeResult.Clear();
        var eventos = ConteudoXMLAssinado!.GetElementsByTagName("evento").OfType<XmlElement>().ToList();
        foreach (var ret in Carregar(RetornoWSString).GetElementsByTagName("retEvento").OfType<XmlElement>())
        {
            if (Texto(ret, "cStat") is not ("135" or "136" or "155")) continue;
            var ev = eventos.FirstOrDefault(e => Texto(e, "chNFe") == Texto(ret, "chNFe") && Texto(e, "tpEvento") == Texto(ret, "tpEvento")
                                                 && Texto(e, "nSeqEvento") == Texto(ret, "nSeqEvento"));
            if (ev is not null) ProcEventoNFeResult.Add(new ProcEventoNFe { Conteudo = new[] { Copia(ev), Copia(ret) } });
        }
    }
}

public class Inutilizacao : ServicoBase
{
    public Inutilizacao(string conteudoXML, Configuracao configuracao) : base(configuracao) =>
        Preparar(Carregar(conteudoXML), "infInut");

    protected override string Servico => "nfe/inutilizacao";
    public RetInutNFe Result { get; private set; } = null!;
    protected override void TratarRetorno() => Result = XMLUtility.Deserializar<RetInutNFe>(RetornoWSString);
}

public class DistribuicaoDFe : ServicoBase
{
    public DistribuicaoDFe(DistDFeInt distDFeInt, Configuracao configuracao) : base(configuracao) =>
        Preparar(XMLUtility.Serializar(distDFeInt));

    protected override string Servico => "nfe/distribuicaodfe";
    public RetDistDFeInt Result { get; private set; } = null!;
    protected override void TratarRetorno() => Result = XMLUtility.Deserializar<RetDistDFeInt>(RetornoWSString);

    /// <summary>Descompacta os documentos recebidos e grava cada um na pasta: "{chave}-procNFe.xml",
    /// "{chave}_{tpEvento}_{seq}-procEventoNFe.xml" (ou "{NSU}.xml"); os resumos só se <paramref name="saveXMLSummary"/>.</summary>
    public void GravarXMLDocZIP(string folder, bool saveXMLSummary, bool fileNameWithNSU)
    {
        Directory.CreateDirectory(folder);
        foreach (var doc in Result?.LoteDistDFeInt ?? new List<DocZip>())
        {
            var resumo = doc.Schema.StartsWith("res", StringComparison.OrdinalIgnoreCase);
            if (resumo && !saveXMLSummary) continue;
            using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(doc.Conteudo.Trim())), CompressionMode.Decompress);
            using var r = new StreamReader(gz, System.Text.Encoding.UTF8);
            var xml = r.ReadToEnd();
            var x = XDocument.Parse(xml);
            string V(string n) => x.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value ?? "";
            var tipo = x.Root!.Name.LocalName;
            var nome = fileNameWithNSU ? doc.NSU
                : tipo == "procEventoNFe" ? $"{V("chNFe")}_{V("tpEvento")}_{V("nSeqEvento")}-procEventoNFe"
                : tipo == "nfeProc" ? V("chNFe") + "-procNFe"
                : $"{V("chNFe")}-{tipo}";
            File.WriteAllText(Path.Combine(folder, nome + ".xml"), xml);
        }
    }
}
