// Substituto (stand-in) da plataforma da Loja Virtual: servidor HTTP (HttpListener) em 127.0.0.1.
// Faz o papel do painel na nuvem: ativa a loja com o código de ativação (um só uso, devolve endereço e token),
// guarda o catálogo, as imagens (hash), as categorias e os dados de gestão que o sistema envia, recebe pedidos
// (página /painel ou POST /painel/pedidos, com os produtos do catálogo recebido) e os entrega em /api/sync/pedidos
// até o sistema confirmar a baixa. Estado em memória e, se indicado, num arquivo JSON.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace LojaVirtualStandIn;

public sealed class ServidorLoja : IDisposable
{
    public const string UrlPadrao = "http://127.0.0.1:7650";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ServidorHttpLocal _http;
    private readonly string? _arquivo;
    private readonly object _trava = new();
    private readonly Estado _estado = new();

    public ServidorLoja(string url, string? arquivoEstado = null)
    {
        _http = new(url, "LojaVirtualStandIn", Atender);
        _arquivo = arquivoEstado;
        if (_arquivo is not null && File.Exists(_arquivo))
            _estado = JsonSerializer.Deserialize<Estado>(File.ReadAllText(_arquivo), Json) ?? new Estado();
        if (_estado.Codigo.Length == 0) NovoCodigo();
    }

    public string Url => _http.Url;

    /// <summary>Código de ativação que o "painel" mostra ao dono da loja.</summary>
    public string CodigoAtivacao { get { lock (_trava) return _estado.Codigo; } }

    /// <summary>Cópia do catálogo recebido (por código externo = Id do produto no sistema).</summary>
    public IReadOnlyDictionary<string, JsonObject> Produtos { get { lock (_trava) return new Dictionary<string, JsonObject>(_estado.Produtos); } }

    /// <summary>Pedidos recebidos (com a baixa que o sistema confirmou).</summary>
    public IReadOnlyList<Pedido> Pedidos { get { lock (_trava) return _estado.Pedidos.ToList(); } }

    public void Iniciar() => _http.Iniciar();

    public void Dispose() => _http.Dispose();

