// Substituto (stand-in) das APIs Pix do Banco Inter, do Bradesco e do Banco do Brasil: servidor HTTP (HttpListener)
// em 127.0.0.1. O sistema troca "https://<host do banco>/<caminho>" por "<este servidor>/<host do banco>/<caminho>"
// (QUAVIVEX_BANCOS_PIX_URL), e o servidor responde pelo host pedido, no formato que cada conector lê:
//   token OAuth2 client_credentials (Inter: client_id/secret no formulário; Bradesco e BB: Basic) e
//   lista de Pix recebidos (Inter: extrato completo; Bradesco e BB: pix/v2 com paginação).
// Os Pix são pagos nele (página "/" ou POST /pagar) para um banco e um destino (client_id da aplicação ou chave Pix;
// vazio = qualquer conta do banco) e ficam guardados em memória e, se indicado, num arquivo JSON.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace BancoPixStandIn;

public sealed class ServidorBancoPix : IDisposable
{
    /// <summary>
    /// This server listens on plain HTTP with no client certificate, while the real bank Pix APIs
    /// it imitates are reached over HTTPS with mutual TLS.
    /// </summary>
    public const string UrlPadrao = "http://127.0.0.1:7653";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Um Pix recebido por uma conta do banco.</summary>
    public sealed class PixPago
    {
        public string Banco { get; set; } = "";     // 077 | 237 | 001
        public string Destino { get; set; } = "";   // client_id da aplicação ou chave Pix ("" = qualquer conta)
        public string E2eId { get; set; } = "";
        public string Txid { get; set; } = "";
        public decimal Valor { get; set; }
        public DateTime Quando { get; set; }
        public string PagadorNome { get; set; } = "";
        public string PagadorDoc { get; set; } = "";
        public string Info { get; set; } = "";
    }

    private readonly ServidorHttpLocal _http;
    private readonly string? _arquivo;
    private readonly object _trava = new();
    private readonly List<PixPago> _pix = new();
    private readonly Dictionary<string, (string Banco, string ClientId, DateTime Expira)> _tokens = new();
    private readonly Random _rnd = new();

    public ServidorBancoPix(string url, string? arquivoEstado = null)
    {
        _http = new(url, "BancoPixStandIn", Atender);
        _arquivo = arquivoEstado;
        if (_arquivo is not null && File.Exists(_arquivo))
            _pix = JsonSerializer.Deserialize<List<PixPago>>(File.ReadAllText(_arquivo)) ?? new List<PixPago>();
    }

    public string Url => _http.Url;
    public IReadOnlyList<PixPago> Pix { get { lock (_trava) return _pix.ToList(); } }

    public void Iniciar() => _http.Iniciar();

    public void Dispose() => _http.Dispose();

    /// <summary>Código do banco pelo host (da API ou de autenticação) ou pelo nome/código informado.</summary>
    public static string CodigoBanco(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        if (s is "077" or "inter" || s.Contains("bancointer")) return "077";
        if (s is "237" or "bradesco" || s.Contains("bradesco") || s.Contains("prebanco")) return "237";
        if (s is "001" or "bb" || s.EndsWith("bb.com.br")) return "001";
        return "";
    }

