using System.Xml.Linq;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.NFe;
using Unimake.Business.DFe.Xml.NFe;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>Item de correção da Carta de Correção (grupo/campo/valor).</summary>
public sealed class CorrecaoNfe
{
    public string Grupo { get; set; } = "";
    public string Campo { get; set; } = "";
    public string Valor { get; set; } = "";
    public string Item { get; set; } = "1";

    public CorrecaoNfe() { }

    public CorrecaoNfe(string grupo, string campo, string valor, string item = "1")
    {
        Grupo = grupo;
        Campo = campo;
        Valor = valor;
        Item = item;
    }
}

/// <summary>
/// <para><b>Envio de eventos de NF-e/NFC-e à SEFAZ (cancelamento, carta de correção e
/// manifestação do destinatário).</b></para>
///
/// <para>Motor: <c>Unimake.DFe</c> (<c>RecepcaoEvento</c>), configurado a partir de
/// <c>ConfiguracaoEmpresa</c>.</para>
///
/// <para>Os eventos usam o schema envEvento versão 1.00. A justificativa do cancelamento
/// precisa ter no mínimo 15 caracteres.</para>
/// </summary>
public sealed class NfeEventoService
{
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
    public const string CondUsoCCe = "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.";

    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public NfeEventoService(Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    /// <summary>Monta o envEvento (tpEvento=110111) com nSeqEvento 1.</summary>
    public string MontarXmlCancelamento(string chaveNfe, string protocolo, string justificativa)
    {
        var det = new XElement(X("detEvento"),
            new XAttribute("versao", "1.00"),
            new XElement(X("descEvento"), "Cancelamento"),
            new XElement(X("nProt"), So(protocolo)),
            new XElement(X("xJust"), (justificativa ?? "").Trim()));
        return MontarEvento(chaveNfe, "110111", 1, det);
    }

    /// <summary>
    /// CANCELAMENTO de uma NF-e/NFC-e;
    /// exige a chave da NF-e, o protocolo de autorização e uma justificativa com ≥15 caracteres.
    /// </summary>
    public EventoNfeResultado Cancelar(string chaveNfe, string protocolo, string justificativa)
    {
        justificativa = (justificativa ?? "").Trim();
        if (justificativa.Length < 15)
            throw new InvalidOperationException(
                "A justificativa do cancelamento deve ter no mínimo 15 caracteres.");
        string xmlEvento = MontarXmlCancelamento(chaveNfe, protocolo, justificativa);
        return Enviar(xmlEvento, chaveNfe);
    }

    /// <summary>Tipo do DFe a partir da chave de acesso (posição 21 e 22 = modelo: 55=NF-e, 65=NFC-e).</summary>
    private static TipoDFe TipoPorChave(string chave)
    {
        string mod = So(chave).Length >= 22 ? So(chave).Substring(20, 2) : "55";
        return mod == "65" ? TipoDFe.NFCe : TipoDFe.NFe;
    }

    /// <summary>
    /// Monta o envEvento (tpEvento=110110, Carta de Correcao). xCondUso e xCorrecao.
    /// </summary>
    public string MontarXmlCartaCorrecao(string chaveNfe, IReadOnlyList<CorrecaoNfe> correcoes,
                                         int nSeqEvento = 1)
    {
        var det = new XElement(X("detEvento"), new XAttribute("versao", "1.00"),
            new XElement(X("descEvento"), "Carta de Correcao"));
        // texto livre da correção = "Grupo/Campo: valor" de cada item, truncado em ≤1000.
        string texto = string.Join(" ", correcoes.Select<CorrecaoNfe, string>(c =>
            string.IsNullOrWhiteSpace(c.Grupo) && string.IsNullOrWhiteSpace(c.Campo)
                ? (c.Valor ?? "").Trim()
                : $"{c.Grupo}/{c.Campo}: {c.Valor}".Trim()));
        det.Add(new XElement(X("xCorrecao"), Truncar(texto, 1000)));
        det.Add(new XElement(X("xCondUso"), CondUsoCCe));
        return MontarEvento(chaveNfe, "110110", nSeqEvento, det);
    }

    /// <summary>
    /// <para>CARTA DE CORREÇÃO (NF-e modelo 55 apenas — NFC-e/modelo 65 não admite CC-e).</para>
    /// <para>Pré-condições validadas: há pelo menos uma correção; a chave não é de NFC-e.</para>
    /// </summary>
    public EventoNfeResultado CartaCorrecao(string chaveNfe, IReadOnlyList<CorrecaoNfe> correcoes,
                                            int nSeqEvento = 1)
    {
        if (correcoes.Count == 0)
            throw new InvalidOperationException("Informe ao menos uma correção.");
        if (TipoPorChave(chaveNfe) == TipoDFe.NFCe)
            throw new InvalidOperationException(
                "NFC-e (modelo 65) não admite Carta de Correção. Este evento existe apenas " +
                "para a NF-e modelo 55.");
        string xmlEvento = MontarXmlCartaCorrecao(chaveNfe, correcoes, nSeqEvento);
        return Enviar(xmlEvento, chaveNfe);
    }

    /// <summary>
    /// <para>MANIFESTAÇÃO DO DESTINATÁRIO (NF-e, 4 tipos).</para>
    /// <list type="bullet">
    ///   <item><description><b>210200</b> Confirmação da Operação</description></item>
    ///   <item><description><b>210210</b> Ciência da Operação</description></item>
    ///   <item><description><b>210220</b> Desconhecimento da Operação</description></item>
    ///   <item><description><b>210240</b> Operação não Realizada (exige justificativa ≥15)</description></item>
    /// </list>
    /// O cOrgao do evento de manifestação é sempre "91" (Ambiente Nacional) — nunca a UF do
    /// destinatário.
    /// </summary>
    public EventoNfeResultado Manifestar(string chaveNfe, TipoManifestacao tipo,
                                         string justificativa = "", int nSeq = 1)
    {
        var (tp, desc) = tipo switch
        {
            TipoManifestacao.Confirmacao    => ("210200", "Confirmacao da Operacao"),
            TipoManifestacao.Ciencia        => ("210210", "Ciencia da Operacao"),
            TipoManifestacao.Desconhecimento => ("210220", "Desconhecimento da Operacao"),
            TipoManifestacao.NaoRealizada   => ("210240", "Operacao nao Realizada"),
            _ => ("210210", "Ciencia da Operacao")
        };
        var det = new XElement(X("detEvento"),
            new XAttribute("versao", "1.00"),
            new XElement(X("descEvento"), desc));
        if (tipo == TipoManifestacao.NaoRealizada)
        {
            justificativa = (justificativa ?? "").Trim();
            if (justificativa.Length < 15)
                throw new InvalidOperationException(
                    "A justificativa da 'Operação não Realizada' deve ter no mínimo 15 caracteres.");
            det.Add(new XElement(X("xJust"), justificativa));
        }
        string xmlEvento = MontarEvento(chaveNfe, tp, nSeq, det, cOrgaoOverride: "91");
        return Enviar(xmlEvento, chaveNfe);
    }

    /// <summary>Monta o envEvento completo.</summary>
    private string MontarEvento(string chave, string tpEvento, int nSeq,
                                XElement detEvento, string? cOrgaoOverride = null)
    {
        // ChaveNfe é a chave de ACESSO (44) — usada tanto no Id quanto no chNFe.
        string chaveNfe = So(chave);
        string cOrgao = cOrgaoOverride ??
            ((int)(Enum.TryParse<Unimake.Business.DFe.Servicos.UFBrasil>(
                        (_emit.Uf ?? "").Trim().ToUpperInvariant(), out var uf) ? uf : Unimake.Business.DFe.Servicos.UFBrasil.PA))
                .ToString();
        string id = "ID" + tpEvento + chaveNfe + nSeq.ToString("D2");

        var infEvento = new XElement(X("infEvento"),
        new XAttribute("Id", id),
        new XElement(X("cOrgao"), cOrgao),
        new XElement(X("tpAmb"), (int)_cfg.Ambiente),
        new XElement(X("CNPJ"), So(_emit.Cnpj)),
        new XElement(X("chNFe"), chaveNfe),
        new XElement(X("dhEvento"), DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")),
        new XElement(X("tpEvento"), tpEvento),
        new XElement(X("nSeqEvento"), nSeq),
        new XElement(X("verEvento"), "1.00"),
        detEvento);

        var evento = new XElement(X("evento"), new XAttribute("versao", "1.00"), infEvento);
        var envEvento = new XElement(X("envEvento"), new XAttribute("versao", "1.00"),
            new XElement(X("idLote"), "1"), evento);

        return new XDocument(new XDeclaration("1.0", "UTF-8", null), envEvento)
                   .ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Envia o evento e lê o retEvento.</summary>
    private EventoNfeResultado Enviar(string xmlEvento, string chave)
    {
        var config = UnimakeConfig.Montar(_cfg, TipoPorChave(chave));
        var servico = new RecepcaoEvento(xmlEvento, config);
        servico.Executar();

        // cStat/xMotivo vêm do primeiro infEvento do retorno; sem infEvento, usa os do retEnvEvento.
        var retEvento = servico.Result;
        var inf = retEvento?.RetEvento?.FirstOrDefault()?.InfEvento;
        int cStat = inf?.CStat ?? retEvento?.CStat ?? 0;
        string motivo = inf?.XMotivo ?? retEvento?.XMotivo ?? "";
        string protocolo = inf?.NProt ?? "";
        string data = inf?.DhRegEvento.ToString("dd/MM/yyyy HH:mm:ss") ?? "";

        // cStat aceitos: 135, 136 e 155. Qualquer outro -> Sucesso=false.
        bool ok = cStat is 135 or 136 or 155;
        string xmlProc = "";
        try
        {
            if (ok)
            {
                var procEvento = servico.ProcEventoNFeResult?.FirstOrDefault();
                if (procEvento != null)
                    xmlProc = procEvento.GerarXML().OuterXml;
            }
        }
        catch { /* Falha ao gerar o ProcEventoNFe — mantemos xmlProc vazio. */ }

        return new EventoNfeResultado(ok, cStat, motivo, protocolo, data, xmlProc);
    }

    // ----------------------------------------------------------------- helpers
    private static XName X(string local) => XName.Get(local, NsNfe);
    private static string So(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
    private static string Truncar(string s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max].Trim();
    }
}

/// <summary>
/// Resultado do envio de um evento. <c>Sucesso</c> = SEFAZ retornou <c>cStat</c> 135, 136 ou 155.
/// <c>XmlProc</c> é o <c>ProcEventoNFe</c> (evento+retorno) para guardar e distribuir.
/// </summary>
public sealed record EventoNfeResultado(
    bool   Sucesso,
    int    CStat,
    string Motivo,
    string Protocolo,
    string DataHora,
    string XmlProc);
