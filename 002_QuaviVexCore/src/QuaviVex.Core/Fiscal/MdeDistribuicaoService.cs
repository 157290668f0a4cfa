/*
 * Downloads NF-e documents for the company's CNPJ from the SEFAZ distribution service in NSU
 * batches, then parses each downloaded XML and upserts it into the MDe table. Consultar drives the
 * whole flow: it validates the CNPJ, builds the Unimake configuration and loops requests, saving
 * the last NSU after each batch. It then reads the temporary folder and deletes it. If any
 * downloaded file fails to parse, the saved NSU rolls back to the call's starting point, so the
 * next call downloads that range again.
 */
using System.Xml.Linq;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.NFe;
using Unimake.Business.DFe.Xml.NFe;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Outcome for the caller: Novos counts documents recognised in this call, and Total comes from the
/// MDe table.
/// </summary>
public sealed class MdeResultado
{
    public bool Ok { get; set; }
    public int Novos { get; set; }
    public int Total { get; set; }
    public string Mensagem { get; set; } = "";
}

/// <summary>
/// Consulta NF-e distribuídas para o CNPJ da empresa na SEFAZ (Distribuição DF-e) e as
/// registra na tabela MDe para o portal de download.
/// O último NSU consultado fica gravado nos parâmetros, por CNPJ.
/// </summary>
public sealed class MdeDistribuicaoService
{
    /// <summary>
    /// Caps one call at 20 requests; if the queue isn't exhausted, the next call resumes from the
    /// saved NSU.
    /// </summary>
    private const int MaxLotesPorConsulta = 20;
    /// <summary>
    /// 90 seconds, applied to the web service connection timeout.
    /// </summary>
    private const int TimeoutMs = 90000;

    /// <summary>
    /// One parameter per CNPJ, so each company keeps its own position in the queue.
    /// </summary>
    private static string ChaveNsu(string cnpj) => $"DistribuicaoDFe.UltimoNSU.{cnpj}";

    public MdeResultado Consultar(IProgress<string>? progresso = null)
    {
        var resultado = new MdeResultado();
        Empresa emp = EmpresaRepositorio.Atual();
        ConfiguracaoFiscal cfg = ConfiguracaoFiscalRepositorio.Atual();

        // Only digits count, e.g. a punctuated 18-character CNPJ reduces to 14 digits. Any other
        // length stops before contacting SEFAZ, with Ok false.
        string cnpj = SoDigitos(emp.Cnpj);
        if (cnpj.Length != 14)
        {
            resultado.Mensagem = "CNPJ da empresa inválido/ausente. Configure em Empresa / Filial.";
            return resultado;
        }

        ConfiguracaoEmpresa ce = cfg.ParaMotor(emp.Uf, true);
        Configuracao uconf;
        // Any error while building the Unimake configuration ends the call with its message and Ok
        // false.
        try { uconf = UnimakeConfig.Montar(ce, TipoDFe.NFe); }
        catch (Exception ex) { resultado.Mensagem = ex.Message; return resultado; }
        uconf.TimeOutWebServiceConnect = TimeoutMs;
        uconf.PrepararConexaoTLSAntesDoEnvio = true;

        string chaveNsu = ChaveNsu(cnpj);
        // NSUs are handled as 15-digit zero-padded strings; with no saved value the query starts
        // from fifteen zeros.
        string ultNsu = (ParametroRepositorio.Obter(chaveNsu) ?? "").PadLeft(15, '0');
        // The value to roll back to if processing the downloaded XMLs fails.
        string nsuInicial = ultNsu;

        string pastaXml = Path.Combine(Path.GetTempPath(), "QuaviVex", "mde", cnpj);
        Directory.CreateDirectory(pastaXml);
        // Leftover XMLs from an earlier call are removed so that only this call's downloads get
        // processed; deletion errors are ignored.
        try { foreach (var f in Directory.GetFiles(pastaXml, "*.xml", SearchOption.AllDirectories)) File.Delete(f); }
        catch { }

        int docsBaixados = 0;
        try
        {
            for (int lote = 0; lote < MaxLotesPorConsulta; lote++)
            {
                progresso?.Report($"Consultando SEFAZ (lote {lote + 1}, NSU {ultNsu})…");

                var dist = new DistribuicaoDFe(new DistDFeInt
                {
                    Versao = "1.35",
                    TpAmb = ce.Ambiente,
                    CUFAutor = ce.Uf,
                    CNPJ = cnpj,
                    DistNSU = new DistNSU { UltNSU = ultNsu }
                }, uconf);
                dist.Executar();

                var ret = dist.Result;
                if (ret == null) { resultado.Mensagem = "Sem resposta da SEFAZ."; break; }

                // cStat 138 means documents were returned; only then are the docZip contents
                // written to the folder.
                if (ret.CStat == 138)
                {
                    dist.GravarXMLDocZIP(pastaXml, false, false); docsBaixados++;
                }

                // A missing UltNSU keeps the current value. A missing MaxNSU is treated as equal
                // to the new UltNSU, which ends the loop below.
                string novoUlt = ret.UltNSU ?? ultNsu;
                string maxNsu  = ret.MaxNSU ?? novoUlt;

                ultNsu = novoUlt.PadLeft(15, '0');
                // Saved after every batch, even one with a non-138 status, so a later exception
                // doesn't repeat batches that already finished.
                ParametroRepositorio.Salvar(chaveNsu, ultNsu);   // guarda o progresso

                if (ret.CStat != 138) { resultado.Mensagem = $"{ret.XMotivo} (cStat {ret.CStat})."; break; }
                // Stops once UltNSU reaches MaxNSU; e.g. "000000000000120" against "120" compares
                // equal, because Comparar compares numerically.
                if (Comparar(novoUlt, maxNsu) >= 0) break;       // fim da fila
            }
            // Reached on every exit from the loop, including the no-response and non-138 breaks;
            // only an exception leaves Ok false here.
            resultado.Ok = true;
        }
        catch (Exception ex) { resultado.Mensagem = Resumir(ex); }

        // Processa os XMLs baixados (resNFe/procNFe) → banco
        int gravados = 0;
        int falhas = 0;
        string erroXml = "";
        if (Directory.Exists(pastaXml))
        {
            // Files are processed even when the download loop threw, so anything already written
            // is still stored.
            foreach (var file in Directory.GetFiles(pastaXml, "*.xml", SearchOption.AllDirectories))
            {
                try
                {
                    var doc = XDocument.Load(file);
                    if (ProcessarXml(doc)) gravados++;
                }
                catch (Exception ex) { falhas++; erroXml = Resumir(ex); }
            }
            // A single failed file resets the saved NSU to the start of the call and replaces any
            // earlier message; only the last error text is kept.
            if (falhas > 0)
            {
                ParametroRepositorio.Salvar(chaveNsu, nsuInicial);   // refaz a consulta na próxima vez
                resultado.Ok = false;
                resultado.Mensagem = $"Falha ao processar {falhas} documento(s): {erroXml}";
            }
            try { Directory.Delete(pastaXml, true); } catch { }
        }

        resultado.Novos = gravados;
        // Read from MDeRepositorio.Buscar's Total, not counted in this call.
        resultado.Total = MDeRepositorio.Buscar("", 1, 1).Total;
        if (string.IsNullOrWhiteSpace(resultado.Mensagem))
            resultado.Mensagem = gravados > 0
                ? $"{gravados} documento(s) novo(s)/atualizado(s)."
                : "Nenhum documento novo.";
        return resultado;
    }