    /// <summary>Paga um Pix para uma conta do banco (gera o E2E id no padrão do Bacen).</summary>
    public PixPago Pagar(string banco, decimal valor, string destino = "", string pagadorNome = "", string pagadorDoc = "", string info = "", string txid = "")
    {
        var cod = CodigoBanco(banco);
        if (cod.Length == 0) throw new ArgumentException("Banco desconhecido: use 077 (Inter), 237 (Bradesco) ou 001 (BB).");
        if (valor <= 0) throw new ArgumentException("Informe um valor maior que zero.");
        lock (_trava)
        {
            var agora = DateTime.Now;
            var ispb = cod == "077" ? "00416968" : cod == "237" ? "60746948" : "00000000";
            var sufixo = new string(Enumerable.Range(0, 11).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789"[_rnd.Next(34)]).ToArray());
            var p = new PixPago
            {
                Banco = cod, Destino = (destino ?? "").Trim(), E2eId = "E" + ispb + agora.ToUniversalTime().ToString("yyyyMMddHHmm", Inv) + sufixo,
                Txid = txid ?? "", Valor = Math.Round(valor, 2), Quando = agora, PagadorNome = pagadorNome ?? "", PagadorDoc = pagadorDoc ?? "", Info = info ?? "",
            };
            _pix.Add(p);
            if (_arquivo is not null) File.WriteAllText(_arquivo, JsonSerializer.Serialize(_pix, new JsonSerializerOptions { WriteIndented = true }));
            return p;
        }
    }

    private void Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var partes = req.Url!.AbsolutePath.Trim('/').Split(new[] { '/' }, 2);
        string host = partes[0].ToLowerInvariant(), rota = partes.Length > 1 ? partes[1].ToLowerInvariant() : "";
        string corpo;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
        var q = HttpUtility.ParseQueryString(req.Url.Query);
        var (status, tipo, resposta) = (200, "application/json; charset=utf-8", "");
        try
        {
            if (host == "" && req.HttpMethod == "GET") (tipo, resposta) = ("text/html; charset=utf-8", Pagina());
            else if (host == "pagar" && req.HttpMethod == "POST") resposta = PagarPedido(req, corpo);
            else if (req.HttpMethod == "POST" && (rota.EndsWith("oauth/token") || rota == "oauth/v2/token"))
                (status, resposta) = Token(host, req, corpo);
            else if (req.HttpMethod == "GET" && (rota == "banking/v2/extrato/completo" || rota == "v2/pix" || rota == "pix/v2/pix"))
                (status, resposta) = Listar(host, rota, req, q);
            else (status, resposta) = (404, Erro("Rota não existe neste substituto: " + req.Url.AbsolutePath));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        { (status, resposta) = (400, Erro(ex.Message)); }
        ServidorHttpLocal.Responder(ctx, status, tipo, resposta);
    }

    private static string Erro(string msg) => new JsonObject { ["error"] = "invalid_request", ["error_description"] = msg }.ToJsonString();

    // ---- OAuth2 client_credentials: Inter manda client_id/secret no formulário; Bradesco e BB em Basic ----
    private (int, string) Token(string host, HttpListenerRequest req, string corpo)
    {
        var banco = CodigoBanco(host);
        var form = HttpUtility.ParseQueryString(corpo);
        string id = form["client_id"] ?? "", segredo = form["client_secret"] ?? "";
        var auth = req.Headers["Authorization"] ?? "";
        if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var par = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(new[] { ':' }, 2);
            (id, segredo) = (par[0], par.Length > 1 ? par[1] : "");
        }
        if (banco.Length == 0 || form["grant_type"] != "client_credentials")
            return (400, new JsonObject { ["error"] = "unsupported_grant_type" }.ToJsonString());
        // Any non-empty client_id and client_secret receive a token here, and the secret is never
        // compared with a registered application, unlike the banks' real OAuth2 servers, which
        // reject unknown or wrong credentials.
        if (id.Trim().Length == 0 || segredo.Trim().Length == 0)
            return (401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "client_id/client_secret não informados." }.ToJsonString());
        var token = Guid.NewGuid().ToString("N");
        lock (_trava) _tokens[token] = (banco, id.Trim(), DateTime.Now.AddHours(1));
        return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = form["scope"] ?? "" }.ToJsonString());
    }

    // ---- Pix recebidos da conta do token, no formato do banco ----
    private (int, string) Listar(string host, string rota, HttpListenerRequest req, System.Collections.Specialized.NameValueCollection q)
    {
        var banco = CodigoBanco(host);
        var auth = req.Headers["Authorization"] ?? "";
        (string Banco, string ClientId, DateTime Expira) tk;
        lock (_trava)
            if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth.Substring(7).Trim(), out tk) || tk.Expira < DateTime.Now || tk.Banco != banco)
                return (401, Erro("Token ausente, expirado ou de outro banco."));
        // For BB, only the presence of gw-app-key is checked and any value passes, whereas the
        // real BB API validates the application key it is given.
        if (banco == "001" && string.IsNullOrWhiteSpace(req.Headers["gw-app-key"]))
            return (401, Erro("gw-app-key não informada."));
        var chave = q["chave"] ?? "";
        var daConta = Pix.Where(p => p.Banco == banco && (p.Destino == "" || p.Destino == tk.ClientId || (chave != "" && p.Destino == chave)));

        if (banco == "077")
        {
            var de = DateTime.ParseExact(q["dataInicio"] ?? "", "yyyy-MM-dd", Inv);
            var ate = DateTime.ParseExact(q["dataFim"] ?? "", "yyyy-MM-dd", Inv);
            var tx = new JsonArray();
            foreach (var p in daConta.Where(p => p.Quando.Date >= de && p.Quando.Date <= ate))
                tx.Add(new JsonObject
                {
                    ["cpmf"] = "0.00", ["dataEntrada"] = p.Quando.ToString("yyyy-MM-dd", Inv), ["dataInclusao"] = p.Quando.ToString("yyyy-MM-dd HH:mm:ss", Inv),
                    ["tipoTransacao"] = "PIX", ["tipoOperacao"] = "C", ["valor"] = p.Valor.ToString("0.00", Inv), ["titulo"] = "Pix recebido",
                    ["descricao"] = "PIX RECEBIDO - " + p.PagadorNome,
                    ["detalhes"] = new JsonObject
                    {
                        ["endToEndId"] = p.E2eId, ["txId"] = p.Txid, ["nomePagador"] = p.PagadorNome, ["cpfCnpjPagador"] = p.PagadorDoc, ["descricaoPix"] = p.Info,
                    },
                });
            // The Inter statement always comes back as one page holding every matching transaction
            // and ignores any paging query, unlike the real statement endpoint, which pages its
            // results.
            return (200, new JsonObject { ["totalPaginas"] = 1, ["totalElementos"] = tx.Count, ["transacoes"] = tx }.ToJsonString());
        }

        var inicio = DateTimeOffset.Parse(q["inicio"] ?? "", Inv).LocalDateTime;
        var fim = DateTimeOffset.Parse(q["fim"] ?? "", Inv).LocalDateTime;
        var lista = daConta.Where(p => p.Quando >= inicio && p.Quando <= fim).OrderBy(p => p.Quando).ToList();
        int porPagina = banco == "237" ? Math.Max(1, int.TryParse(q["paginacao.itensPorPagina"], out var n) ? n : 100) : 100;
        int pagina = banco == "237" ? (int.TryParse(q["paginacao.paginaAtual"], out var a) ? a : 0) : (int.TryParse(q["paginacao"], out var b) ? b : 1) - 1;
        int paginas = Math.Max(1, (lista.Count + porPagina - 1) / porPagina);
        var arr = new JsonArray();
        foreach (var p in lista.Skip(pagina * porPagina).Take(porPagina))
            arr.Add(new JsonObject
            {
                ["endToEndId"] = p.E2eId, ["txid"] = p.Txid, ["valor"] = p.Valor.ToString("0.00", Inv),
                ["horario"] = banco == "237" ? p.Quando.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv) : p.Quando.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv),
                ["pagador"] = Pagador(p), ["infoPagador"] = p.Info,
            });
        var resp = new JsonObject
        {
            ["parametros"] = new JsonObject
            {
                ["inicio"] = q["inicio"], ["fim"] = q["fim"],
                ["paginacao"] = new JsonObject { ["paginaAtual"] = pagina, ["itensPorPagina"] = porPagina, ["quantidadeDePaginas"] = paginas, ["quantidadeTotalDeItens"] = lista.Count },
            },
            ["pix"] = arr,
        };
        if (banco == "001" && pagina + 1 < paginas) resp["paginacao"] = new JsonObject { ["proximaPagina"] = pagina + 2 };
        return (200, resp.ToJsonString());
    }

    private static JsonObject Pagador(PixPago p)
    {
        var doc = new string((p.PagadorDoc ?? "").Where(char.IsDigit).ToArray());
        var o = new JsonObject { ["nome"] = p.PagadorNome };
        if (doc.Length > 0) o[doc.Length > 11 ? "cnpj" : "cpf"] = doc;
        return o;
    }

    // ---- Pagar um Pix (página "/" ou JSON/formulário em POST /pagar) ----
    private string PagarPedido(HttpListenerRequest req, string corpo)
    {
        Func<string, string> campo;
        if ((req.ContentType ?? "").Contains("json"))
        {
            var j = JsonNode.Parse(corpo)!.AsObject();
            campo = k => j.TryGetPropertyValue(k, out var v) && v is not null ? v.ToString() : "";
        }
        else { var f = HttpUtility.ParseQueryString(corpo); campo = k => f[k] ?? ""; }
        var texto = campo("valor").Trim();
        if (!decimal.TryParse(texto.Contains(",") ? texto.Replace(".", "").Replace(",", ".") : texto, NumberStyles.Number, Inv, out var valor))
            throw new FormatException("Valor inválido: " + texto);
        var p = Pagar(campo("banco"), valor, campo("destino"), campo("pagador"), campo("documento"), campo("info"), campo("txid"));
        return new JsonObject { ["endToEndId"] = p.E2eId, ["banco"] = p.Banco, ["valor"] = p.Valor.ToString("0.00", Inv), ["horario"] = p.Quando.ToString("s", Inv) }.ToJsonString();
    }

    private string Pagina()
    {
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Pix dos bancos (substituto)</title></head><body style='font-family:sans-serif'>");
        sb.Append("<h2>APIs Pix dos bancos — substituto local</h2><form method='post' action='pagar' onsubmit=\"event.preventDefault();fetch('pagar',{method:'POST',body:new URLSearchParams(new FormData(this))}).then(r=>r.text()).then(t=>{alert(t);location.reload();});\">")
          .Append("Banco <select name='banco'><option value='077'>Banco Inter</option><option value='237'>Bradesco</option><option value='001'>Banco do Brasil</option></select> ")
          .Append("Destino (client_id ou chave, opcional) <input name='destino'> Valor <input name='valor' size='8'> Pagador <input name='pagador'> CPF/CNPJ <input name='documento' size='14'> Mensagem <input name='info'> ")
          .Append("<button>Pagar Pix</button></form><table border='1' cellpadding='4' style='border-collapse:collapse;margin-top:16px'><tr><th>Quando</th><th>Banco</th><th>Destino</th><th>Valor</th><th>Pagador</th><th>E2E</th></tr>");
        foreach (var p in Pix.OrderByDescending(p => p.Quando))
            sb.Append($"<tr><td>{p.Quando:dd/MM/yyyy HH:mm:ss}</td><td>{p.Banco}</td><td>{HttpUtility.HtmlEncode(p.Destino)}</td><td>{p.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}</td><td>{HttpUtility.HtmlEncode(p.PagadorNome)}</td><td>{p.E2eId}</td></tr>");
        return sb.Append("</table></body></html>").ToString();
    }
}
