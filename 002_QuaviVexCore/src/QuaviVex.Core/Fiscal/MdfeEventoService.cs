/*
 * Builds MDF-e event XML by hand with LINQ to XML and sends it through the Unimake RecepcaoEvento
 * service. Each public method checks its own inputs, builds the event-specific detEvento element
 * and passes it to MontarEvento. MontarEvento wraps that element in infEvento and eventoMDFe,
 * using the issuer and configuration kept from the constructor. Enviar then sends the string and
 * turns the reply into an MdfeEventoResultado. Every element name goes through X, so all nodes
 * share the MDF-e namespace, and fields that must hold only digits go through So.
 */
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.MDFe;
using Unimake.Business.DFe.Xml.MDFe;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Eventos complementares do MDF-e: Encerramento, Cancelamento e Inclusão de Condutor —
/// montados à mão e enviados pela RecepcaoEvento da Unimake (tpEvt 110112 / 110111 / 110114).
/// </summary>
public sealed class MdfeEventoService
{
    /// <summary>
    /// X applies this namespace to every element built here, including detEvento, so the event body
    /// and its envelope match.
    /// </summary>
    private const string NsMdfe = "http://www.portalfiscal.inf.br/mdfe";
    /// <summary>
    /// _emit supplies the UF used for cOrgao and the CNPJ; _cfg supplies tpAmb and the Unimake
    /// configuration used in Enviar.
    /// </summary>
    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public MdfeEventoService(Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    /// <summary>Encerramento do MDF-e (tpEvento 110112).</summary>
    public MdfeEventoResultado Encerrar(string chaveMdfe, string protocolo, DateTime dataEnc, string ufEnc, string codMunEnc)
    {
        // The closing UF is parsed by name into UFBrasil and written as its numeric value; an
        // unknown or null abbreviation falls back to the fixed code "15".
        string cUf = Enum.TryParse<UFBrasil>(ufEnc, out var ufB) ? ((int)ufB).ToString() : "15";
        // dtEnc carries only the date (yyyy-MM-dd), and nProt and cMun are reduced to digits, so
        // "1234-5" is sent as "12345".
        var detEvento = new System.Xml.Linq.XElement(X("detEvento"),
            new System.Xml.Linq.XAttribute("versaoEvento", "3.00"),
            new System.Xml.Linq.XElement(X("evEncMDFe"),
                new System.Xml.Linq.XElement(X("descEvento"), "Encerramento"),
                new System.Xml.Linq.XElement(X("nProt"), So(protocolo)),
                new System.Xml.Linq.XElement(X("dtEnc"), dataEnc.ToString("yyyy-MM-dd")),
                new System.Xml.Linq.XElement(X("cUF"), cUf),
                new System.Xml.Linq.XElement(X("cMun"), So(codMunEnc))));
        // Encerrar and Cancelar always send sequence 1.
        return Enviar(MontarEvento(chaveMdfe, "110112", 1, detEvento));
    }

    /// <summary>Cancelamento do MDF-e (tpEvento 110111) — exige justificativa ≥ 15 caracteres.</summary>
    public MdfeEventoResultado Cancelar(string chaveMdfe, string protocolo, string justificativa)
    {
        // Null becomes empty and outer spaces are trimmed before the length check, so a
        // 14-character text padded with spaces is still rejected.
        justificativa = (justificativa ?? "").Trim();
        if (justificativa.Length < 15)
            throw new InvalidOperationException("A justificativa do cancelamento deve ter no mínimo 15 caracteres.");
        var detEvento = new System.Xml.Linq.XElement(X("detEvento"),
            new System.Xml.Linq.XAttribute("versaoEvento", "3.00"),
            new System.Xml.Linq.XElement(X("evCancMDFe"),
                new System.Xml.Linq.XElement(X("descEvento"), "Cancelamento"),
                new System.Xml.Linq.XElement(X("nProt"), So(protocolo)),
                new System.Xml.Linq.XElement(X("xJust"), justificativa)));
        return Enviar(MontarEvento(chaveMdfe, "110111", 1, detEvento));
    }

    /// <summary>Inclusão de Condutor (tpEvento 110114).</summary>
    public MdfeEventoResultado IncluirCondutor(string chaveMdfe, string nomeCondutor, string cpfCondutor, int nSeq = 1)
    {
        // The CPF is counted after non-digits are removed, so "000.000.000-00" passes with 11
        // digits; a blank name or any other digit count throws before anything is built or sent.
        if (string.IsNullOrWhiteSpace(nomeCondutor) || So(cpfCondutor).Length != 11)
            throw new InvalidOperationException("Informe o nome e o CPF (11 dígitos) do condutor.");
        var detEvento = new System.Xml.Linq.XElement(X("detEvento"),
            new System.Xml.Linq.XAttribute("versaoEvento", "3.00"),
            new System.Xml.Linq.XElement(X("evIncCondutorMDFe"),
                new System.Xml.Linq.XElement(X("descEvento"), "Inclusao Condutor"),
                new System.Xml.Linq.XElement(X("condutor"),
                    new System.Xml.Linq.XElement(X("xNome"), nomeCondutor.Trim()),
                    new System.Xml.Linq.XElement(X("CPF"), So(cpfCondutor)))));
        // Only this event takes the caller's nSeq, which goes into both the Id and nSeqEvento.
        return Enviar(MontarEvento(chaveMdfe, "110114", nSeq, detEvento));
    }

    // ------------- infraestrutura -------------

    private string MontarEvento(string chave, string tpEvento, int nSeq, System.Xml.Linq.XElement detEvento)
    {
        var ch = So(chave);
        // cOrgao comes from the issuer's UF rather than the event data, with the same "15"
        // fallback used in Encerrar.
        string cOrgao = Enum.TryParse<UFBrasil>(_emit.Uf, out var ufE) ? ((int)ufE).ToString() : "15";
        // The Id is "ID" + event type + key + sequence padded to at least two digits: for 110111,
        // a 44-digit key and nSeq 1 it has 54 characters and ends in "01".
        string id = $"ID{tpEvento}{ch}{nSeq:D2}";
        // Local time plus its UTC offset, which zzz writes as, for example, -03:00.
        string dhEvento = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        var infEvento = new System.Xml.Linq.XElement(X("infEvento"),
            new System.Xml.Linq.XAttribute("Id", id),
            new System.Xml.Linq.XElement(X("cOrgao"), cOrgao),
            new System.Xml.Linq.XElement(X("tpAmb"), (int)_cfg.Ambiente),
            new System.Xml.Linq.XElement(X("CNPJ"), So(_emit.Cnpj)),
            new System.Xml.Linq.XElement(X("chMDFe"), ch),
            new System.Xml.Linq.XElement(X("dhEvento"), dhEvento),
            new System.Xml.Linq.XElement(X("tpEvento"), tpEvento),
            new System.Xml.Linq.XElement(X("nSeqEvento"), nSeq),
            detEvento);
        var doc = new System.Xml.Linq.XElement(X("eventoMDFe"),
            new System.Xml.Linq.XAttribute("versao", "3.00"),
            infEvento);
        // Returned as one unindented string, which Enviar passes straight to RecepcaoEvento.
        return new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XDeclaration("1.0", "UTF-8", null),
                doc).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Sends synchronously and maps the reply; if Result or InfEvento is missing, cStat is 0 and
    /// the strings are empty, which counts as failure instead of throwing.
    /// </summary>
    private MdfeEventoResultado Enviar(string xmlEvento)
    {
        var config = UnimakeConfig.Montar(_cfg, TipoDFe.MDFe);
        var recepcao = new RecepcaoEvento(xmlEvento, config);
        recepcao.Executar();

        var retInf = recepcao.Result?.InfEvento;
        int cStat = retInf?.CStat ?? 0;
        string motivo = retInf?.XMotivo ?? "";
        string protocolo = retInf?.NProt ?? "";
        string dataHora = retInf?.DhRegEvento.ToString("dd/MM/yyyy HH:mm:ss") ?? "";

        // 135 = Evento registrado e vinculado | 136 = Evento registrado, não vinculado (foi aceito)
        bool sucesso = cStat is 135 or 136;
        // The processed XML is built only for accepted events, and any exception while serializing
        // it is swallowed, so a registered event still returns success with an empty XmlProc.
        string xmlProc = "";
        try
        {
            // Parte final do XML de evento aceito (eventoMDFe + retEventoMDFe) — para arquivar.
            if (sucesso)
            {
                var proc = recepcao.ProcEventoMDFeResult;
                if (proc is not null) xmlProc = ((Unimake.Business.DFe.Xml.XMLBase)proc).GerarXML().OuterXml;
            }
        }
        catch { /* serialização opcional do retorno — não bloqueia */ }

        return new MdfeEventoResultado(sucesso, cStat, motivo, protocolo, dataHora, xmlProc);
    }

    private static System.Xml.Linq.XName X(string local) => System.Xml.Linq.XName.Get(local, NsMdfe);
    /// <summary>
    /// Keeps only the characters char.IsDigit accepts; null gives an empty string.
    /// </summary>
    private static string So(string s) => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s ?? "", char.IsDigit)));
}

/// <summary>
/// Sucesso is true only for cStat 135 or 136; XmlProc is empty when it is false or when
/// serialization failed.
/// </summary>
public sealed record MdfeEventoResultado(bool Sucesso, int CStat, string Motivo, string Protocolo, string DataHora, string XmlProc);
