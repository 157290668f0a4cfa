using System.Xml.Linq;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.NFe;
using Unimake.Business.DFe.Xml.NFe;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// <para><b>Inutilização de numeração de NF-e/NFC-e à SEFAZ.</b></para>
///
/// <para>Motor: <c>Unimake.DFe</c> (<c>Inutilizacao</c>), configurado a partir de
/// <c>ConfiguracaoEmpresa</c>.</para>
/// </summary>
public sealed class NfeInutilizacaoService
{
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";

    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public NfeInutilizacaoService(Empresa emit, ConfiguracaoEmpresa cfg)
    { _emit = emit; _cfg = cfg; }

    /// <summary>
    /// Envia à SEFAZ a inutilização da faixa <c>numInicial..numFinal</c> da Série (série).
    /// Modelo <c>55</c> = NF-e; <c>65</c> = NFC-e.
    /// </summary>
    public InutilizacaoResultado Inutilizar(int modelo, int serie,
                                            int numInicial, int numFinal,
                                            string justificativa)
    {
        justificativa = (justificativa ?? "").Trim();
        if (justificativa.Length < 15)
            throw new InvalidOperationException(
                "A justificativa deve ter no mínimo 15 caracteres.");
        if (numInicial <= 0 || numFinal < numInicial)
            throw new InvalidOperationException(
                "Faixa de numeração inválida (nº inicial ≤ final e maior que zero).");
        if (modelo != 55 && modelo != 65)
            throw new InvalidOperationException(
                "Modelo deve ser 55 (NF-e) ou 65 (NFC-e).");

        string cnpj = So(_emit.Cnpj);
        int cUF = (int)(Enum.TryParse<Unimake.Business.DFe.Servicos.UFBrasil>(
                    (_emit.Uf ?? "").Trim().ToUpperInvariant(), out var uf) ? uf : Unimake.Business.DFe.Servicos.UFBrasil.PA);
        string anoAA = DateTime.Now.ToString("yy");

        // Id: cUF + ano + CNPJ + mod + serie + nNFIni + nNFFin — 41 dígitos.
        string id = "ID"
                  + cUF.ToString("D2")
                  + anoAA
                  + cnpj
                  + modelo.ToString("D2")
                  + serie.ToString("D3")
                  + numInicial.ToString("D9")
                  + numFinal.ToString("D9");

        var infInut = new XElement(X("infInut"),
            new XAttribute("Id", id),
            new XElement(X("tpAmb"), (int)_cfg.Ambiente),
            new XElement(X("xServ"), "INUTILIZAR"),
            new XElement(X("cUF"), cUF),
            new XElement(X("ano"), anoAA),
            new XElement(X("CNPJ"), cnpj),
            new XElement(X("mod"), modelo),
            new XElement(X("serie"), serie),
            new XElement(X("nNFIni"), numInicial),
            new XElement(X("nNFFin"), numFinal),
            new XElement(X("xJust"), justificativa));

        var inutNFe = new XElement(X("inutNFe"), new XAttribute("versao", "4.00"), infInut);
        string xmlInut = new XDocument(new XDeclaration("1.0", "UTF-8", null), inutNFe)
                             .ToString(SaveOptions.DisableFormatting);

        var tipo = modelo == 65 ? TipoDFe.NFCe : TipoDFe.NFe;
        var config = UnimakeConfig.Montar(_cfg, tipo);

        var servico = new Inutilizacao(xmlInut, config);
        servico.Executar();

        var inf = servico.Result?.InfInut;
        int cStat = inf?.CStat ?? 0;
        string motivo = inf?.XMotivo ?? "";
        string protocolo = inf?.NProt ?? "";
        string data = inf?.DhRecbto.ToString("dd/MM/yyyy HH:mm:ss") ?? "";

        bool ok = cStat == 102; // 102 = Inutilização de número homologado

        // XML assinado enviado — útil para auditoria/guardar.
        string xmlProc = "";
        try
        {
            if (ok)
                xmlProc = servico.ConteudoXMLAssinado?.OuterXml ?? "";
        }
        catch { /* Falha ao obter o XML assinado — mantemos xmlProc vazio. */ }

        return new InutilizacaoResultado(ok, cStat, motivo, protocolo, data, xmlProc);
    }

    // ----------------------------------------------------------------- helpers
    private static XName X(string local) => XName.Get(local, NsNfe);
    private static string So(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
}

/// <summary>
/// Resultado da inutilização de uma faixa de numeração NF-e/NFC-e.
/// <c>Sucesso</c> = SEFAZ aceitou (cStat=102, "Inutilização de número homologado");
/// os demais cStat da SEFAZ ficam em <c>Motivo</c> para o usuário entender.
/// </summary>
public sealed record InutilizacaoResultado(
    bool   Sucesso,
    int    CStat,
    string Motivo,
    string Protocolo,
    string DataHora,
    string XmlProc);
