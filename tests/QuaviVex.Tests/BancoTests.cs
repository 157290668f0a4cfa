/*
 * Tests the data layer and the pricing, stock and credit services against the shared test
 * database. Each test creates its own products and records, so counts from the seed are checked
 * with lower bounds where other tests may add rows.
 */
using Dapper;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.Tests;

[Collection("Banco")]
public class BancoTests
{
    public BancoTests() => BancoTeste.Garantir();

    /// <summary>
    /// Counts rows of a table; the optional where text is appended as written, so an empty string
    /// counts the whole table.
    /// </summary>
    static long Contar(string tabela, string where = "")
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {tabela} {where}");
    }

    static int NovoProduto(string nome, string grupo = "", bool controlaLote = false, decimal preco = 10m)
        => ProdutoRepositorio.Salvar(new Produto { Codigo = nome, Nome = nome, Grupo = grupo, ControlaLote = controlaLote, PrecoVenda = preco });

    [Fact]
    public void Inicializar_CriaSchemaESemente_EPodeRodarDuasVezes()
    {
        var tabelas = new[] { "Usuarios", "Grupos", "FormasPagamento", "NaturezasOperacao", "Cfops", "Depositos" };
        var antes = tabelas.Select(t => Contar(t)).ToArray();

        var admin = UsuarioRepositorio.Autenticar("admin", "admin");
        Assert.NotNull(admin);
        Assert.True(admin!.Administrador);
        Assert.Contains(GrupoRepositorio.Listar(), g => g.Descricao == "Caixa / PDV");
        Assert.True(antes[2] >= 6 && antes[3] >= 13); // a semente; outros testes podem ter cadastrado mais
        Assert.Equal(CfopSeed.Todos().Count(), antes[4]);
        Assert.Equal(1, Contar("Cfops", "WHERE Codigo='5102' AND Tipo='Saída'"));
        Assert.Equal(1, Contar("Depositos", "WHERE Padrao=1"));

        // Running Inicializar a second time must leave every seeded table with the same row count.
        Db.Inicializar();
        Assert.Equal(antes, tabelas.Select(t => Contar(t)).ToArray());
    }

    [Fact]
    public void PrecoService_TabelaPromocaoESacola()
    {
        int a = NovoProduto("PRECO-A", "Bebidas"), b = NovoProduto("PRECO-B", "Outros");
        // Product a has no item in this table, so its table price is 10 less 10%, 9; product b
        // gets a fixed 7.
        int tab = TabelaPrecoRepositorio.Salvar(new TabelaPreco { Nome = "Atacado", AjustePct = -10m });
        TabelaPrecoRepositorio.SalvarItens(tab, new[] { new TabelaPrecoItem { ProdutoId = b, Preco = 7m } });

        var hoje = DateTime.Today;
        int Promo(Promocao p, params PromocaoItem[] itens) { var id = PromocaoRepositorio.Salvar(p); PromocaoRepositorio.SalvarItens(id, itens); return id; }
        Promo(new Promocao { Nome = "20% no A" }, new PromocaoItem { ProdutoId = a, TipoDesconto = "PCT", Valor = 20m });
        Promo(new Promocao { Nome = "Vencida", DataFim = hoje.AddDays(-1).ToString("dd/MM/yyyy") },
              new PromocaoItem { ProdutoId = b, TipoDesconto = "PCT", Valor = 50m });
        Promo(new Promocao { Nome = "3 por 25", Tipo = Promocao.TipoSacola, SacolaQtd = 3, SacolaPreco = 25m },
              new PromocaoItem { Alvo = "GRUPO", Grupo = "Bebidas" });

        var ctx = PrecoService.CriarContexto(tab, hoje);
        // For a, the 20% offer on the base 10 gives 8 and is taken; the out values flag the
        // promotion and give its label.
        Assert.Equal(8m, ctx.Resolver(a, 0, 10m, "Bebidas", out var promoA, out var etqA)); // promo < tabela (9)
        Assert.True(promoA);
        Assert.Equal("OFERTA", etqA);
        // For b the table's fixed 7 applies and, with its only offer expired yesterday, the label
        // is the table name.
        Assert.Equal(7m, ctx.Resolver(b, 0, 10m, "Outros", out var promoB, out var etqB)); // fixo; promo vencida fora
        Assert.False(promoB);
        Assert.Equal("Atacado", etqB);

        // 4 bebidas a R$ 10: uma sacola cheia (30 → 25); a unidade que sobra fica no preço normal
        var r = SacolaCalculo.Calcular(new[] { new SacolaCalculo.Item(a, "Bebidas", 4, 10m, 100m) }, ctx.Sacolas);
        // Economia is 3 × 10 − 25 = 5, and three units were placed in the bag.
        Assert.Equal(5m, r.Economia);
        Assert.Equal(3, r.Unidades[0]);
    }

    [Fact]
    public void EstoqueTrava_BloqueiaFalta_EBaixaFefoPeloLoteQueVencePrimeiro()
    {
        int p = NovoProduto("LOTE-A", controlaLote: true);
        int dep = DepositoRepositorio.PadraoId();
        // The later lot is created first, so the FEFO order below must come from the expiry dates
        // and not from creation order.
        int tarde = LoteRepositorio.ObterOuCriar(p, 0, "L-TARDE", "", "31/12/2031");
        int cedo = LoteRepositorio.ObterOuCriar(p, 0, "L-CEDO", "", "30/06/2030");
        using (var cn = Db.Abrir())
        using (var tx = cn.BeginTransaction())
        {
            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, p, 4m, "E", "Teste", "entrada", "t", depositoId: dep, loteId: tarde);
            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, p, 6m, "E", "Teste", "entrada", "t", depositoId: dep, loteId: cedo);
            tx.Commit();
        }

        var itens = (decimal q) => new[] { new EstoqueTrava.Item(p, 0, q, "Lote A") };
        // Asking for exactly the 10 units in stock (4 + 6) passes; 11 throws and reports 10
        // available.
        EstoqueTrava.Garantir(itens(10m), dep);
        var ex = Assert.Throws<EstoqueInsuficienteException>(() => EstoqueTrava.Garantir(itens(11m), dep));
        Assert.Equal(10m, ex.Faltas.Single().Disponivel);

        Assert.Equal(new[] { cedo, tarde }, LoteRepositorio.Fefo(p, 0, dep).Select(l => l.Id));
        using (var cn = Db.Abrir())
        using (var tx = cn.BeginTransaction())
        {
            // Taking 7 empties L-CEDO's 6 and takes 1 from L-TARDE, leaving 0 and 3 and a product
            // balance of 3.
            MovimentacaoEstoqueRepositorio.BaixarFefo(cn, tx, p, 0, dep, 7m, "Venda", "teste", "t");
            tx.Commit();
        }
        Assert.Equal(0m, LoteRepositorio.SaldoTotal(cedo));
        Assert.Equal(3m, LoteRepositorio.SaldoTotal(tarde));
        Assert.Equal(3m, ProdutoRepositorio.Obter(p)!.Saldo);

        // The setting is restored in finally so the later tests keep refusing sales without stock.
        var cfg = ConfiguracaoPdvRepositorio.Atual();
        cfg.PermitirEstoqueNegativo = true;
        ConfiguracaoPdvRepositorio.Salvar(cfg);
        try { EstoqueTrava.Garantir(itens(50m), dep); } // venda sem estoque liberada na configuração
        finally { cfg.PermitirEstoqueNegativo = false; ConfiguracaoPdvRepositorio.Salvar(cfg); }
    }

    [Fact]
    public void CreditoService_SomaSoTitulosEmAberto_ERespeitaLimite()
    {
        int cli = ClienteRepositorio.Salvar(new Cliente { RazaoSocial = "Cliente Crédito", LimiteCredito = 500m });
        // Titles are linked by name only, written here in lower case, and SaldoDevedor below finds
        // them by the capitalized name.
        void Titulo(decimal valor, decimal pago, string status = "ABERTO") => TituloRepositorio.Salvar(new Titulo
            { Tipo = "RECEBER", PessoaNome = "cliente crédito", Valor = valor, ValorPago = pago, Status = status });
        Titulo(300m, 0m);
        Titulo(200m, 50m);              // parcial: saldo 150
        Titulo(1000m, 1000m);           // pago
        Titulo(80m, 0m, "CANCELADO");

        // Open 300 plus the 150 left on the partial title; the paid and the cancelled titles do
        // not count.
        Assert.Equal(450m, CreditoService.SaldoDevedor("Cliente Crédito"));
        // Available credit is the limit 500 less 450, so 50 passes and 50.01 is refused.
        var ok = CreditoService.Verificar(cli, 50m);
        Assert.True(ok.Pode);
        Assert.Equal(50m, ok.Disponivel);
        Assert.False(CreditoService.Verificar(cli, 50.01m).Pode);
        Assert.True(CreditoService.Verificar(0, 99999m).Pode); // consumidor avulso: sem limite
    }
}