    /// <summary>Interpreta um XML (nfeProc / resNFe) e grava/atualiza na MDe. Retorna true se reconheceu.</summary>
    private static bool ProcessarXml(XDocument doc)
    {
        var root = doc.Root;
        if (root == null) return false;

        string tag = root.Name.LocalName;
        // Full documents (nfeProc, NFe, procNFe) and summaries (resNFe) are recognised; any other
        // root returns false and isn't counted.
        bool completo = tag is "nfeProc" or "NFe" or "procNFe";
        bool resumo   = tag is "resNFe";
        if (!completo && !resumo) return false;

        string chave = El(root, "chNFe");
        if (string.IsNullOrWhiteSpace(chave))
        {
            // do atributo Id da infNFe
            chave = new string((root.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe")?.Attribute("Id")?.Value ?? "").Where(char.IsDigit).ToArray());
        }
        chave = new string((chave ?? "").Where(char.IsDigit).ToArray());
        // The key comes from chNFe, or else from the digits of infNFe's Id; anything other than
        // exactly 44 digits is rejected.
        if (chave.Length != 44) return false;

        var m = new MDeDocumento { Chave = chave };
        // no completo o Serie/Numero vêm nas tags; no resumo, deriva da chave (Serie(pos23..25)…Numero(pos26..34))
        m.Serie = El(root, "serie") is { Length: > 0 } s ? s : (chave.Length == 44 ? chave.Substring(22, 3).TrimStart('0') : "");
        // E.g. "000001234" in the key becomes "1234".
        m.Numero = El(root, "nNF")   is { Length: > 0 } n ? n : (chave.Length == 44 ? chave.Substring(25, 9).TrimStart('0') : "");
        m.Emissao = FormatarData(El(root, "dhEmi"));
        // Takes the first CNPJ and xNome found anywhere in the document, in document order.
        m.CnpjEmit = El(root, "CNPJ");
        m.NomeEmit = El(root, "xNome");
        m.Valor = ParseDec(El(root, "vNF"));
        // cSitNFe values 1, 2 and 3 map to a status. Without a known code, a full document counts
        // as authorised and a summary gets an empty status.
        m.Situacao = SituacaoPorCodigo(El(root, "cSitNFe"), completo);
        m.TipoDoc = completo ? "completo" : "resumo";
        m.Xml = completo ? doc.ToString(SaveOptions.DisableFormatting) : "";   // resumo não traz o XML completo
        m.CriadoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

        MDeRepositorio.Upsert(m);
        return true;
    }

    private static string SituacaoPorCodigo(string cSit, bool completo) => cSit switch
    {
        "1" => "Autorizada",
        "2" => "Denegada",
        "3" => "Cancelada",
        _   => completo ? "Autorizada" : ""
    };

    private static string FormatarData(string dh)
    {
        if (string.IsNullOrWhiteSpace(dh)) return "";
        // Date only, with no time zone conversion. Unparsable text keeps its first 10 characters,
        // which for an ISO timestamp is the date part.
        if (DateTimeOffset.TryParse(dh, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("dd/MM/yyyy");
        return dh.Length >= 10 ? dh[..10] : dh;
    }

    /// <summary>
    /// Searches the root's descendants, not the root itself, and returns "" when nothing matches.
    /// </summary>
    private static string El(XElement root, string local)
        => root.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value?.Trim() ?? "";

    private static decimal ParseDec(string s)
        => decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Numeric when both strings parse as long, so zero padding doesn't matter; otherwise an
    /// ordinal string comparison.
    /// </summary>
    private static int Comparar(string a, string b)
        => long.TryParse(a, out var x) && long.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    /// <summary>
    /// Only one level of InnerException is appended.
    /// </summary>
    private static string Resumir(Exception ex) => ex.Message + (ex.InnerException != null ? " → " + ex.InnerException.Message : "");

    /// <summary>
    /// Null gives an empty string.
    /// </summary>
    private static string SoDigitos(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
}