    private void Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var rota = req.Url!.AbsolutePath.Trim('/').ToLowerInvariant();
        string corpo;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
        var (status, tipo, resposta) = (200, "application/json; charset=utf-8", "");
        try
        {
            lock (_trava)
            {
                if (rota.StartsWith("api/sync/") && (!_estado.Ativada || req.Headers["X-Loja-Token"] != _estado.Token))
                    (status, resposta) = (401, Erro("Token da loja inválido."));
                else if (rota == "painel" && req.HttpMethod == "GET")
                    (tipo, resposta) = ("text/html; charset=utf-8", Painel());
                else if (rota == "painel/codigo" && req.HttpMethod == "POST")
                {
                    NovoCodigo();
                    (status, resposta) = Voltar(ctx);
                }
                else if (rota == "painel/pedidos" && req.HttpMethod == "POST")
                {
                    var form = HttpUtility.ParseQueryString(corpo);
                    var pedido = NovoPedido(form);
                    (status, resposta) = form["html"] == "1" ? Voltar(ctx) : (200, JsonSerializer.Serialize(new { ok = true, pedido.Id, pedido.Numero }, Json));
                }
                else
                    (status, resposta) = Api(req.HttpMethod, rota, corpo.Length > 0 ? JsonNode.Parse(corpo) : null);
                Gravar();
            }
        }
        catch (Exception ex) { (status, tipo, resposta) = (400, "application/json; charset=utf-8", Erro(ex.Message)); }
        ServidorHttpLocal.Responder(ctx, status, tipo, resposta);
    }

    private (int, string) Api(string metodo, string rota, JsonNode? corpo)
    {
        switch (metodo, rota)
        {
            case ("POST", "api/ativar"):
                var codigo = (corpo?["codigo"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant();
                if (codigo != _estado.Codigo) return (404, Erro("Código de ativação inválido."));
                if (_estado.Ativada) return (409, Erro("Este código já foi utilizado. Gere outro no painel."));
                _estado.Ativada = true;
                _estado.Token = Guid.NewGuid().ToString("N");
                return (200, JsonSerializer.Serialize(new
                {
                    ok = true, url = Url, token = _estado.Token, slug = _estado.Slug, nomeLoja = _estado.NomeLoja,
                    linkLoja = Url + "/l/" + _estado.Slug,
                }, Json));

            case ("POST", "api/sync/produtos"):
                var produtos = corpo?["produtos"]?.AsArray() ?? new JsonArray();
                if (corpo?["completo"]?.GetValue<bool>() == true) _estado.Produtos.Clear();
                var pendentes = new List<string>();
                foreach (var p in produtos.OfType<JsonObject>())
                {
                    var cod = p["codigoExterno"]?.GetValue<string>() ?? "";
                    _estado.Produtos[cod] = (JsonObject)JsonNode.Parse(p.ToJsonString())!;
                    var hash = p["imagemHash"]?.GetValue<string>() ?? "";
                    if (hash.Length > 0 && (!_estado.Imagens.TryGetValue(cod, out var h) || h != hash)) pendentes.Add(cod);
                }
                return (200, JsonSerializer.Serialize(new { ok = true, recebidos = produtos.Count, imagensPendentes = pendentes }, Json));

            case ("POST", "api/sync/produtos/imagem"):
                _estado.Imagens[corpo?["codigo"]?.GetValue<string>() ?? ""] = corpo?["hash"]?.GetValue<string>() ?? "";
                return (200, JsonSerializer.Serialize(new { ok = true }, Json));

            case ("POST", "api/sync/categorias"):
                _estado.Categorias = corpo?["categorias"]?.AsArray().Count ?? 0;
                return (200, JsonSerializer.Serialize(new { ok = true, recebidos = _estado.Categorias }, Json));

            case ("GET", "api/sync/pedidos"):
                return (200, JsonSerializer.Serialize(_estado.Pedidos.Where(p => !p.Baixado), Json));

            case ("GET", "api/sync/gestao/estado"):
                return (200, JsonSerializer.Serialize(new
                {
                    ok = true,
                    entidades = _estado.Gestao.ToDictionary(g => g.Key, g => new
                    {
                        ultimoEm = g.Value.UltimoEm, linhas = g.Value.Janelas.Values.Sum(), maisAntigo = g.Value.Janelas.Keys.Min(),
                    }),
                }, Json));
        }
        if (metodo == "POST" && rota.StartsWith("api/sync/pedidos/") && rota.EndsWith("/baixado"))
        {
            var id = int.Parse(rota.Split('/')[3]);
            var pedido = _estado.Pedidos.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("Pedido não encontrado.");
            pedido.Baixado = true;
            pedido.NumeroOrcamento = corpo?["numeroOrcamento"]?.GetValue<string>() ?? "";
            return (200, JsonSerializer.Serialize(new { ok = true }, Json));
        }
        if (metodo == "POST" && rota.StartsWith("api/sync/gestao/"))
        {
            var ent = rota.Substring("api/sync/gestao/".Length);
            if (!_estado.Gestao.TryGetValue(ent, out var g)) _estado.Gestao[ent] = g = new Gestao();
            g.Janelas[corpo?["de"]?.GetValue<string>() ?? "completo"] = corpo?["dados"]?.AsArray().Count ?? 0;
            g.UltimoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return (200, JsonSerializer.Serialize(new { ok = true }, Json));
        }
        return (404, Erro("Rota inexistente: " + rota));
    }

    /// <summary>Pedido feito na loja: itens pelo código do produto (de barras, interno ou o código externo) do catálogo recebido.</summary>
    private Pedido NovoPedido(NameValueCollection form)
    {
        var codigos = form.GetValues("codigo") ?? Array.Empty<string>();
        var qtds = form.GetValues("quantidade") ?? Array.Empty<string>();
        var pedido = new Pedido
        {
            Id = _estado.Pedidos.Count == 0 ? 1 : _estado.Pedidos.Max(p => p.Id) + 1,
            ClienteNome = form["cliente"] ?? "", ClienteTelefone = form["telefone"] ?? "", ClienteEmail = form["email"] ?? "",
            ClienteDoc = form["doc"] ?? "", Observacao = form["obs"] ?? "", Entrega = form["entrega"] is "1" or "on",
            EnderecoEntrega = form["endereco"] ?? "",
        };
        pedido.Numero = 1000 + pedido.Id;
        for (int i = 0; i < codigos.Length; i++)
        {
            var cod = codigos[i].Trim();
            if (cod.Length == 0) continue;
            var p = _estado.Produtos.Values.FirstOrDefault(x => (string?)x["codigo"] == cod || (string?)x["codigoExterno"] == cod)
                ?? throw new InvalidOperationException($"Produto {cod} não está no catálogo da loja.");
            if (p["ativo"]?.GetValue<bool>() == false) throw new InvalidOperationException($"Produto {cod} está inativo.");
            var qtd = decimal.Parse(i < qtds.Length && qtds[i].Trim().Length > 0 ? qtds[i].Replace(',', '.') : "1", System.Globalization.CultureInfo.InvariantCulture);
            pedido.Itens.Add(new Item
            {
                CodigoExterno = (string?)p["codigoExterno"] ?? "", Codigo = (string?)p["codigo"] ?? "", Descricao = (string?)p["descricao"] ?? "",
                Unidade = (string?)p["unidade"] ?? "UN", Quantidade = qtd, PrecoUnitario = p["preco"]?.GetValue<decimal>() ?? 0,
            });
        }
        if (pedido.Itens.Count == 0) throw new InvalidOperationException("O pedido não tem itens.");
        pedido.Total = pedido.Itens.Sum(i => Math.Round(i.Quantidade * i.PrecoUnitario, 2));
        _estado.Pedidos.Add(pedido);
        return pedido;
    }

    private string Painel()
    {
        var h = new StringBuilder("<html><head><meta charset='utf-8'><title>Loja Virtual (substituto)</title></head><body style='font-family:sans-serif'>");
        h.Append($"<h2>{HttpUtility.HtmlEncode(_estado.NomeLoja)}</h2><p>Código de ativação: <b>{_estado.Codigo}</b> ")
         .Append(_estado.Ativada ? "(já utilizado)" : "(ainda não usado)")
         .Append("<form method='post' action='/painel/codigo' style='display:inline'> <button>Gerar novo código</button></form></p>");
        h.Append($"<p>Catálogo recebido: {_estado.Produtos.Count} produto(s), {_estado.Categorias} categoria(s). Gestão: ")
         .Append(string.Join(", ", _estado.Gestao.Select(g => $"{g.Key} {g.Value.Janelas.Values.Sum()}"))).Append("</p>");
        h.Append("<h3>Fazer um pedido</h3><form method='post' action='/painel/pedidos'><input type='hidden' name='html' value='1'>")
         .Append("Cliente <input name='cliente'> Telefone <input name='telefone'><br>");
        for (int i = 0; i < 3; i++) h.Append("Produto (código) <input name='codigo'> Quantidade <input name='quantidade' size='4'><br>");
        h.Append("<button>Enviar pedido</button></form><h3>Pedidos</h3><ul>");
        foreach (var p in _estado.Pedidos)
            h.Append($"<li>nº {p.Numero} · {HttpUtility.HtmlEncode(p.ClienteNome)} · {p.Itens.Count} item(ns) · R$ {p.Total:N2} · ")
             .Append(p.Baixado ? $"baixado (orçamento {p.NumeroOrcamento})" : "aguardando o sistema").Append("</li>");
        return h.Append("</ul></body></html>").ToString();
    }

    private static (int, string) Voltar(HttpListenerContext ctx)
    {
        ctx.Response.RedirectLocation = "/painel";
        return (303, "");
    }

    private void NovoCodigo()
    {
        const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var rnd = new Random();
        _estado.Codigo = new string(Enumerable.Range(0, 8).Select(_ => letras[rnd.Next(letras.Length)]).ToArray());
        _estado.Ativada = false;
        _estado.Token = "";
        Gravar();
    }

    private void Gravar()
    {
        if (_arquivo is not null) File.WriteAllText(_arquivo, JsonSerializer.Serialize(_estado, Json));
    }

    private static string Erro(string msg) => JsonSerializer.Serialize(new { ok = false, erro = msg }, Json);

    public sealed class Estado
    {
        public string Codigo { get; set; } = "";
        public string Token { get; set; } = "";
        public bool Ativada { get; set; }
        public string NomeLoja { get; set; } = "Minha Loja (substituto)";
        public string Slug { get; set; } = "minha-loja";
        public Dictionary<string, JsonObject> Produtos { get; set; } = new();
        public Dictionary<string, string> Imagens { get; set; } = new();
        public int Categorias { get; set; }
        public List<Pedido> Pedidos { get; set; } = new();
        public Dictionary<string, Gestao> Gestao { get; set; } = new();
    }

    public sealed class Gestao
    {
        public string UltimoEm { get; set; } = "";
        public Dictionary<string, int> Janelas { get; set; } = new();
    }

    public sealed class Pedido
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public string ClienteNome { get; set; } = "";
        public string ClienteTelefone { get; set; } = "";
        public string ClienteEmail { get; set; } = "";
        public string ClienteDoc { get; set; } = "";
        public string Observacao { get; set; } = "";
        public bool Entrega { get; set; }
        public string EnderecoEntrega { get; set; } = "";
        public decimal Total { get; set; }
        public List<Item> Itens { get; set; } = new();
        public bool Baixado { get; set; }
        public string NumeroOrcamento { get; set; } = "";
    }

    public sealed class Item
    {
        public decimal Quantidade { get; set; }
        public decimal PrecoUnitario { get; set; }
        public string CodigoExterno { get; set; } = "";
        public string Codigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Unidade { get; set; } = "UN";
        public string Variacao { get; set; } = "";
    }
}
