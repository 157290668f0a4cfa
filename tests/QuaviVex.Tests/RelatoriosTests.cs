/*
 * Seeds records whose names all carry one random tag, then checks the report screens against them.
 * The first test opens each of the five report menus in a MainForm, clicks every card's button and
 * looks for the expected tagged name in the PDF text. The second test calls the private report
 * methods by reflection with explicit filters, so no dialog is involved. GerarPdf does the work
 * for both: it notes which report PDFs already exist in the temp folder, confirms any open filter
 * dialog from a timer, runs the action, and converts the newest new file to text with the external
 * pdftotext tool.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using QuaviVex.App;
using QuaviVex.App.Inicio;
using QuaviVex.App.Telas.Relatorios;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Tests;

/// <summary>Relatórios: cada card dos cinco menus gera o seu PDF (filtro padrão, como o usuário que só clica "Gerar PDF")
/// com as linhas dos dados criados aqui; e as regras de período e situação dos filtros.</summary>
[Collection("Banco")]
public class RelatoriosTests
{
    /// <summary>
    /// The Collection attribute puts this class in the same xUnit collection as the other database
    /// tests, so they never run in parallel against the shared database.
    /// </summary>
    public RelatoriosTests() => BancoTeste.Garantir();

    /// <summary>
    /// The models take dates as dd/MM/yyyy strings, so today's date is formatted once and reused
    /// for every seeded record.
    /// </summary>
    static readonly string Hoje = DateTime.Today.ToString("dd/MM/yyyy");
    /// <summary>
    /// M is static, so both tests and both CriarDados calls share one tag. Rows therefore pile up
    /// across tests, and filtering on M keeps them apart from data left by other test classes.
    /// </summary>
    static readonly string M = "R" + Guid.NewGuid().ToString("N")[..6];   // marca dos dados deste teste

    /// <summary>Cadastros, estoque, compra, vendas e títulos, todos com a marca <see cref="M"/> no nome.</summary>
    static void CriarDados()
    {
        // The city also carries the tag, so the Clientes por Cidade card can be checked as well.
        ClienteRepositorio.Salvar(new Cliente { TipoPessoa = "F", RazaoSocial = "Cli" + M, Municipio = "Cid" + M, Uf = "PA" });
        int forn = FornecedorRepositorio.Salvar(new Fornecedor { TipoPessoa = "J", RazaoSocial = "For" + M });
        TransportadoraRepositorio.Salvar(new Transportadora { RazaoSocial = "Tra" + M });
        VendedorRepositorio.Salvar(new Vendedor { Nome = "Ven" + M });
        ServicoRepositorio.Salvar(new Servico { Codigo = "S" + M, Nome = "Ser" + M, PrecoVenda = 80m });
        // The first product has cost 4 and price 10. The purchases and sales below refer to it
        // through prod.
        int prod = ProdutoRepositorio.Salvar(new Produto { Codigo = "P" + M, Nome = "Pro" + M, Grupo = "Gru" + M, Custo = 4m, PrecoVenda = 10m });
        // This product is not in any purchase or sale here, which is why the Zerados / Negativos
        // card expects its name.
        ProdutoRepositorio.Salvar(new Produto { Codigo = "Z" + M, Nome = "Zer" + M, Grupo = "Gru" + M, PrecoVenda = 3m });
        // One item instance is reused by both purchases: 20 units at 4, which gives 80 per
        // purchase and matches the single installment of 80.
        var item = new CompraItem { RefId = prod, Codigo = "P" + M, Descricao = "Pro" + M, Unidade = "UN", Conversao = 1, Quantidade = 20, ValorUnitario = 4m };
        // An entry note and a purchase order are created, to feed both Notas de Entrada and
        // Pedidos de Compra.
        foreach (var tipo in new[] { TipoCompra.NotaEntrada, TipoCompra.PedidoCompra })
            CompraRepositorio.Salvar(new Compra { Tipo = tipo, Emissao = Hoje, DataEntrada = Hoje, FornecedorId = forn, FornecedorNome = "For" + M },
                new[] { item }, new[] { new CompraParcela { Vencimento = Hoje, Valor = 80m } });
        // Each sale type gets one open sale of 2 units at 10, paid with 20 in cash.
        foreach (var tipo in new[] { "FATURAMENTO", "ORCAMENTO", "PEDIDO" })
            VendaRepositorio.Salvar(new Venda { Tipo = tipo, Data = Hoje, ClienteNome = "Cli" + M, VendedorNome = "Ven" + M, Status = "ABERTO" },
                new[] { new VendaItem { TipoItem = "P", RefId = prod, Descricao = "Pro" + M, Quantidade = 2m, ValorUnitario = 10m } },
                new[] { new VendaPagamento { Meio = "Dinheiro", Valor = 20m } });
        // This receivable fell due five days ago. It is the row the Inadimplência card and the
        // Abertos filter expect.
        TituloRepositorio.Salvar(new Titulo { Tipo = "RECEBER", Descricao = "Rec" + M, PessoaNome = "Deve" + M, Emissao = Hoje, Vencimento = DateTime.Today.AddDays(-5).ToString("dd/MM/yyyy"), Valor = 55m });
        TituloRepositorio.Salvar(new Titulo { Tipo = "PAGAR", Descricao = "Pag" + M, PessoaNome = "Credor" + M, Emissao = Hoje, Vencimento = Hoje, Valor = 66m });
        // This receivable is settled in full right after it is saved, so it appears under
        // Recebimentos and the Pagos filter.
        int pago = TituloRepositorio.Salvar(new Titulo { Tipo = "RECEBER", Descricao = "Quit" + M, PessoaNome = "Pagou" + M, Emissao = Hoje, Vencimento = Hoje, Valor = 77m });
        TituloRepositorio.Baixar(pago, 77m, 0, 0, Hoje, "Dinheiro");
    }

    /// <summary>Cards cujo PDF tem de mostrar a marca (os demais só precisam gerar o PDF sem erro).</summary>
    static readonly Dictionary<string, string> Esperado = new()
    {
        ["Clientes"] = "Cli", ["Fornecedores"] = "For", ["Transportadoras"] = "Tra", ["Vendedores"] = "Ven", ["Catálogo de Produtos"] = "Pro",
        ["Serviços"] = "Ser", ["Clientes por Cidade"] = "Cid", ["Produtos / Estoque"] = "Pro", ["Curva ABC de Estoque"] = "Pro",
        ["Estoque por Grupo"] = "Gru", ["Zerados / Negativos"] = "Zer", ["Notas de Entrada"] = "For", ["Compras por Fornecedor"] = "For",
        ["Produtos mais Comprados"] = "Pro", ["Pedidos de Compra"] = "For", ["Faturamentos"] = "Cli", ["Produtos + Vendidos"] = "Pro",
        ["Itens Vendidos (detalhado)"] = "Pro", ["Lucratividade"] = "Pro", ["Curva ABC"] = "Pro", ["Vendas por Grupo"] = "Gru",
        ["Vendas por Vendedor"] = "Ven", ["Vendas por Cliente"] = "Cli", ["Orçamentos"] = "Cli", ["Pedidos de Venda"] = "Cli",
        ["Contas a Receber"] = "Deve", ["Contas a Pagar"] = "Credor", ["Recebimentos"] = "Pagou", ["Inadimplência"] = "Deve",
        ["A Receber por Cliente"] = "Deve", ["A Pagar por Fornecedor"] = "Credor",
    };

    /// <summary>
    /// Cards missing from Esperado pass as long as some PDF is produced.
    /// </summary>
    [Fact]
    public void CadaCardDosCincoMenus_GeraPdfComOsDados()
    {
        // The test expects a null result from Autenticar for admin/admin before it opens any
        // screen.
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        CriarDados();
        var faltas = new List<string>();
        // Each group gets a fresh MainForm and opens the screen key "rel." plus the group name.
        foreach (var grupo in new[] { "cadastros", "estoque", "entradas", "saidas", "financeiro" })
        {
            using var main = new MainForm();
            main.Abrir("rel." + grupo, grupo);
            var tela = Todos(main).OfType<RelatoriosView>().Single();
            // A card is a rounded panel that directly contains at least one rounded button. Other
            // rounded panels are left out.
            var cards = Todos(tela).OfType<PainelArredondado>().Where(c => c.Controls.OfType<BotaoArredondado>().Any()).ToList();
            Assert.NotEmpty(cards);
            foreach (var card in cards)
            {
                // The first label's text is the card title and the key used to look it up in
                // Esperado.
                var titulo = card.Controls.OfType<Label>().First().Text;
                // Single also asserts that each card has exactly one button.
                var texto = GerarPdf(() => Clicar(card.Controls.OfType<BotaoArredondado>().Single()));
                // Failures are collected instead of asserted one by one, so a single run reports
                // every broken card as group/title plus the reason.
                if (texto is null) faltas.Add($"{grupo}/{titulo}: sem PDF");
                else if (Esperado.TryGetValue(titulo, out var p) && !texto.Contains(p + M)) faltas.Add($"{grupo}/{titulo}: sem {p + M}");
            }
        }
        Assert.Empty(faltas);
    }

    [Fact]
    public void Filtros_PeriodoESituacao()
    {
        CriarDados();
        VendaRepositorio.Salvar(new Venda { Tipo = "FATURAMENTO", Data = DateTime.Today.AddMonths(-3).ToString("dd/MM/yyyy"), ClienteNome = "Antigo" + M, Status = "ABERTO" },
            new[] { new VendaItem { TipoItem = "P", Descricao = "Velho", Quantidade = 1m, ValorUnitario = 9m } }, Array.Empty<VendaPagamento>());
        using var tela = new RelatoriosView("saidas");

        // The sale dated three months back falls outside the last seven days and must be missing.
        // Widening De to four months must bring it in.
        var doMes = Rel(tela, "RelFaturamentos", new RelatorioFiltro { De = DateTime.Today.AddDays(-7), Ate = DateTime.Today, Pessoa = M });
        Assert.Contains("Cli" + M, doMes);
        Assert.DoesNotContain("Antigo" + M, doMes);
        Assert.Contains("Antigo" + M, Rel(tela, "RelFaturamentos", new RelatorioFiltro { De = DateTime.Today.AddMonths(-4), Ate = DateTime.Today, Pessoa = M }));

        // The settled title must appear only under Pagos, and the overdue one only under Abertos.
        var pagos = Rel(tela, "RelReceber", new RelatorioFiltro { Situacao = "Pagos", Pessoa = M });
        Assert.Contains("Pagou" + M, pagos);
        Assert.DoesNotContain("Deve" + M, pagos);
        var abertos = Rel(tela, "RelReceber", new RelatorioFiltro { Situacao = "Abertos", Pessoa = M });
        Assert.Contains("Deve" + M, abertos);
        Assert.DoesNotContain("Pagou" + M, abertos);
    }

    /// <summary>Roda um relatório com o filtro dado (abaixo do diálogo) e devolve o texto do PDF.</summary>
    static string Rel(RelatoriosView tela, string metodo, RelatorioFiltro f) =>
        GerarPdf(() => typeof(RelatoriosView).GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tela, new object[] { f }))
        ?? throw new InvalidOperationException(metodo + ": sem PDF");

    /// <summary>Executa a ação confirmando o diálogo de filtros que ela abrir (com o filtro padrão) e devolve o texto do
    /// PDF novo que o RelatorioPdf gravou na pasta temporária (pdftotext), ou null se nenhum.</summary>
    static string? GerarPdf(Action acao)
    {
        var pasta = Path.GetTempPath();
        // These are the report PDFs already present. Only files created by the action count as its
        // output.
        var antes = new HashSet<string>(Directory.GetFiles(pasta, "QuaviVex_Relatorio_*.pdf"));
        // A WinForms timer ticks through the message loop, and ShowDialog keeps pumping that loop.
        // The tick therefore fires while the modal filter dialog is open, and setting DialogResult
        // closes it with OK.
        using var confirma = new System.Windows.Forms.Timer { Interval = 50 };
        confirma.Tick += (_, _) =>
        {
            // ToList takes a snapshot before closing dialogs, because OpenForms changes as they
            // close.
            foreach (var d in Application.OpenForms.OfType<FiltroRelatorioDialog>().ToList())
                if (d.Visible) d.DialogResult = DialogResult.OK;
        };
        confirma.Start();
        acao();
        confirma.Stop();
        // If the action wrote several files, the one with the latest write time is used.
        var novo = Directory.GetFiles(pasta, "QuaviVex_Relatorio_*.pdf").Where(a => !antes.Contains(a)).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
        if (novo is null) return null;
        // -layout keeps the columns, and "-" sends the text to standard output. pdftotext must be
        // on the PATH.
        using var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{novo}\" -") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var texto = p.StandardOutput.ReadToEnd();
        // Standard output is read completely before WaitForExit, so a full pipe buffer cannot
        // leave both processes waiting on each other.
        p.WaitForExit();
        // The file is deleted so later snapshots and runs don't find it again.
        File.Delete(novo);
        return texto;
    }

    /// <summary>O clique do botão "Gerar PDF" (a tela não está visível, então sem PerformClick).</summary>
    static void Clicar(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { EventArgs.Empty });

    /// <summary>
    /// Depth-first pre-order: each child is followed by all of its descendants.
    /// </summary>
    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Todos(x)));
}
