/*
 * Builds management reports as PDFs for RelatoriosView: a business snapshot, sales by payment
 * method, entry notes, an ABC curve, and sales by seller and by client. Each method reads data
 * through repositories, Indicadores or VendasFaturadas, narrows it with the RelatorioFiltro
 * predicates, and formats money as "R$ " plus N2 in PtBr. It then passes columns, rows and a
 * footer to RelatorioPdf.GerarEAbrir or to the shared GerarAnalitico and GerarResumo helpers.
 * Where both layouts exist, f.Sintetico chooses a per-group summary over a detailed listing
 * grouped by key. No state is kept between calls.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Relatorios;

public sealed partial class RelatoriosView
{
    // -------- RAIO-X: os principais indicadores do negócio num relatório só --------
    void RelRaioX(RelatorioFiltro f)
    {
        // Ticket is total invoicing divided by the number of sales, with zero sales giving 0
        // instead of a division error; for example, three sales totalling 300 give a ticket of
        // 100.
        var vendas = VendasFaturadas(f);
        decimal faturamento = vendas.Sum(v => v.ValorTotal);
        int qtd = vendas.Count;
        decimal ticket = qtd > 0 ? faturamento / qtd : 0;

        // Custo dos produtos vendidos (custo médio atual x quantidade).
        var cme = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens
            .ToDictionary(p => p.Id,
                          p => (Nome: string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome,
                                Cm: p.CustoMedio > 0 ? p.CustoMedio : p.Custo));

        // These totals count only product lines (TipoItem "P"). Cost uses the product's current
        // average cost, or its Custo when CustoMedio is zero or below, so profit reflects today's
        // cost rather than the cost at the time of sale.
        decimal receitaProd = 0, custoProd = 0, qtdProd = 0;
        var porProd = new Dictionary<int, (string Nome, decimal Lucro)>();
        foreach (var v in vendas)
            foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P"))
            {
                // If the product is not registered, pr stays the default tuple: Nome null and Cm
                // 0. The whole line total then counts as profit, and the name falls back to the
                // item description.
                cme.TryGetValue(it.RefId, out var pr);
                // Example: total 50, quantity 2, average cost 15 gives a profit of 50 - 30 = 20.
                var lucroItem = it.ValorTotal - it.Quantidade * pr.Cm;
                receitaProd += it.ValorTotal;
                custoProd += it.Quantidade * pr.Cm;
                qtdProd += it.Quantidade;

                var nome = !string.IsNullOrWhiteSpace(pr.Nome) ? pr.Nome : it.Descricao;
                // The tuple is a value copy, so it must be written back into porProd for the sum
                // to persist. The name is fixed the first time a RefId is seen.
                var atual = porProd.TryGetValue(it.RefId, out var x) ? x : (Nome: nome, Lucro: 0m);
                atual.Lucro += lucroItem;
                porProd[it.RefId] = atual;   // usa o nome do cadastro, que é o correto
            }

        // Margin divides product-only profit by total invoicing, which includes every item type;
        // for example, a profit of 200 on 1000 gives 20.
        decimal lucro = receitaProd - custoProd;
        decimal margem = faturamento != 0 ? lucro / faturamento * 100 : 0;

        // Produto campeão de lucro.
        var topProd = porProd.Values.OrderByDescending(x => x.Lucro).FirstOrDefault();

        // Melhor dia de vendas (pela parte da data da venda).
        var topDia = vendas.GroupBy(v =>
        {
            // Grouping on the first ten characters collapses a date-with-time value to its day. A
            // null Data becomes the "" group.
            var d = (v.Data ?? "").Trim();
            return d.Length >= 10 ? d.Substring(0, 10) : d;
        }).Select(g => (Data: g.Key, Total: g.Sum(z => z.ValorTotal)))
          .OrderByDescending(x => x.Total).FirstOrDefault();

        // Local formatter for the currency cells and the footer.
        string Br(decimal v) => "R$ " + v.ToString("N2", PtBr);

        // The payables summary is read without the report's period or filters. It supplies the
        // last two rows.
        var resCpRaio = TituloRepositorio.Resumo("PAGAR", 0);
        // On empty input, topProd and topDia are default tuples with null or empty names, which
        // the rows below show as "—".
        var linhas = new List<string[]>
        {
            new[] { "Faturamento (total)", Br(faturamento) },
            new[] { "Lucro (produtos)", Br(lucro) },
            new[] { "Margem sobre faturamento", margem.ToString("N1", PtBr) + "%" },
            new[] { "Nº de vendas", qtd.ToString() },
            new[] { "Ticket médio", Br(ticket) },
            new[] { "Itens vendidos", qtdProd.ToString("N0", PtBr) },
            new[] { "Produto campeão (lucro)", string.IsNullOrEmpty(topProd.Nome) ? "—" : topProd.Nome + " (" + Br(topProd.Lucro) + ")" },
            new[] { "Dia mais forte", string.IsNullOrEmpty(topDia.Data) ? "—" : topDia.Data + " (" + Br(topDia.Total) + ")" },
            new[] { "Contas a pagar em aberto", Br(resCpRaio.EmAberto) },
            new[] { "  das quais vencidas", Br(resCpRaio.Vencido) },
        };

        RelatorioPdf.GerarEAbrir(
            "Raio-X do Negócio", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Indicador", 4), new RelatorioPdf.Col("Valor", 3, true) },
            linhas,
            $"Faturamento {Br(faturamento)}  ·  Lucro {Br(lucro)}  ·  Margem {margem.ToString("N1", PtBr)}%");
    }

    // -------- Vendas por FORMA DE PAGAMENTO: vendas agrupadas pelo que entrou no caixa --------
    void RelPorFormaPagamento(RelatorioFiltro f)
    {
        // A forma de pagamento fica na linha de pagamento, então o filtro se aplica a essa
        // linha, não a "VendasFaturadas".
        if (f.Sintetico)
        {
            // The summary path gets rows already aggregated per payment method for the yyyy-MM-dd
            // range. The method filter is applied afterwards, so the footer total covers only the
            // methods kept.
            var itens = VendaRepositorio.VendasPorFormaPagamento(
                    f.De.ToString("yyyy-MM-dd"), f.Ate.ToString("yyyy-MM-dd"))
                .Select(i => (Forma: i.Meio, i.Qtd, Total: i.Valor)).Where(i => f.CasaFormaPagamento(i.Forma)).ToList();
            decimal total = itens.Sum(i => i.Total);

            RelatorioPdf.GerarEAbrir(
                "Vendas por Forma de Pagamento", SubFiltro(f),
                new[] { new RelatorioPdf.Col("Forma de Pagamento", 5),
                        new RelatorioPdf.Col("Qtd.", 1.4f, true),
                        new RelatorioPdf.Col("Total Recebido", 2.4f, true) },
                itens.Select(i => new[]
                {
                    i.Forma, i.Qtd.ToString(),
                    "R$ " + i.Total.ToString("N2", PtBr)
                }),
                "Total recebido: R$ " + total.ToString("N2", PtBr));
            // Returning here keeps the detailed path from also generating a PDF.
            return;
        }

        // Each row is a payment line carrying its sale number and client, so a sale paid with two
        // methods can appear in two groups.
        var vendas = VendaRepositorio.PagamentosDetalhados(
                f.De.ToString("yyyy-MM-dd"), f.Ate.ToString("yyyy-MM-dd"))
            .Select(p => (Forma: p.Meio, Venda: p.Numero, p.Data, p.Valor, Cliente: p.ClienteNome)).Where(p => f.CasaFormaPagamento(p.Forma)).ToList();
        // Blank methods are grouped under "(não informado)". Rows inside a group are ordered
        // through DataOrd because Data is a string, while groups keep first-seen order.
        var grupos = vendas
            .GroupBy(p => string.IsNullOrWhiteSpace(p.Forma) ? "(não informado)" : p.Forma)
            .Select(g => (Forma: g.Key, Total: g.Sum(p => p.Valor),
                          Linhas: g.OrderBy(p => DataOrd(p.Data)).Select(p => new[]
                          {
                              p.Venda.ToString(), p.Data, p.Cliente,
                              "R$ " + p.Valor.ToString("N2", PtBr)
                          }).ToList()))
            .ToList();

        // Each group passes its key, its total and four-cell rows that match the four columns.
        GerarAnalitico("Vendas por Forma de Pagamento", f, new[]
        {
            new RelatorioPdf.Col("Venda nº", 1.4f),
            new RelatorioPdf.Col("Data", 2f),
            new RelatorioPdf.Col("Cliente", 3.6f),
            new RelatorioPdf.Col("Valor", 2f, true)
        }, "forma", grupos, true);
    }

    // -------- Relatório de Notas de Entrada --------
    void RelCompras(RelatorioFiltro f)
    {
        // All entry notes are loaded in a single Tudo-sized page. Period, supplier and value are
        // then filtered in memory.
        var l = CompraRepositorio.Buscar("NOTA_ENTRADA", "", "Todos", 1, Tudo).Itens
            .Where(c => f.NoPeriodo(c.Emissao) && f.CasaPessoa(c.FornecedorNome) && f.CasaValor(c.ValorTotal))
            .ToList();

        if (f.Sintetico)
        {
            // The summary layout is delegated to GerarResumo as supplier/value pairs.
            GerarResumo("Relatório de Notas de Entrada", f, "Fornecedor", "Notas",
                l.Select(c => (c.FornecedorNome, c.ValorTotal)));
            return;
        }

        // The detailed footer shows the note count and the value total of the filtered list.
        decimal total = l.Sum(c => c.ValorTotal);
        RelatorioPdf.GerarEAbrir(
            "Relatório de Notas de Entrada", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Número", 1), new RelatorioPdf.Col("Emissão", 1.6f),
                    new RelatorioPdf.Col("Fornecedor", 4), new RelatorioPdf.Col("Total", 1.8f, true) },
            l.Select(c => new[] { c.Numero.ToString(), c.Emissao, c.FornecedorNome, "R$ " + c.ValorTotal.ToString("N2", PtBr) }),
            $"{l.Count} nota(s)  ·  Total em compras: R$ {total.ToString("N2", PtBr)}");
    }

    // -------- RELATÓRIO: Curva ABC de Produtos --------
    // Lista os produtos mais vendidos e mostra o quanto cada um representa do total acumulado.
    // A Curva A são os poucos que fazem a maior parte da receita.
    void RelCurvaAbc(RelatorioFiltro f)
    {
        // Items come already totalled per product for the period. The product-text filter runs
        // before the total, so the percentages are relative to the filtered set.
        var itens = VendaRepositorio.MaisVendidos(
                f.De.ToString("yyyy-MM-dd"), f.Ate.ToString("yyyy-MM-dd"), Tudo)
            .Select(i => (Produto: i.Descricao, i.Qtd, i.Valor)).Where(i => f.CasaTexto(i.Produto)).ToList();
        decimal total = itens.Sum(i => i.Valor);

        // The Select lambda below mutates acum, pos and the a/b/c counters. The ToList forces that
        // to run before the footer reads the counters.
        decimal acum = 0;
        int pos = 0, a = 0, b = 0, c = 0;
        var linhas = itens.Select(i =>
        {
            acum += i.Valor;
            decimal pctAc = total > 0 ? acum / total * 100 : 0;
            // Classes follow the running share in the order the repository returns items. With a
            // total of 1000 and values 500, 300, 150 and 50, the shares are 50% (A), 80% (A), 95%
            // (B) and 100% (C), so the item that crosses 80% lands in B. A zero total makes every
            // share 0, and every item becomes A.
            string classe = pctAc <= 80 ? "A" : pctAc <= 95 ? "B" : "C";
            if (classe == "A") a++; else if (classe == "B") b++; else c++;
            // The pre-increment gives ranks starting at 1.
            return new[] { (++pos).ToString(), i.Produto, i.Qtd.ToString("N2", PtBr),
                "R$ " + i.Valor.ToString("N2", PtBr), pctAc.ToString("N1", PtBr) + "%", classe };
        }).ToList();

        RelatorioPdf.GerarEAbrir(
            "Curva ABC de Produtos", SubFiltro(f),
            new[] { new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Produto", 4.4f),
                    new RelatorioPdf.Col("Qtd.", 1.2f, true), new RelatorioPdf.Col("Valor", 1.8f, true),
                    new RelatorioPdf.Col("% Acum.", 1.2f, true), new RelatorioPdf.Col("Classe", 0.8f) },
            linhas,
            $"A: {a} produto(s) (até 80%)  ·  B: {b} (até 95%)  ·  C: {c}  ·  Total: R$ {total.ToString("N2", PtBr)}");
    }

    // -------- RELATÓRIO: Vendas por Vendedor --------
    void RelVendasVendedor(RelatorioFiltro f)
    {
        // The detailed path drops sales with no seller. It groups on the trimmed name, ignoring
        // case, so "Ana" and "ana " merge under the key of the first sale seen.
        if (!f.Sintetico)
        {
            // A venda aparece sob o nome de quem a atendeu.
            var grupos = VendasFaturadas(f)
                .Where(v => !string.IsNullOrWhiteSpace(v.VendedorNome) && f.CasaVendedor(v.VendedorNome))
                .GroupBy(v => v.VendedorNome.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => (Vendedor: g.Key, Total: g.Sum(v => v.ValorTotal),
                              Linhas: g.OrderBy(v => DataOrd(v.Data)).Select(v => new[]
                              {
                                  v.Numero.ToString(), v.Data, v.ClienteNome,
                                  "R$ " + v.ValorTotal.ToString("N2", PtBr)
                              }).ToList()))
                .ToList();
            GerarAnalitico("Vendas por Vendedor", f, new[]
            {
                new RelatorioPdf.Col("Venda nº", 1.4f),
                new RelatorioPdf.Col("Data", 2f),
                new RelatorioPdf.Col("Cliente", 3f),
                new RelatorioPdf.Col("Valor", 2f, true)
            }, "vendedor", grupos, true);
            return;
        }

        // The summary path reads from Indicadores with the DateTime range instead of
        // VendasFaturadas. Only the seller-name filter from f is applied here.
        var itens = Indicadores.TopVendedores(f.De, f.Ate, Tudo).Where(i => f.CasaVendedor(i.Nome)).ToList();
        decimal total = itens.Sum(i => i.Valor);

        // The rank counter is incremented inside the row projection, so numbers follow the order
        // Indicadores returns.
        int pos = 0;
        RelatorioPdf.GerarEAbrir(
            "Vendas por Vendedor", SubFiltro(f),
            new[] { new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Vendedor", 5),
                    new RelatorioPdf.Col("Vendas", 1.4f, true), new RelatorioPdf.Col("Total", 2f, true) },
            itens.Select(i => new[] { (++pos).ToString(), i.Nome, i.Qtd.ToString(), "R$ " + i.Valor.ToString("N2", PtBr) }),
            $"{itens.Count} vendedor(es)  ·  Total: R$ {total.ToString("N2", PtBr)}");
    }

    // -------- RELATÓRIO: Vendas por Cliente --------
    void RelVendasCliente(RelatorioFiltro f)
    {
        // This mirrors the seller report, keyed by client, with the seller shown in the third
        // column. Sales without a client name are left out.
        if (!f.Sintetico)
        {
            var grupos = VendasFaturadas(f)
                .Where(v => !string.IsNullOrWhiteSpace(v.ClienteNome) && f.CasaPessoa(v.ClienteNome))
                .GroupBy(v => v.ClienteNome.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => (Cliente: g.Key, Total: g.Sum(v => v.ValorTotal),
                              Linhas: g.OrderBy(v => DataOrd(v.Data)).Select(v => new[]
                              {
                                  v.Numero.ToString(), v.Data, v.VendedorNome,
                                  "R$ " + v.ValorTotal.ToString("N2", PtBr)
                              }).ToList()))
                .ToList();
            GerarAnalitico("Vendas por Cliente", f, new[]
            {
                new RelatorioPdf.Col("Venda nº", 1.4f),
                new RelatorioPdf.Col("Data", 2f),
                new RelatorioPdf.Col("Vendedor", 3f),
                new RelatorioPdf.Col("Valor", 2f, true)
            }, "cliente", grupos, true);
            return;
        }

        // Client totals come from Indicadores for the date range, filtered only by client name.
        var itens = Indicadores.TopClientes(f.De, f.Ate, Tudo).Where(i => f.CasaPessoa(i.Nome)).ToList();
        decimal total = itens.Sum(i => i.Valor);

        int pos = 0;
        RelatorioPdf.GerarEAbrir(
            "Vendas por Cliente", SubFiltro(f),
            new[] { new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Cliente", 5),
                    new RelatorioPdf.Col("Compras", 1.4f, true), new RelatorioPdf.Col("Total", 2f, true) },
            itens.Select(i => new[] { (++pos).ToString(), i.Nome, i.Qtd.ToString(), "R$ " + i.Valor.ToString("N2", PtBr) }),
            $"{itens.Count} cliente(s)  ·  Total: R$ {total.ToString("N2", PtBr)}");
    }
}
