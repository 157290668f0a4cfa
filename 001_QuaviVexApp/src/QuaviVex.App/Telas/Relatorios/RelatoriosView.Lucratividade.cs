/*
 * Builds four management reports from the full product list and, for three of them, from the
 * invoiced sales returned by VendasFaturadas for the filter. Each report resolves a product's name
 * as Nome, or Descricao when Nome is blank, and its unit cost as CustoMedio when positive,
 * otherwise Custo. Sales reports add up sold "P" items per product id, sort the results and turn
 * them into formatted string rows. The rows are then handed to RelatorioPdf, which generates the
 * PDF and opens it.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Infra;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Relatórios gerenciais: Lucratividade por produto, Necessidade de Compra e
/// Produção (ideal − estoque), Consumo de Matéria-prima e Curva ABC de lucro.
/// O filtro vale para a lucratividade, o consumo e a curva ABC; a necessidade de produção
/// é sempre a posição atual do estoque.</summary>
public sealed partial class RelatoriosView : UserControl
{
    /// <summary>
    /// Revenue, cost, profit and margin per sold product. Cost is the sold quantity times the
    /// product's current unit cost from the registry, not a cost stored on the sale item.
    /// </summary>
    private void RelLucratividade(RelatorioFiltro f)
    {
        // ToDictionary throws if two products share an Id.
        var produtos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens.ToDictionary(p => p.Id,
            p => (Nome: string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome,
                Custo: p.CustoMedio > 0 ? p.CustoMedio : p.Custo));
        var acum = new Dictionary<int, (string Nome, decimal Qtd, decimal Receita, decimal Custo)>();
        foreach (var v in VendasFaturadas(f))
            foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P"))
            {
                // An id missing from the registry leaves pr as the default tuple, so the name
                // falls back to the item's description and the cost adds zero.
                produtos.TryGetValue(it.RefId, out var pr);
                var nome = !string.IsNullOrWhiteSpace(pr.Nome) ? pr.Nome : it.Descricao;
                // The text filter is applied to the resolved name, so non-matching items are left
                // out of both the rows and the totals.
                if (!f.CasaTexto(nome)) continue;
                // The name kept for an id comes from its first matching sale item. Later items
                // only add quantity, revenue and cost.
                var a = acum.TryGetValue(it.RefId, out var x) ? x : (Nome: nome, Qtd: 0m, Receita: 0m, Custo: 0m);
                a.Qtd += it.Quantidade; a.Receita += it.ValorTotal; a.Custo += it.Quantidade * pr.Custo;
                acum[it.RefId] = a;
            }
        // Margin is profit over revenue in percent, for example revenue 200 and cost 150 give
        // profit 50 and margin 25. It is 0 when revenue is zero.
        var calculadas = acum.Values.Select(x => (x.Nome, x.Qtd, x.Receita, x.Custo,
            Lucro: x.Receita - x.Custo, Margem: x.Receita != 0 ? (x.Receita - x.Custo) / x.Receita * 100 : 0));
        // Any ordering not listed, including an empty one, sorts by highest profit.
        calculadas = f.Ordenar switch
        {
            "Maior receita" => calculadas.OrderByDescending(x => x.Receita),
            "Maior margem" => calculadas.OrderByDescending(x => x.Margem),
            "Produto" => calculadas.OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase),
            _ => calculadas.OrderByDescending(x => x.Lucro)
        };
        var linhas = calculadas.ToList();
        var tq = linhas.Sum(x => x.Qtd); var tr = linhas.Sum(x => x.Receita);
        var tc = linhas.Sum(x => x.Custo); var tl = tr - tc;
        // The total margin comes from the summed profit and revenue, not from an average of row
        // margins. For example, rows of 100/50% and 300/10% give 80 on 400, which is 20%.
        var tm = tr != 0 ? tl / tr * 100 : 0;
        var filas = linhas.Select(x => new[]
        {
            x.Nome, x.Qtd.ToString("N2", PtBr), "R$ " + x.Receita.ToString("N2", PtBr),
            "R$ " + x.Custo.ToString("N2", PtBr), "R$ " + x.Lucro.ToString("N2", PtBr),
            x.Margem.ToString("N1", PtBr) + "%"
        }).ToList();
        // TOTAL is appended after sorting, so it always stays the last row.
        filas.Add(new[] { "TOTAL", tq.ToString("N2", PtBr), "R$ " + tr.ToString("N2", PtBr),
            "R$ " + tc.ToString("N2", PtBr), "R$ " + tl.ToString("N2", PtBr),
            tm.ToString("N1", PtBr) + "%" });
        RelatorioPdf.GerarEAbrir("Lucratividade por Produto",
            SubFiltro(f), new[]
            {
                new RelatorioPdf.Col("Produto", 4.5f), new RelatorioPdf.Col("Qtd.", 1.2f, true),
                new RelatorioPdf.Col("Receita", 1.8f, true), new RelatorioPdf.Col("Custo", 1.8f, true),
                new RelatorioPdf.Col("Lucro", 1.8f, true), new RelatorioPdf.Col("Margem", 1.2f, true)
            }, filas, $"Lucro total: R$ {tl.ToString("N2", PtBr)}  ·  margem {tm.ToString("N1", PtBr)}%");
    }

    /// <summary>
    /// Ignores the report filter and works only from current stock levels against each product's
    /// ideal stock.
    /// </summary>
    private void RelNecessidadeCompraProducao()
    {
        var todos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens.ToList();
        var porId = todos.ToDictionary(p => p.Id);
        // Ids not found in the registry are shown as "#" followed by the number.
        string NomeDe(int id) => porId.TryGetValue(id, out var p)
            ? (string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome) : "#" + id;
        decimal CustoDe(int id) => porId.TryGetValue(id, out var p)
            ? (p.CustoMedio > 0 ? p.CustoMedio : p.Custo) : 0;

        // 1) Espetos a produzir = saldo abaixo do ideal (só produtos/espetos com ideal definido).
        var producao = new List<(string Nome, decimal Ideal, decimal Saldo, decimal Falta, decimal Custo)>();
        var compraMap = new Dictionary<int, decimal>();   // ProdutoId → quantidade de base necessária
        // Only composed products with a positive ideal stock that is above their current stock are
        // produced. The recipe is read one level deep.
        foreach (var p in todos.Where(p => p.Composicao && p.SaldoIdeal > 0 && p.Saldo < p.SaldoIdeal))
        {
            var falta = p.SaldoIdeal - p.Saldo;
            var custoU = p.CustoMedio > 0 ? p.CustoMedio : p.Custo;
            producao.Add((NomeDe(p.Id), p.SaldoIdeal, p.Saldo, falta, falta * custoU));
            // Each recipe line adds shortfall × quantity per unit to that ingredient's need. For
            // example, a shortfall of 20 with 0.15 per unit adds 3.
            foreach (var it in MontagemRepositorio.FichaMaisRecente(p.Id))
                if (it.ProdutoId > 0 && it.QuantidadeUn > 0)
                    compraMap[it.ProdutoId] = (compraMap.TryGetValue(it.ProdutoId, out var c) ? c : 0m) + falta * it.QuantidadeUn;
        }

        // 2) Insumos a comprar = (necessário pela ficha) − (saldo atual).
        var compra = new List<(string Nome, decimal Necessario, decimal Tem, decimal Falta, decimal Custo)>();
        // An ingredient's stock is compared once against its need summed over all products. It is
        // not deducted separately for each product.
        foreach (var (pid, necessario) in compraMap)
        {
            var tem = porId.TryGetValue(pid, out var pr) ? pr.Saldo : 0;
            // Ingredients already covered by stock are dropped. With a need of 3 and stock of 5
            // nothing is bought, while a need of 3 and stock of 1 buys 2.
            var falta = Math.Max(0, necessario - tem);
            if (falta <= 0) continue;
            compra.Add((NomeDe(pid), necessario, tem, falta, falta * CustoDe(pid)));
        }

        var totProd = producao.Sum(x => x.Custo);
        var totCompra = compra.Sum(x => x.Custo);

        // 2 seções separadas por um título de grupo, cada uma com o seu total.
        var grupos = new List<RelatorioPdf.Grupo>
        {
            new($"PRODUÇÃO — espetos a fazer ({producao.Count})", Brl(totProd),
                producao.OrderByDescending(x => x.Falta).Select(x => new[]
                {
                    x.Nome, Num(x.Ideal), Num(x.Saldo), Num(x.Falta), Brl(x.Custo)
                }).ToList()),
            new($"COMPRA — insumos a comprar ({compra.Count})", Brl(totCompra),
                compra.OrderByDescending(x => x.Custo).Select(x => new[]
                {
                    x.Nome, Num(x.Necessario), Num(x.Tem), Num(x.Falta), Brl(x.Custo)
                }).ToList())
        };
        RelatorioPdf.GerarAgrupadoEAbrir("Necessidade de Compra e Produção",
            "Com base no estoque ideal de cada produto (defina o Estoque Ideal no cadastro do produto)",
            new[]
            {
                new RelatorioPdf.Col("Item", 4.2f), new RelatorioPdf.Col("Precisa", 1.4f, true),
                new RelatorioPdf.Col("Tem", 1.4f, true), new RelatorioPdf.Col("Falta", 1.4f, true),
                new RelatorioPdf.Col("Custo estim.", 1.8f, true)
            }, grupos, $"Produzir: {Brl(totProd)}  ·  Comprar insumos: {Brl(totCompra)}");
    }

    /// <summary>
    /// Estimates raw material consumed by invoiced sales by expanding each sold product through its
    /// most recent recipe. The recipe used is the current one, not one tied to the sale date.
    /// </summary>
    private void RelConsumoInsumos(RelatorioFiltro f)
    {
        var produtos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens.ToDictionary(p => p.Id,
            p => (Nome: string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome, p.UnidadeSaida,
                Custo: p.CustoMedio > 0 ? p.CustoMedio : p.Custo));
        var acum = new Dictionary<int, (string Nome, string Un, decimal Qtd, decimal Custo)>();
        foreach (var v in VendasFaturadas(f))
            foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P"))
                foreach (var mi in MontagemRepositorio.FichaMaisRecente(it.RefId))
                {
                    if (mi.ProdutoId <= 0 || mi.QuantidadeUn <= 0) continue;
                    produtos.TryGetValue(mi.ProdutoId, out var pr);
                    var nome = !string.IsNullOrWhiteSpace(pr.Nome) ? pr.Nome : mi.Descricao;
                    // Consumption is the sold quantity times the recipe quantity per unit. For
                    // example, 10 sold × 0.2 gives 2.
                    var q = it.Quantidade * mi.QuantidadeUn;
                    // An ingredient missing from the registry gets an empty unit and zero cost.
                    // The unit is taken from the first entry for that ingredient.
                    var a = acum.TryGetValue(mi.ProdutoId, out var x) ? x : (Nome: nome, Un: pr.UnidadeSaida ?? "", Qtd: 0m, Custo: 0m);
                    a.Qtd += q; a.Custo += q * pr.Custo;
                    acum[mi.ProdutoId] = a;
                }
        var ordenado = acum.Values.OrderByDescending(x => x.Custo).ToList();
        var totCusto = ordenado.Sum(x => x.Custo);
        var filas = ordenado.Select(x => new[] { x.Nome, x.Qtd.ToString("N3", PtBr) + " " + x.Un, "R$ " + x.Custo.ToString("N2", PtBr) }).ToList();
        // The TOTAL quantity cell is left blank because the rows mix different units.
        filas.Add(new[] { "TOTAL", "", "R$ " + totCusto.ToString("N2", PtBr) });
        RelatorioPdf.GerarEAbrir("Consumo de Matéria-Prima", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Insumo", 4.5f), new RelatorioPdf.Col("Consumo", 2.2f, true), new RelatorioPdf.Col("Custo estimado", 2f, true) },
            filas, $"Matéria-prima consumida pelas vendas: R$ {totCusto.ToString("N2", PtBr)}");
    }

    /// <summary>
    /// Classifies sold products by their share of the total profit. Unlike the profitability
    /// report, it applies no text filter on the name.
    /// </summary>
    private void RelAbcLucro(RelatorioFiltro f)
    {
        // Lucro = receita menos o custo dos itens de produto vendidos.
        var produtos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens.ToDictionary(p => p.Id,
            p => (Nome: string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome, Custo: p.CustoMedio > 0 ? p.CustoMedio : p.Custo));
        var agg = new Dictionary<int, (string Nome, decimal Receita, decimal CustoTot)>();
        foreach (var v in VendasFaturadas(f))
            foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P"))
            {
                produtos.TryGetValue(it.RefId, out var pr);
                var nome = !string.IsNullOrWhiteSpace(pr.Nome) ? pr.Nome : it.Descricao;
                var a = agg.TryGetValue(it.RefId, out var x) ? x : (Nome: nome, Receita: 0m, CustoTot: 0m);
                a.Receita += it.ValorTotal;
                a.CustoTot += it.Quantidade * pr.Custo;
                agg[it.RefId] = a;
            }
        // Rows go from highest to lowest profit, so the running sum reaches the big contributors
        // first.
        var linhas = agg.Values.Select(x => (Nome: x.Nome, Lucro: x.Receita - x.CustoTot)).OrderByDescending(x => x.Lucro).ToList();
        var totalLucro = linhas.Sum(x => x.Lucro);
        var acc = 0m; var filas = new List<string[]>();
        foreach (var l in linhas)
        {
            acc += l.Lucro;
            // A zero total profit makes every percentage 0, which puts every row in class A.
            var pct = totalLucro != 0 ? l.Lucro / totalLucro * 100 : 0;
            var acum = totalLucro != 0 ? acc / totalLucro * 100 : 0;
            // Cumulative share up to 80% is A, up to 95% is B, and the rest is C. For example,
            // profits 500, 300, 150 and 50 on a total of 1000 give 50, 80, 95 and 100, which is A,
            // A, B, C.
            var classe = acum <= 80 ? "A" : acum <= 95 ? "B" : "C";
            filas.Add(new[] { l.Nome, "R$ " + l.Lucro.ToString("N2", PtBr), pct.ToString("N1", PtBr) + "%", acum.ToString("N1", PtBr) + "%", classe });
        }
        // Counts class A by reading column index 4 of the formatted rows, so it depends on the
        // column order above.
        var classeA = filas.Count(r => r[4] == "A");
        RelatorioPdf.GerarEAbrir("Curva ABC de Lucro", SubFiltro(f), new[]
        {
            new RelatorioPdf.Col("Produto", 4f), new RelatorioPdf.Col("Lucro", 1.8f, true),
            new RelatorioPdf.Col("% do lucro", 1.4f, true), new RelatorioPdf.Col("% acum.", 1.4f, true),
            new RelatorioPdf.Col("Classe", 1f, true)
        }, filas, $"Lucro total: R$ {totalLucro.ToString("N2", PtBr)}  ·  {classeA} produto(s) classe A fazem ~80% do lucro");
    }

}
