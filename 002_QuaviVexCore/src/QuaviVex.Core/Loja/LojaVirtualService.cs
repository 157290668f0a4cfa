using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Loja;

/// <summary>
/// Empresa da Loja: ativa com o código gerado pelo painel,
/// sincroniza o catálogo e puxa os pedidos que viram ORÇAMENTO.
/// </summary>
public static class LojaVirtualService
{
    /// <summary>Origem dos orçamentos criados a partir de pedidos da loja virtual.</summary>
    public const string OrigemLoja = "LOJA";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static HttpRequestMessage Req(HttpMethod m, string rota)
    {
        var r = new HttpRequestMessage(m, LojaVirtualConfig.Url + rota);
        r.Headers.Add("X-Loja-Token", LojaVirtualConfig.Token);
        return r;
    }

    /// <summary>
    /// Ativa a loja com o código do painel: a plataforma devolve o endereço,
    /// o token e o link público desta loja.
    /// </summary>
    public static async Task<(bool ok, string msg)> AtivarComCodigoAsync(string codigo)
    {
        // Trimmed and upper-cased, so " ab12 " and "AB12" send the same code.
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        if (codigo.Length == 0)
            return (false, "Digite o código de ativação que aparece no painel da sua loja.");

        // O endpoint de ativação é fixo
        // (sem depender de a Url da loja estar salva antes).
        // (QUAVIVEX_LOJA_URL aponta para outro servidor da plataforma, ex.: o substituto local.)
        var plataforma = Environment.GetEnvironmentVariable("QUAVIVEX_LOJA_URL");
        var url = new Uri(new Uri(string.IsNullOrWhiteSpace(plataforma) ? "https://minhaloja.example/" : plataforma!.TrimEnd('/') + "/"), "api/ativar");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { codigo }, options: Json),
            };
            using var resp = await Http.SendAsync(req);

            AtivacaoDto? dto = null;
            // The body is read even on an error status so the platform's Erro text can be shown.
            // Unreadable JSON leaves dto null and falls to the generic message below.
            try { dto = await resp.Content.ReadFromJsonAsync<AtivacaoDto>(Json); } catch { }

            // A reply without a token is refused. Every later call sends this token in the
            // X-Loja-Token header.
            if (!resp.IsSuccessStatusCode || dto == null || !dto.Ok || string.IsNullOrWhiteSpace(dto.Token))
                return (false, dto?.Erro
                    ?? $"Código inválido ou já utilizado (HTTP {(int)resp.StatusCode}). Confira o código no painel.");

            // Url is saved before LinkLoja because the fallback link is built from it. With a null
            // Slug that link ends in "/l/".
            LojaVirtualConfig.Url = string.IsNullOrWhiteSpace(dto.Url)
                ? "https://minhaloja.example" : dto.Url;
            LojaVirtualConfig.Token = dto.Token;
            LojaVirtualConfig.Slug = dto.Slug ?? "";
            LojaVirtualConfig.NomeLoja = dto.NomeLoja ?? "";
            LojaVirtualConfig.LinkLoja = string.IsNullOrWhiteSpace(dto.LinkLoja)
                ? LojaVirtualConfig.Url + "/l/" + dto.Slug : dto.LinkLoja;
            // Ativo is set only after every other field has been stored.
            LojaVirtualConfig.Ativo = true;

            var nome = string.IsNullOrWhiteSpace(dto.NomeLoja) ? "sua loja" : "\"" + dto.NomeLoja + "\"";
            return (true, nome + " foi ativada! O endereço e o token já foram configurados. Agora clique em \"Sincronizar catálogo\".");
        }
        catch (Exception ex)
        {
            return (false, "Falha ao ativar: " + ex.Message);
        }
    }

    /// <summary>Envia o catálogo (preço, estoque e foto) para a nuvem.</summary>
    public static async Task<(bool ok, int qtd, string msg)> SincronizarCatalogoAsync()
    {
        if (!LojaVirtualConfig.Pronta) return (false, 0, "Configure a URL, o token e ative a Loja Virtual.");

        List<ProdutoCatalogoDto> produtos;
        using (var cn = Db.Abrir())
        {
            // Id is cast to text for CodigoExterno and parsed back to int wherever the product id
            // is needed. A null or empty barcode falls back to the internal Codigo, and an empty
            // UnidadeSaida to "UN".
            produtos = cn.Query<ProdutoCatalogoDto>(@"
SELECT Id::text AS CodigoExterno,
       CASE WHEN COALESCE(CodigoBarras,'') = '' THEN Codigo ELSE CodigoBarras END AS Codigo,
       Nome AS Descricao,
       COALESCE(Grupo,'') AS Grupo,
       COALESCE(Subgrupo,'') AS Subgrupo,
       COALESCE(Colecao,'') AS Colecao,
       CASE WHEN COALESCE(UnidadeSaida,'') = '' THEN 'UN' ELSE UnidadeSaida END AS Unidade,
       PrecoVenda AS Preco,
       Saldo AS Estoque,
       Ativo,
       (COALESCE(ControlaGrade,0) <> 0) AS ControlaGrade
FROM Produtos").AsList();
        }

        // Versões das fotos: o app só reenvia a imagem quando mudou,
        // e a nuvem só regrava quando o hash é novo.
        var versoes = ProdutoFotoRepositorio.ObterVersoes();
        // Only products with a stored photo version get a hash. The rest keep "", which means no
        // photo.
        foreach (var p in produtos)
            if (int.TryParse(p.CodigoExterno, out var id) && versoes.TryGetValue(id, out var h))
                p.ImagemHash = h;

        // Variações (modelo/cor/tamanho + preço + estoque) dos produtos com grade.
        AnexarVariacoes(produtos);
        // This must run after AnexarVariacoes. A product marked with a grade but with no variation
        // rows is sent as a simple product, using its own price and stock.
        foreach (var p in produtos)
            if (p.ControlaGrade && p.Variacoes.Count == 0) p.ControlaGrade = false; // sem linhas válidas → produto simples

        // Preço vigente no app (promoção ativa / tabela de preço comum à Loja).
        // Sem contexto de preços (bancos antigos) segue o PrecoVenda.
        try
        {
            // PrecoDe is filled only when the offer is really lower. For example, Preco 50 with an
            // effective price of 45 sends PrecoDe 50 and Preco 45. Otherwise PrecoDe stays 0.
            var ctx = PrecoService.CriarContexto(DateTime.Now);
            foreach (var p in produtos)
                if (int.TryParse(p.CodigoExterno, out var pid))
                {
                    var eficaz = ctx.Resolver(pid, 0, p.Preco, p.Grupo, out var emOferta, out _);
                    if (emOferta && eficaz < p.Preco) { p.PrecoDe = p.Preco; p.Preco = eficaz; }
                }
        }
        catch { }

        using var req = Req(HttpMethod.Post, "/api/sync/produtos");
        req.Content = JsonContent.Create(new { completo = true, produtos }, options: Json);
        try
        {
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return (false, 0, $"A nuvem respondeu {(int)resp.StatusCode}. Confira a URL e o token da loja.");

            SyncRespostaDto? r = null;
            // An unreadable reply still counts as a successful sync. It only means no images are
            // requested.
            try { r = await resp.Content.ReadFromJsonAsync<SyncRespostaDto>(Json); } catch { }

            // Fotos: só das que mudaram (a nuvem pediu pelo hash diferente).
            var imagens = 0;
            if (r?.ImagensPendentes is { Count: > 0 } pend)
                imagens = await EnviarImagensAsync(pend, versoes);

            // O catálogo de categorias acompanha o mesmo sincronismo, para o
            // app da loja ter o mesmo conjunto que o deste computador
            // (renomear/apagar/criar categoria aqui reflete na hora no app).
            try { await SincronizarCategoriasAsync(); } catch { }

            // UltimaSync is updated only after the cloud accepted the catalog.
            LojaVirtualConfig.UltimaSync = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            var txt = $"{produtos.Count} produto(s) enviados.";
            if (imagens > 0) txt += $" {imagens} imagem(ns) atualizada(s).";
            return (true, produtos.Count, txt);
        }
        catch (Exception ex)
        {
            return (false, 0, "Falha ao conectar na nuvem: " + ex.Message);
        }
    }

    /// <summary>
    /// Anexa ao catálogo as variações (grade modelo/cor/tamanho) dos produtos
    /// que a usam. Uma consulta para as variações e outra para os seus valores,
    /// distribuídos depois por produto.
    /// </summary>
    private static void AnexarVariacoes(List<ProdutoCatalogoDto> produtos)
    {
        // Ids that do not parse, or that parse to 0, are dropped. Those products get no
        // variations.
        var ids = produtos.Where(p => p.ControlaGrade)
            .Select(p => int.TryParse(p.CodigoExterno, out var i) ? i : 0)
            .Where(i => i > 0).ToArray();
        if (ids.Length == 0) return;

        using var cn = Db.Abrir();
        // One query per table for all products (PostgreSQL ANY over the int array) instead of one
        // query per product.
        var varRows = cn.Query<VariacaoRow>(@"
SELECT Id, ProdutoId, COALESCE(Descricao,'') AS Descricao, COALESCE(CodigoBarras,'') AS CodigoBarras,
       COALESCE(Saldo,0) AS Saldo, COALESCE(PrecoVenda,0) AS PrecoVenda, COALESCE(Ativo,0) AS Ativo
FROM ProdutoVariacoes WHERE ProdutoId = ANY(@ids)", new { ids }).AsList();

        // Filtered by ProdutoId like the variations, then grouped by VariacaoId so each variation
        // finds its values.
        var valRows = cn.Query<VariacaoValorRow>(@"
SELECT VariacaoId, COALESCE(Caracteristica,'') AS Caracteristica, COALESCE(Valor,'') AS Valor
FROM ProdutoVariacaoValores WHERE ProdutoId = ANY(@ids)", new { ids }).AsList();
        var valPorVar = valRows.GroupBy(v => v.VariacaoId).ToDictionary(g => g.Key, g => g.ToList());

        var porProduto = varRows.GroupBy(v => v.ProdutoId).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var p in produtos)
        {
            // Products with a grade but no rows keep an empty Variacoes list, which the caller
            // uses to switch the grade off.
            if (!(p.ControlaGrade && int.TryParse(p.CodigoExterno, out var pid) && porProduto.TryGetValue(pid, out var linhas))) continue;
            p.Variacoes = linhas.Select(v => new VariacaoCatalogoDto
            {
                Descricao = v.Descricao,
                Codigo = v.CodigoBarras,
                Preco = v.PrecoVenda,
                Estoque = v.Saldo,
                Ativo = v.Ativo != 0,
                Valores = (valPorVar.TryGetValue(v.Id, out var vs) ? vs : new List<VariacaoValorRow>())
                    .Select(x => new VariacaoValorDto { Caracteristica = x.Caracteristica, Valor = x.Valor }).ToList(),
            }).ToList();
        }
    }

    /// <summary>
    /// Envia o catálogo de categorias (categorias de produto) para a nuvem.
    /// Roda junto com o sincronismo do catálogo, então renomear, apagar ou
    /// criar categorias aqui reflete na loja na próxima sincronização, e o
    /// app da loja mostra as mesmas categorias deste computador.
    /// </summary>
    public static async Task<(bool ok, int qtd, string msg)> SincronizarCategoriasAsync()
    {
        if (!LojaVirtualConfig.Pronta) return (false, 0, "Configure a URL, o token e ative a Loja Virtual.");

        List<CategoriaDto> cats;
        using (var cn = Db.Abrir())
        {
            cats = cn.Query<CategoriaDto>("SELECT Tipo, Nome, COALESCE(Pai,'') AS Pai FROM ProdutoCategorias ORDER BY Tipo, Pai, Nome")
                .AsList();
        }

        using var req = Req(HttpMethod.Post, "/api/sync/categorias");
        req.Content = JsonContent.Create(new { categorias = cats }, options: Json);
        try
        {
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return (false, 0, $"A nuvem respondeu {(int)resp.StatusCode}.");
            return (true, cats.Count, $"{cats.Count} categoria(s) enviadas.");
        }
        catch (Exception ex)
        {
            return (false, 0, "Falha ao enviar categorias: " + ex.Message);
        }
    }

    /// <summary>
    /// Envia a imagem dos produtos que a nuvem indicou como pendentes.
    /// Cada envio é individual: numa falha, o restante segue e o produto
    /// fica pendente de novo na próxima sincronização.
    /// </summary>
    private static async Task<int> EnviarImagensAsync(List<string> codigos, Dictionary<int, string> versoes)
    {
        // Ids are parsed only to load all photos in one batch. The loop below walks the original
        // strings so each upload carries back the code exactly as the cloud sent it.
        var ids = codigos.Select(c => int.TryParse(c, out var i) ? i : 0).Where(i => i > 0).ToList();
        if (ids.Count == 0) return 0;
        var fotos = ProdutoFotoRepositorio.ObterVarias(ids);
        var enviadas = 0;
        foreach (var codigo in codigos)
        {
            if (!int.TryParse(codigo, out var id)) continue;
            // Missing or empty photos are skipped and not counted.
            if (!fotos.TryGetValue(id, out var bytes) || bytes.Length == 0) continue;
            // When the version map has no entry for the id, the fixed hash "1" is sent.
            var hash = versoes.TryGetValue(id, out var v) ? v : "1";
            try
            {
                using var req = Req(HttpMethod.Post, "/api/sync/produtos/imagem");
                req.Content = JsonContent.Create(new
                {
                    codigo,
                    hash,
                    tipo = "image/jpeg",
                    dados = Convert.ToBase64String(bytes),
                }, options: Json);
                using var resp = await Http.SendAsync(req);
                // Only success statuses count. A refused upload is not retried here.
                if (resp.IsSuccessStatusCode) enviadas++;
            }
            catch { /* produto fica pendente na próxima rodada */ }
        }
        return enviadas;
    }

    /// <summary>
    /// Busca os pedidos que ainda não foram baixados e cria um orçamento para cada um.
    /// O vínculo fica registrado na plataforma da loja.
    /// </summary>
    public static async Task<(bool ok, int importados, string msg)> PuxarPedidosAsync()
    {
        if (!LojaVirtualConfig.Pronta) return (false, 0, "Configure a URL, o token e ative a Loja Virtual.");

        List<PedidoLojaDto>? pedidos;
        try
        {
            using var resp = await Http.SendAsync(Req(HttpMethod.Get, "/api/sync/pedidos"));
            if (!resp.IsSuccessStatusCode)
                return (false, 0, $"A nuvem respondeu {(int)resp.StatusCode}. Confira a URL e o token da loja.");
            pedidos = await resp.Content.ReadFromJsonAsync<List<PedidoLojaDto>>(Json);
        }
        catch (Exception ex)
        {
            return (false, 0, "Falha ao buscar pedidos: " + ex.Message);
        }

        // Null means the body was JSON null rather than a list.
        if (pedidos == null) return (false, 0, "A nuvem não retornou os pedidos (confira URL/token).");
        if (pedidos.Count == 0)
        {
            // The pull time is recorded even when there is nothing to import.
            LojaVirtualConfig.UltimoPull = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            return (true, 0, "Nenhum pedido novo.");
        }

        int criados = 0;
        string? primeiroErro = null;
        foreach (var pedido in pedidos)
        {
            try
            {
                // The budget is saved before the confirmation. If the confirmation fails, the
                // saved budget stays, the order is not marked as downloaded, and it counts as an
                // error.
                var numOrc = CriarOrcamento(pedido);

                // confirma na loja que esse pedido virou orçamento, pra não importar de novo
                using var ok = Req(HttpMethod.Post, $"/api/sync/pedidos/{pedido.Id}/baixado");
                ok.Content = JsonContent.Create(new { numeroOrcamento = numOrc.ToString() }, options: Json);
                using var conf = await Http.SendAsync(ok);
                if (!conf.IsSuccessStatusCode)
                    throw new HttpRequestException($"A nuvem respondeu {(int)conf.StatusCode} ao confirmar o pedido {pedido.Numero} (orçamento {numOrc}).");
                criados++;
            }
            catch (Exception ex)
            {
                // Only the first error message is kept. It is shown only when no order was
                // imported.
                primeiroErro ??= ex.Message;
            }
        }

        LojaVirtualConfig.UltimoPull = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        // A partial import returns success with the count of orders created, and the other errors
        // are not reported.
        if (criados == 0 && primeiroErro != null)
            return (false, 0, "Erro ao criar o orçamento: " + primeiroErro);
        return (true, criados, $"{criados} pedido(s) viraram orçamento.");
    }

    /// <summary>Grava o pedido como um ORÇAMENTO aberto, origem LOJA. Identifica o cliente pelo nome; o ClienteId fica 0.</summary>
    private static int CriarOrcamento(PedidoLojaDto pedido)
    {
        // Cliente, telefone e entrega no cabeçalho, pra a tela do orçamento mostrar
        // tudo ao abrir.
        var cabecalho = $"Pedido Loja Virtual nº {pedido.Numero}";
        if (!string.IsNullOrWhiteSpace(pedido.ClienteTelefone))
            cabecalho += " · Tel: " + pedido.ClienteTelefone;
        if (pedido.Entrega)
            cabecalho += "\nENTREGA: " + pedido.EnderecoEntrega;
        if (!string.IsNullOrWhiteSpace(pedido.Observacao))
            cabecalho += "\nObs.: " + pedido.Observacao;

        var itens = new List<VendaItem>();
        var ordem = 0;
        foreach (var it in pedido.Itens)
        {
            // A code that does not parse leaves RefId at 0.
            int.TryParse(it.CodigoExterno, out var produtoId);
            itens.Add(new VendaItem
            {
                Ordem = ++ordem,
                TipoItem = "P",
                RefId = produtoId,
                Codigo = it.Codigo,
                Descricao = it.Descricao,
                Unidade = string.IsNullOrWhiteSpace(it.Unidade) ? "UN" : it.Unidade,
                VariacaoDescricao = it.Variacao ?? "",
                Quantidade = it.Quantidade,
                ValorUnitario = it.PrecoUnitario,
                ValorTotal = Math.Round(it.Quantidade * it.PrecoUnitario, 2),
            });
        }

        var venda = new Venda
        {
            Tipo = "ORCAMENTO",
            Numero = VendaRepositorio.ProximoNumero("ORCAMENTO"),
            Data = DateTime.Today.ToString("dd/MM/yyyy"),
            ClienteId = 0,
            ClienteNome = string.IsNullOrWhiteSpace(pedido.ClienteNome) ? "Cliente da loja" : pedido.ClienteNome,
            ClienteDoc = pedido.ClienteDoc ?? "",
            OrigemTipo = OrigemLoja,
            NaturezaOperacao = "ORCAMENTO (LOJA VIRTUAL)",
            IndicadorPresenca = 2,
            ConsumidorFinal = true,
            ValorProdutos = itens.Sum(i => i.ValorTotal),
            ValorTotal = itens.Sum(i => i.ValorTotal),
            Observacoes = cabecalho,
            Status = "ABERTO",
        };

        VendaRepositorio.Salvar(venda, itens);
        return venda.Numero;
    }

    // ---------- Linhas internas de leitura ----------

    /// <summary>Uma variação na linha (leitura interna no Core, independente dos DTOs).</summary>
    private sealed class VariacaoRow
    {
        public int Id { get; set; }
        public int ProdutoId { get; set; }
        public string Descricao { get; set; } = "";
        public string CodigoBarras { get; set; } = "";
        public decimal Saldo { get; set; }
        public decimal PrecoVenda { get; set; }
        public int Ativo { get; set; }
    }

    /// <summary>Valor da característica de uma variação (ex.: cor Amarelo, tamanho 38).</summary>
    private sealed class VariacaoValorRow
    {
        public int VariacaoId { get; set; }
        public string Caracteristica { get; set; } = "";
        public string Valor { get; set; } = "";
    }
}

public sealed class AtivacaoDto
{
    public bool Ok { get; set; }
    public string? Erro { get; set; }
    public string? Url { get; set; }
    public string? Token { get; set; }
    public string? Slug { get; set; }
    public string? NomeLoja { get; set; }
    public string? LinkLoja { get; set; }
}

public sealed class ProdutoCatalogoDto
{
    public string CodigoExterno { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Grupo { get; set; } = "";
    public string Subgrupo { get; set; } = "";
    public string Colecao { get; set; } = "";
    public string Unidade { get; set; } = "UN";
    public decimal Preco { get; set; }
    public decimal PrecoDe { get; set; }
    public decimal Estoque { get; set; }
    public bool Ativo { get; set; } = true;
    /// <summary>Versão da foto no app (hash curto dos bytes). Vazio = sem foto.</summary>
    public string ImagemHash { get; set; } = "";
    /// <summary>Produto com grade de variações (modelo/cor/tamanho...). Preço e estoque vivem nas variações.</summary>
    public bool ControlaGrade { get; set; }
    /// <summary>Modelos/cores/tamanhos com seu preço e estoque individuais (só se ControlaGrade).</summary>
    public List<VariacaoCatalogoDto> Variacoes { get; set; } = new();
}

/// <summary>Uma variação do catálogo da loja (espelho do VariacaoDto da nuvem).</summary>
public sealed class VariacaoCatalogoDto
{
    public string Descricao { get; set; } = "";
    /// <summary>Código de barras da variação (a referência segue sendo o do produto).</summary>
    public string Codigo { get; set; } = "";
    public decimal Preco { get; set; }
    public decimal Estoque { get; set; }
    public bool Ativo { get; set; } = true;
    /// <summary>As características desta variação (ex.: Cor: Amarelo, Tamanho: 38) — alimentam os filtros da loja.</summary>
    public List<VariacaoValorDto> Valores { get; set; } = new();
}

/// <summary>Uma característica de uma variação (espelho do VariacaoValorDto da nuvem).</summary>
public sealed class VariacaoValorDto
{
    public string Caracteristica { get; set; } = "";
    public string Valor { get; set; } = "";
}

/// <summary>Uma categoria de produto (espelho do CategoriaDto do painel).</summary>
public sealed class CategoriaDto
{
    public string Tipo { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Pai { get; set; } = "";
}

public sealed class SyncRespostaDto
{
    public bool Ok { get; set; }
    public int Recebidos { get; set; }
    public List<string>? ImagensPendentes { get; set; }
}

public sealed class PedidoLojaDto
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
    public List<PedidoItemLojaDto> Itens { get; set; } = new();
}
