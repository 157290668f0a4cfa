/*
 * Builds the stock and purchase reports for the reports screen. Each method reads records from a
 * repository and narrows them in memory with the user's RelatorioFiltro. It then either passes
 * rows, column widths and a footer to RelatorioPdf.GerarEAbrir, or hands off to LoteRelatorio or
 * the shared GerarAnalitico and GerarResumo helpers. Money and quantities are formatted with "N2"
 * in PtBr and money gets a "R$ " prefix. Grouped reports put all blank keys under one placeholder
 * row.
 */
using QuaviVex.App.Services;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Telas.Vendas;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Módulo Relatórios: catálogo por categorias; cada clique abre uma tela de
/// filtros, onde o usuário delimita a busca e gera o relatório em PDF.</summary>
public sealed partial class RelatoriosView : UserControl
{
    // -------------------------------------------------------------- RELATÓRIOS (estoque)
    private void RelEstoquePorGrupo(RelatorioFiltro f)
    {
        // Se a pessoa escolheu um grupo específico, o relatório sai só com AQUELE grupo;
        // caso contrário, agrupa todos os produtos por grupo.
        List<Core.Models.Produto> prods = Core.Data.ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens
            .Where(p => f.CasaGrupo(p.Grupo)).ToList();

        // Products with a blank or whitespace group fall into "(sem grupo)". Each group's value is
        // the sum of Saldo × Custo, so 10 units at 2.50 add 25.00. Grouping here is
        // case-sensitive, so "Bebidas" and "bebidas" become two rows. Rows are sorted by value,
        // highest first.
        var grupos = prods.GroupBy(p => string.IsNullOrWhiteSpace(p.Grupo) ? "(sem grupo)" : p.Grupo)
            .Select(g => (Nome: g.Key, Itens: g.Count(), Vlr: g.Sum(p => p.Saldo * p.Custo)))
            .OrderByDescending(g => g.Vlr)
            .ToList();
        // The footer adds up the grouped values, which equals the stock value of every filtered
        // product.
        RelatorioPdf.GerarEAbrir("Estoque por Grupo", SubSemPeriodo(f),
            new[] { new RelatorioPdf.Col("Grupo", 5f), new RelatorioPdf.Col("Itens", 1.4f, true),
                    new RelatorioPdf.Col("Vlr. Estoque", 2f, true) },
            grupos.Select(g => new[] { g.Nome, g.Itens.ToString(), "R$ " + g.Vlr.ToString("N2", PtBr) }),
            "Total em estoque: R$ " + grupos.Sum(g => g.Vlr).ToString("N2", PtBr));
    }

    private void RelEstoqueZerado(RelatorioFiltro f)
    {
        // Saldo <= 0 includes negative balances as well as zero. A product passes if its name or
        // its code matches the text filter, and its group must also match.
        List<Produto> zerados = Core.Data.ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens
            .Where(p => p.Saldo <= 0 && (f.CasaTexto(p.Nome) || f.CasaTexto(p.Codigo)) && f.CasaGrupo(p.Grupo))
            .OrderBy(p => p.Nome).ToList();
        // In the code column, a product with a blank Codigo shows its Id instead, so the cell is
        // not left empty.
        RelatorioPdf.GerarEAbrir("Produtos Zerados / Negativos",
            SubDesc("Saldo menor ou igual a zero", f),
            new[] { new RelatorioPdf.Col("Código", 1.4f), new RelatorioPdf.Col("Nome", 4f),
                    new RelatorioPdf.Col("Grupo", 2f), new RelatorioPdf.Col("Saldo", 1.2f, true) },
            zerados.Select(p => new[] { string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo,
                p.Nome, p.Grupo, p.Saldo.ToString("N2", PtBr) }),
            $"{zerados.Count} produto(s) sem saldo");
    }

    private void RelEstoquePorLote(RelatorioFiltro f)
    {
        // Only the filter's text is passed on; LoteRelatorio builds this report itself.
        LoteRelatorio.EstoquePorLote(f.Texto);
    }

    private void RelAVencer(RelatorioFiltro f)
    {
        // Situacao maps to a day window. Any label other than 60, 90 or 180 days, including an
        // empty one, gives 30.
        int dias = f.Situacao switch { "60 dias" => 60, "90 dias" => 90, "180 dias" => 180, _ => 30 };
        LoteRelatorio.AVencer(dias);
    }

    private void RelVencidos(RelatorioFiltro f) => LoteRelatorio.Vencidos(f.Texto);

