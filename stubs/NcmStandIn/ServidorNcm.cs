// Substituto (stand-in) do download da nomenclatura NCM do Portal Único Siscomex: servidor HTTP (HttpListener) em 127.0.0.1.
// GET .../nomenclatura/download/json devolve { Data_Ultima_Atualizacao_NCM, Ato, Nomenclaturas: [{Codigo, Descricao,
// Data_Inicio, Data_Fim, ...}] }, montado a cada pedido a partir do arquivo de dados (linhas "código|descrição";
// a linha "Versao|..." dá a data da tabela; "#" comenta). Os códigos vão formatados como no portal (22, 22.03, 2203.00.00).
using System.Net;
using System.Text;

namespace NcmStandIn;

public sealed class ServidorNcm : IDisposable
{
    public const string UrlPadrao = "http://127.0.0.1:7646";
    public const string Caminho = "/classif/api/publico/nomenclatura/download/json";

    private readonly ServidorHttpLocal _http;
    private readonly string _arquivo;

    /// <param name="url">Endereço de escuta (ex.: http://127.0.0.1:7646).</param>
    /// <param name="arquivoDados">Tabela NCM em texto (código|descrição).</param>
    public ServidorNcm(string url, string arquivoDados)
    {
        _http = new(url, "NcmStandIn", Atender);
        _arquivo = arquivoDados;
    }

    public string Url => _http.Url;

    /// <summary>Endereço completo do download, para QUAVIVEX_NCM_URL / "QuaviVex.NcmUrl".</summary>
    public string UrlDownload => Url + Caminho;

    public void Iniciar() => _http.Iniciar();

    public void Dispose() => _http.Dispose();

    private void Atender(HttpListenerContext ctx)
    {
        int status = 200;
        string resposta;
        try
        {
            if (ctx.Request.HttpMethod != "GET" || !ctx.Request.Url!.AbsolutePath.TrimEnd('/').EndsWith("/nomenclatura/download/json", StringComparison.OrdinalIgnoreCase))
            { status = 404; resposta = "{\"erro\":\"recurso não encontrado\"}"; }
            else resposta = MontarJson(File.ReadAllLines(_arquivo, Encoding.UTF8));
        }
        catch (Exception ex) { status = 500; resposta = "{\"erro\":" + Json(ex.Message) + "}"; }
        ServidorHttpLocal.Responder(ctx, status, "application/json; charset=utf-8", resposta);
    }

    /// <summary>JSON no formato do portal a partir das linhas do arquivo de dados.</summary>
    public static string MontarJson(IEnumerable<string> linhas)
    {
        string versao = "";
        var itens = new List<string>();
        foreach (var bruta in linhas)
        {
            var linha = bruta.Trim();
            if (linha.Length == 0 || linha.StartsWith("#")) continue;
            var p = linha.Split(new[] { '|' }, 2);
            if (p.Length < 2) continue;
            if (p[0].Equals("Versao", StringComparison.OrdinalIgnoreCase)) { versao = p[1].Trim(); continue; }
            itens.Add("{\"Codigo\":" + Json(Formatar(p[0])) + ",\"Descricao\":" + Json(p[1].Trim()) +
                      ",\"Data_Inicio\":\"01/04/2022\",\"Data_Fim\":\"31/12/9999\",\"Tipo_Ato_Ini\":\"Res Camex\",\"Numero_Ato_Ini\":\"272\",\"Ano_Ato_Ini\":\"2021\"}");
        }
        return "{\"Data_Ultima_Atualizacao_NCM\":" + Json(versao) + ",\"Ato\":\"Resolução Gecex nº 272/2021\",\"Nomenclaturas\":[" +
               string.Join(",", itens) + "]}";
    }

    /// <summary>Código só com dígitos → como o portal mostra: 22 | 22.03 | 2203.0 | 2203.00 | 2203.00.0 | 2203.00.00.</summary>
    public static string Formatar(string codigo)
    {
        var d = new string(codigo.Where(char.IsDigit).ToArray());
        return d.Length switch
        {
            <= 2 => d,
            <= 4 => d.Substring(0, 2) + "." + d.Substring(2),
            <= 6 => d.Substring(0, 4) + "." + d.Substring(4),
            _ => d.Substring(0, 4) + "." + d.Substring(4, 2) + "." + d.Substring(6),
        };
    }

    private static string Json(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c < ' ' ? $"\\u{(int)c:x4}" : c.ToString() });
        return sb.Append('"').ToString();
    }
}
