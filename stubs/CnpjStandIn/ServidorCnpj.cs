// Substituto (stand-in) das consultas públicas de CNPJ (BrasilAPI, ReceitaWS e CNPJ.ws): servidor HTTP (HttpListener)
// em 127.0.0.1 que responde nos caminhos e formatos JSON dos três serviços, lendo a cada pedido o arquivo de dados
// (uma empresa por linha: cnpj|razão|fantasia|logradouro|número|complemento|bairro|município|UF|CEP|telefone|e-mail|situação).
// CNPJ com dígito verificador errado: 400; CNPJ válido fora do arquivo: "não encontrado" como cada serviço responde.
using System.Net;
using System.Text;

namespace CnpjStandIn;

public sealed class ServidorCnpj : IDisposable
{
    public const string UrlPadrao = "http://127.0.0.1:7654";

    private readonly ServidorHttpLocal _http;
    private readonly string _arquivo;

    /// <param name="url">Endereço de escuta (ex.: http://127.0.0.1:7654).</param>
    /// <param name="arquivoDados">Arquivo das empresas (empresas.txt).</param>
    public ServidorCnpj(string url, string arquivoDados)
    {
        _http = new(url, "CnpjStandIn", Atender);
        _arquivo = arquivoDados;
    }

    public string Url => _http.Url;

    public void Iniciar() => _http.Iniciar();

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Every request is answered, with no per-minute limit, unlike the public ReceitaWS, which
    /// answers 429 when too many requests come in.
    /// </summary>
    private void Atender(HttpListenerContext ctx)
    {
        int status;
        string resposta;
        try { (status, resposta) = Responder(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath); }
        catch (Exception ex) { status = 500; resposta = "{\"message\":" + Json(ex.Message) + "}"; }
        ServidorHttpLocal.Responder(ctx, status, "application/json; charset=utf-8", resposta);
    }

    /// <summary>GET /api/cnpj/v1/{cnpj} (BrasilAPI), /v1/cnpj/{cnpj} (ReceitaWS) ou /cnpj/{cnpj} (CNPJ.ws).</summary>
    private (int, string) Responder(string metodo, string caminho)
    {
        var partes = caminho.Trim('/').Split('/');
        var servico = caminho.StartsWith("/api/cnpj/v1/") ? "brasilapi" : caminho.StartsWith("/v1/cnpj/") ? "receitaws"
                    : caminho.StartsWith("/cnpj/") ? "cnpjws" : "";
        if (metodo != "GET" || servico == "") return (404, "{\"message\":\"recurso não encontrado\"}");
        var cnpj = new string(partes[partes.Length - 1].Where(char.IsDigit).ToArray());
        if (!CnpjValido(cnpj))
            return servico == "receitaws" ? (200, "{\"status\":\"ERROR\",\"message\":\"CNPJ inválido\"}")
                                          : (400, "{\"message\":\"CNPJ " + cnpj + " inválido.\"}");
        var e = Procurar(cnpj);
        if (e is null)
            return servico == "receitaws" ? (200, "{\"status\":\"ERROR\",\"message\":\"CNPJ não encontrado na base\"}")
                                          : (404, "{\"message\":\"CNPJ " + cnpj + " não encontrado.\"}");
        string C(int i) => Json(i < e.Length ? e[i].Trim() : "");
        string tel = e.Length > 10 ? new string(e[10].Where(char.IsDigit).ToArray()) : "";
        // Each service gets only the name, address, contact and status fields read from the data
        // file, while the real BrasilAPI, ReceitaWS and CNPJ.ws replies also carry partners and
        // economic activities; the CNPJ.ws tipo_logradouro is always an empty string here.
        return servico switch
        {
            "brasilapi" => (200, $"{{\"cnpj\":{Json(cnpj)},\"razao_social\":{C(1)},\"nome_fantasia\":{C(2)},\"logradouro\":{C(3)},\"numero\":{C(4)}," +
                                 $"\"complemento\":{C(5)},\"bairro\":{C(6)},\"municipio\":{C(7)},\"uf\":{C(8)},\"cep\":{C(9)}," +
                                 $"\"ddd_telefone_1\":{Json(tel)},\"email\":{C(11)},\"descricao_situacao_cadastral\":{C(12)}}}"),
            "receitaws" => (200, $"{{\"status\":\"OK\",\"cnpj\":{Json(Formatar(cnpj))},\"nome\":{C(1)},\"fantasia\":{C(2)},\"logradouro\":{C(3)},\"numero\":{C(4)}," +
                                 $"\"complemento\":{C(5)},\"bairro\":{C(6)},\"municipio\":{C(7)},\"uf\":{C(8)},\"cep\":{Json(CepFmt(e.Length > 9 ? e[9] : ""))}," +
                                 $"\"telefone\":{Json(TelFmt(tel))},\"email\":{C(11)},\"situacao\":{C(12)}}}"),
            _ => (200, $"{{\"razao_social\":{C(1)},\"estabelecimento\":{{\"cnpj\":{Json(cnpj)},\"nome_fantasia\":{C(2)},\"tipo_logradouro\":\"\",\"logradouro\":{C(3)}," +
                       $"\"numero\":{C(4)},\"complemento\":{C(5)},\"bairro\":{C(6)},\"cidade\":{{\"nome\":{C(7)}}},\"estado\":{{\"sigla\":{C(8)}}},\"cep\":{C(9)}," +
                       $"\"ddd1\":{Json(tel.Length > 2 ? tel.Substring(0, 2) : "")},\"telefone1\":{Json(tel.Length > 2 ? tel.Substring(2) : tel)},\"email\":{C(11)},\"situacao_cadastral\":{C(12)}}}}}"),
        };
    }

    private string[]? Procurar(string cnpj)
    {
        if (!File.Exists(_arquivo)) return null;
        foreach (var linha in File.ReadAllLines(_arquivo, Encoding.UTF8))
        {
            if (linha.Trim().Length == 0 || linha.TrimStart().StartsWith("#")) continue;
            var c = linha.Split('|');
            if (new string(c[0].Where(char.IsDigit).ToArray()) == cnpj) return c;
        }
        return null;
    }

    /// <summary>Confere os dois dígitos verificadores do CNPJ (14 dígitos).</summary>
    public static bool CnpjValido(string d)
    {
        if (d.Length != 14 || d.Distinct().Count() == 1) return false;
        int Dv(int n)
        {
            int soma = 0;
            for (int i = 0; i < n; i++) soma += (d[i] - '0') * ((n - i - 1) % 8 + 2);
            int r = soma % 11;
            return r < 2 ? 0 : 11 - r;
        }
        return Dv(12) == d[12] - '0' && Dv(13) == d[13] - '0';
    }

    private static string Formatar(string c) => $"{c.Substring(0, 2)}.{c.Substring(2, 3)}.{c.Substring(5, 3)}/{c.Substring(8, 4)}-{c.Substring(12)}";
    private static string CepFmt(string cep) { var d = new string(cep.Where(char.IsDigit).ToArray()); return d.Length == 8 ? d.Substring(0, 2) + "." + d.Substring(2, 3) + "-" + d.Substring(5) : d; }
    private static string TelFmt(string t) => t.Length > 2 ? $"({t.Substring(0, 2)}) {t.Substring(2)}" : t;

    private static string Json(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c < ' ' ? $"\\u{(int)c:x4}" : c.ToString() });
        return sb.Append('"').ToString();
    }
}