    private void RelEstoquePorDeposito(RelatorioFiltro f)
    {
        // An empty DepositoNome keeps every depot; otherwise the depot name must match, ignoring
        // case. The text filter is tested against both the product name and the variation
        // description.
        List<EstoqueSaldo> linhas = Core.Data.DepositoRepositorio.Posicao(0, null, true)
            .Where(i => (f.DepositoNome.Length == 0
                        || string.Equals(i.DepositoNome, f.DepositoNome, StringComparison.OrdinalIgnoreCase))
                        && (f.CasaTexto(i.ProdutoNome) || f.CasaTexto(i.VariacaoDescricao)))
            .ToList();
        // The footer total uses the same Saldo × Custo formula that each row prints.
        decimal total = linhas.Sum(i => i.Saldo * i.Custo);
        RelatorioPdf.GerarEAbrir("Estoque por Depósito",
            SubDesc("Saldo por local de estoque", f),
            new[] { new RelatorioPdf.Col("Depósito", 2.4f), new RelatorioPdf.Col("Produto", 3.4f),
                    new RelatorioPdf.Col("Variação", 2f), new RelatorioPdf.Col("Saldo", 1.2f, true),
                    new RelatorioPdf.Col("Vlr. Estoque", 1.6f, true) },
            linhas.Select(i => new[] { i.DepositoNome, i.ProdutoNome, i.VariacaoDescricao,
                i.Saldo.ToString("N2", PtBr), "R$ " + (i.Saldo * i.Custo).ToString("N2", PtBr) }),
            $"{linhas.Count} registro(s)  ·  Valor total: R$ {total.ToString("N2", PtBr)}");
    }

    private void RelInventarios(RelatorioFiltro f)
    {
        // Inventories are kept when their Data falls in the period and the text matches the
        // description or the user.
        List<Inventario> lista = InventarioRepositorio.Listar()
            .Where(i => f.NoPeriodo(i.Data) && (f.CasaTexto(i.Descricao) || f.CasaTexto(i.Usuario))).ToList();
        // The item count is fetched with a separate ContarItens call for each listed inventory.
        RelatorioPdf.GerarEAbrir("Inventários / Balanços", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Data", 2f), new RelatorioPdf.Col("Descrição", 4f),
                    new RelatorioPdf.Col("Itens", 1.2f, true), new RelatorioPdf.Col("Status", 1.6f),
                    new RelatorioPdf.Col("Usuário", 2f) },
            lista.Select(i => new[] { i.Data, i.Descricao, InventarioRepositorio.ContarItens(i.Id).ToString(),
                i.Status, i.Usuario }),
            $"{lista.Count} inventário(s)");
    }

    // -------------------------------------------------------------- RELATÓRIOS (compras)
    private void RelComprasPorFornecedor(RelatorioFiltro f)
    {
        // Only documents of type NOTA_ENTRADA are read. They are filtered by emission period and
        // by supplier name.
        List<Compra> compras = CompraRepositorio.Buscar("NOTA_ENTRADA", "", "Todos", 1, Tudo).Itens
            .Where(c => f.NoPeriodo(c.Emissao) && f.CasaPessoa(c.FornecedorNome)).ToList();

        // Sintetico prints one total per supplier; otherwise the report lists each note under its
        // supplier.
        if (f.Sintetico)
        {
            // Resumo: 1 linha por fornecedor, total = soma das notas
            var sint = compras.GroupBy(c => string.IsNullOrWhiteSpace(c.FornecedorNome) ? "(sem fornecedor)" : c.FornecedorNome)
                .Select(g => (Nome: g.Key, Notas: g.Count(), Total: g.Sum(c => c.ValorTotal)))
                .OrderByDescending(x => x.Total).ToList();
            RelatorioPdf.GerarEAbrir("Compras por Fornecedor", SubFiltro(f),
                new[] { new RelatorioPdf.Col("Fornecedor", 5f), new RelatorioPdf.Col("Notas", 1.4f, true),
                        new RelatorioPdf.Col("Total", 2f, true) },
                sint.Select(x => new[] { x.Nome, x.Notas.ToString(), "R$ " + x.Total.ToString("N2", PtBr) }),
                "Total em compras: R$ " + sint.Sum(x => x.Total).ToString("N2", PtBr));
            return;
        }

        // Unlike the summary, this grouping trims names and ignores case, so " ACME" and "acme"
        // share one group here but not in the summary. Within each group, notes are ordered by
        // DataOrd of the emission text.
        var grupos = compras.GroupBy(c => string.IsNullOrWhiteSpace(c.FornecedorNome) ? "(sem fornecedor)" : c.FornecedorNome.Trim(),
                                     StringComparer.OrdinalIgnoreCase)
            .Select(g => (Fornecedor: g.Key, Total: g.Sum(c => c.ValorTotal),
                          Linhas: g.OrderBy(c => DataOrd(c.Emissao)).Select(c => new[] { c.Numero.ToString(),
                              c.Emissao, "R$ " + c.ValorTotal.ToString("N2", PtBr) }).ToList()))
            .ToList();
        // Each group passes its supplier name, total and prepared rows. The rows match the three
        // columns declared here.
        GerarAnalitico("Compras por Fornecedor", f,
            new[] { new RelatorioPdf.Col("Nota nº", 1.6f), new RelatorioPdf.Col("Emissão", 2.4f),
                    new RelatorioPdf.Col("Total", 2f, true) }, "fornecedor", grupos, true);
    }

    private void RelMaisComprados(RelatorioFiltro f)
    {
        // Only the period filter applies to the notes; the text filter is checked later against
        // each item's description.
        List<Compra> compras = CompraRepositorio.Buscar("NOTA_ENTRADA", "", "Todos", 1, Tudo).Itens
            .Where(c => f.NoPeriodo(c.Emissao)).ToList();
        // Items are totalled by their exact description text, so spelling or case differences give
        // separate rows.
        var acum = new Dictionary<string, (decimal Qtd, decimal Val)>();
        // Items are loaded with one CompraRepositorio.Itens call per note.
        foreach (Compra c in compras)
            foreach (CompraItem it in CompraRepositorio.Itens(c.Id))
                if (f.CasaTexto(it.Descricao))
                {
                    string descr = it.Descricao;
                    (decimal Qtd, decimal Val) cur = acum.TryGetValue(descr, out (decimal Qtd, decimal Val) v) ? v : (0m, 0m);
                    acum[descr] = (cur.Qtd + it.Quantidade, cur.Val + it.ValorTotal);
                }

        // Ordenar chooses quantity or name order. Any other value sorts by total value, highest
        // first.
        IEnumerable<KeyValuePair<string, (decimal Qtd, decimal Val)>> ordenado = f.Ordenar switch
        {
            "Quantidade" => acum.OrderByDescending(kv => kv.Value.Qtd),
            "Produto" => acum.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase),
            _ => acum.OrderByDescending(kv => kv.Value.Val)
        };
        var lista = ordenado.ToList();
        // The rank comes from a counter captured by the Select lambda. It numbers rows from 1 in
        // the order they are enumerated.
        int pos = 0;
        RelatorioPdf.GerarEAbrir("Produtos Mais Comprados", SubFiltro(f),
            new[] { new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Produto", 5f),
                    new RelatorioPdf.Col("Qtd.", 1.4f, true), new RelatorioPdf.Col("Valor", 2f, true) },
            lista.Select(kv => new[] { (++pos).ToString(), kv.Key, kv.Value.Qtd.ToString("N2", PtBr),
                "R$ " + kv.Value.Val.ToString("N2", PtBr) }),
            $"{lista.Count} produto(s)  ·  Total: R$ {lista.Sum(kv => kv.Value.Val).ToString("N2", PtBr)}");
    }

    private void RelPedidosCompra(RelatorioFiltro f)
    {
        // Purchase orders are read with type PEDIDO_COMPRA. Besides the period and supplier
        // filters, they must also pass the value filter.
        List<Compra> ped = CompraRepositorio.Buscar("PEDIDO_COMPRA", "", "Todos", 1, Tudo).Itens
            .Where(c => f.NoPeriodo(c.Emissao) && f.CasaPessoa(c.FornecedorNome) && f.CasaValor(c.ValorTotal)).ToList();
        if (f.Sintetico)
        {
            // The summary sends (supplier name, total) pairs to GerarResumo, which does the
            // grouping and the PDF.
            GerarResumo("Pedidos de Compra", f, "Fornecedor", "Pedidos",
                ped.Select(c => (c.FornecedorNome, c.ValorTotal)));
            return;
        }
        // The detailed mode prints one row per order in repository order, with a count and a grand
        // total in the footer.
        RelatorioPdf.GerarEAbrir("Pedidos de Compra", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Número", 1f), new RelatorioPdf.Col("Emissão", 1.6f),
                    new RelatorioPdf.Col("Fornecedor", 4f), new RelatorioPdf.Col("Total", 1.8f, true) },
            ped.Select(c => new[] { c.Numero.ToString(), c.Emissao, c.FornecedorNome, "R$ " + c.ValorTotal.ToString("N2", PtBr) }),
            $"{ped.Count} pedido(s)  ·  Total: R$ {ped.Sum(c => c.ValorTotal).ToString("N2", PtBr)}");
    }
}
