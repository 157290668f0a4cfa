/*
 * Builds the sales PDF reports: sales by product group, sales by day, backdated sales, quotes,
 * sales orders and sales returns. Each method loads records from the repositories, narrows them
 * with the RelatorioFiltro (period, person, value, group), formats money as "R$ " plus "N2" in
 * PtBr, and hands columns, rows and a footer to RelatorioPdf.GerarEAbrir. Where f.Sintetico is
 * checked, the detailed branch calls GerarAnalitico or builds a per-row table and returns, so only
 * one document is produced. NomeForma normalizes payment method text so per-method totals group
 * together.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuestPDF.Helpers;
using WinFormsControl = System.Windows.Forms.Control;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>
/// Relatórios gerados em PDF (RelatorioPdf): monta o documento e abre no leitor.
/// </summary>
public sealed partial class RelatoriosView : System.Windows.Forms.UserControl
{
    // ------------------------------------------------------------------ Vendas por grupo

    /// Venda por grupo de produto: um total por grupo e os produtos debaixo.
    private void RelVendasPorGrupo(RelatorioFiltro f)
    {
        // número do produto → grupo
        var prod = QuaviVex.Core.Data.ProdutoRepositorio.Buscar("", "Todos", 1, 1_000_000, null, null, false).Itens
            .ToDictionary(p => p.Id, p => string.IsNullOrWhiteSpace(p.Grupo) ? "(sem grupo)" : p.Grupo);

        var vendas = VendasFaturadas(f);
        var linhas = new System.Collections.Generic.List<(string grupo, string produto, decimal qtd, decimal total)>();
        // Items are loaded with one repository call per sale. Only items of type "P" are kept, so
        // other item types never reach the group totals.
        foreach (var v in vendas)
            foreach (var it in QuaviVex.Core.Data.VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P"))
            {
                // A product id missing from the lookup gets the same "(sem grupo)" label as a
                // product with a blank group, so both end up in one group.
                var grupo = prod.TryGetValue(it.RefId, out var g) ? g : "(sem grupo)";
                // The group filter is tested against the resolved label, including the "(sem
                // grupo)" fallback.
                if (!f.CasaGrupo(grupo)) continue;
                linhas.Add((grupo, it.Descricao, it.Quantidade, it.ValorTotal));
            }

        if (!f.Sintetico)
        {
            // One entry per group: the key, the group total and its product rows ordered by value,
            // largest first. Item lines are not merged by product, so a product sold in three
            // sales appears as three rows.
            var grupos = linhas.GroupBy(x => x.grupo).Select(g => (g.Key,
                g.Sum(x => x.total),
                g.OrderByDescending(x => x.total).Select(x => (string[])
                    [x.produto, x.qtd.ToString("N2", PtBr), "R$ " + x.total.ToString("N2", PtBr)]).ToList())).ToList();
            GerarAnalitico("Vendas por Grupo de Produto", f, new[]
            {
                new QuaviVex.App.Ui.RelatorioPdf.Col("Produto", 5.5f), new QuaviVex.App.Ui.RelatorioPdf.Col("Qtd.", 1.5f, true), new QuaviVex.App.Ui.RelatorioPdf.Col("Valor", 2f, true)
            }, "grupo", grupos, true, "");
            return;
        }

        // Summary form: itens counts item lines, not units. Two sales of 5 units each of one
        // product in a group give 2, not 10. Groups are ordered by value, largest first.
        var resumo = linhas.GroupBy(x => x.grupo)
            .Select(g => (grupo: g.Key, itens: g.Count(), total: g.Sum(x => x.total)))
            .OrderByDescending(x => x.total).ToList();

        RelatorioPdf.GerarEAbrir(
            "Vendas por Grupo de Produto",
            SubFiltro(f),
            new[] {
                new QuaviVex.App.Ui.RelatorioPdf.Col("Grupo", 5),
                new QuaviVex.App.Ui.RelatorioPdf.Col("Itens", 1.4f, true),
                new QuaviVex.App.Ui.RelatorioPdf.Col("Valor", 2, true) },
            resumo.Select(x => (string[])[x.grupo, x.itens.ToString(), "R$ " + x.total.ToString("N2", PtBr)]),
            "Total: R$ " + resumo.Sum(x => x.total).ToString("N2", PtBr));
    }

    // ------------------------------------------------------------------ Vendas por Dia

    /// Resumo por dia. No analítico, uma linha por venda, agrupada pelo dia.
    private void RelVendasPorDia(RelatorioFiltro f)
    {
        var vendas = VendasFaturadas(f);
        // Payments for all the sales are fetched in one call and looked up by sale id.
        var pags = VendaRepositorio.PagamentosDe(vendas.Select(v => v.Id).ToList());

        // A forma de pagamento sai dos pagamentos gravados; sem eles, do texto livre da venda.
        var resumoFormas = vendas
            .SelectMany(v => pags.TryGetValue(v.Id, out var l) && l.Count > 0
                ? l.Select(p => (forma: NomeForma(p.Modalidade), valor: p.Valor))
                : [(forma: NomeForma(v.FormaPagamento), valor: v.ValorTotal)])
            .GroupBy(x => x.forma).Select(g => (forma: g.Key, total: g.Sum(x => x.valor)))
            .OrderByDescending(x => x.total).ToList();

        // Empty when there are no sales. Otherwise it is a newline-prefixed line listing each
        // normalized method with its total, largest first. A sale without recorded payments counts
        // its whole ValorTotal under NomeForma of its free text, so blank text counts as
        // "Dinheiro".
        var formaTxt = resumoFormas.Count == 0 ? ""
            : "\nPor forma de pagamento:  " +
              string.Join("  ·  ", resumoFormas.Select(x => $"{x.forma} {"R$ " + x.total.ToString("N2", PtBr)}"));

        // Frete: a Entrega sai num total à parte, separada dos produtos.
        var frete = vendas.Sum(v => v.TaxaEntrega);
        // The freight line appears only when some fee is positive. With totals of 500 and fees of
        // 30 it reads "Produtos R$ 470,00 · Entregas R$ 30,00".
        if (frete > 0m)
            formaTxt += $"\nProdutos {"R$ " + (vendas.Sum(v => v.ValorTotal) - frete).ToString("N2", PtBr)}" +
                        $"  ·  Entregas R$ {frete.ToString("N2", PtBr)}";

        if (!f.Sintetico)
        {
            // The day key is the part of Data before the first space, so sales carrying a time on
            // the same day share a group. Groups are ordered by DataOrd of the key rather than by
            // the raw string.
            var grpsA = vendas.GroupBy(v => v.Data.Trim().Split(' ')[0])
                .Select(g => (dia: g.Key, tot: g.Sum(v => v.ValorTotal),
                    rows: g.OrderBy(v => v.Numero).Select(v =>
                    {
                        // a forma: texto livre do operador OU todas as formas do recebimento, juntas
                        string forma;
                        // Without recorded payments, the operator's free text is shown as typed,
                        // not normalized by NomeForma, and blank becomes "Dinheiro".
                        if (pags.TryGetValue(v.Id, out var p) && p.Count > 0)
                        {
                            var porForma = p.GroupBy(x => NomeForma(x.Modalidade))
                                .Select(grp => (nome: grp.Key, val: grp.Sum(x => x.Valor)))
                                .OrderByDescending(x => x.val).ToList();
                            // A single method that covers the sale total shows just its name.
                            // Otherwise every method is listed with its amount, e.g. "PIX R$ 60,00
                            // + Dinheiro R$ 40,00" for a 100,00 sale. A single method paying less
                            // than the total also shows its amount.
                            forma = porForma.Count == 1 && porForma[0].val >= v.ValorTotal
                                ? porForma[0].nome
                                : string.Join(" + ", porForma.Select(x =>
                                    $"{x.nome} {"R$ " + x.val.ToString("N2", PtBr)}"));
                        }
                        else forma = string.IsNullOrWhiteSpace(v.FormaPagamento) ? "Dinheiro" : v.FormaPagamento;
                        // The five cells must stay in the same order as the five Col definitions
                        // passed to GerarAnalitico.
                        return (string[])[v.Numero.ToString(), v.ClienteNome, v.Usuario, forma, "R$ " + v.ValorTotal.ToString("N2", PtBr)];
                    }).ToList()))
                .OrderBy(g => DataOrd(g.dia)).ToList();
            GerarAnalitico("Vendas por Dia", f, new[]
            {
                new QuaviVex.App.Ui.RelatorioPdf.Col("Venda nº", 1.2f), new QuaviVex.App.Ui.RelatorioPdf.Col("Cliente", 3), new QuaviVex.App.Ui.RelatorioPdf.Col("Vendedor", 1.9f), new QuaviVex.App.Ui.RelatorioPdf.Col("Pagamento", 2.7f), new QuaviVex.App.Ui.RelatorioPdf.Col("Valor", 1.8f, true)
            }, "dia", grpsA, false, formaTxt);
            return;
        }

        // Summary form: one row per day with its sale count and total, using the same day key and
        // DataOrd ordering as the detailed branch.
        var porDia = vendas.GroupBy(v => v.Data.Trim().Split(' ')[0])
            .Select(g => (dia: g.Key, qtd: g.Count(), tot: g.Sum(v => v.ValorTotal)))
            .OrderBy(g => DataOrd(g.dia)).ToList();
        // The footer average divides this total by the number of days and falls back to 0 when
        // there are no days.
        var total = porDia.Sum(g => g.tot);

        RelatorioPdf.GerarEAbrir(
            "Vendas por Dia",
            SubFiltro(f),
            new[] {
                new QuaviVex.App.Ui.RelatorioPdf.Col("Data", 3),
                new QuaviVex.App.Ui.RelatorioPdf.Col("Vendas", 1.4f, true),
                new QuaviVex.App.Ui.RelatorioPdf.Col("Total", 2, true) },
            porDia.Select(g => (string[])[g.dia, g.qtd.ToString(), "R$ " + g.tot.ToString("N2", PtBr)]),
            $"{porDia.Count} dia(s)  ·  Total: R$ {total.ToString("N2", PtBr)}  ·  " +
            $"Média/dia: R$ {(porDia.Count > 0 ? total / porDia.Count : 0m).ToString("N2", PtBr)}" + formaTxt);
    }

    // ------------------------------------------------------------------ Vendas Retroativas
    /// Vendas lançadas num dia depois do da venda: mostra quem lançou, quando, e o valor que
    /// ficou fora do caixa (não entrou em nenhum fechamento).
    private void RelVendasRetroativas(RelatorioFiltro f)
    {
        // The ids marked as retroactive are used as a membership set on all FATURAMENTO sales
        // loaded with the Tudo page size.
        var ids = VendaRepositorio.IdsRetroativas();
        // The period is tested against the launch date taken from CriadoEm, not the sale Data.
        // Rows are ordered by the raw CriadoEm text with ordinal comparison.
        var vendas = VendaRepositorio.Buscar("FATURAMENTO", "", "Todos", 1, Tudo, null, true, null)
            .Itens.Where(v => ids.Contains(v.Id) && f.NoPeriodo(DataDe(v.CriadoEm)))  // período = LANÇAMENTO
            .OrderBy(v => v.CriadoEm, System.StringComparer.Ordinal).ToList();
        // Only sales that appear in this map have an amount outside the cash register. Their count
        // is semCaixa, and the other rows show "—" in that column.
        var fora = VendaRepositorio.ValorForaDoCaixa(vendas.Select(v => v.Id).ToList()); // venda → R$ que não entrou em caixa
        var totFora = fora.Values.Sum();
        var semCaixa = vendas.Count(v => fora.ContainsKey(v.Id));

        // Estacao of zero or less prints "—". The closing advice about leftover cash is added only
        // when some amount stayed outside the cash register.
        RelatorioPdf.GerarEAbrir(
            "Vendas Retroativas",
            SubFiltro(f) + "  ·  período = dia do LANÇAMENTO",
            new[] {
                new QuaviVex.App.Ui.RelatorioPdf.Col("Venda nº", 1.1f), new QuaviVex.App.Ui.RelatorioPdf.Col("Data da venda", 1.5f), new QuaviVex.App.Ui.RelatorioPdf.Col("Lançada em", 1.9f),
                new QuaviVex.App.Ui.RelatorioPdf.Col("Cliente", 2.8f), new QuaviVex.App.Ui.RelatorioPdf.Col("Usuário", 1.6f), new QuaviVex.App.Ui.RelatorioPdf.Col("Caixa", 0.9f),
                new QuaviVex.App.Ui.RelatorioPdf.Col("Valor", 1.5f, true), new QuaviVex.App.Ui.RelatorioPdf.Col("Fora do caixa", 1.6f, true) },
            vendas.Select(v => (string[])[v.Numero.ToString(), v.Data.Trim().Split(' ')[0],
                // data e hora do lançamento
                (DataDe(v.CriadoEm) + " " + HoraDe(v.CriadoEm)).Trim(),
                v.ClienteNome, v.Usuario, v.Estacao > 0 ? v.Estacao.ToString() : "—",
                "R$ " + v.ValorTotal.ToString("N2", PtBr),
                fora.TryGetValue(v.Id, out var fv) ? "R$ " + fv.ToString("N2", PtBr) : "—"]),
            $"{vendas.Count} venda(s) retroativa(s)  ·  Total: R$ {vendas.Sum(v => v.ValorTotal).ToString("N2", PtBr)}" +
            $"\nFora do caixa (não entrou em nenhum fechamento): {semCaixa} venda(s)  ·  R$ {totFora.ToString("N2", PtBr)}" +
            (totFora > 0m ? "\nSe esse dinheiro entrou na gaveta, ele aparece como SOBRA no fechamento do dia do lançamento." : ""));
    }

    // ------------------------------------------------- Espelho: Relatórios do PH3A

    /// Forma de pagamento normalizada (PH3A conta por forma, nao por texto).
    private static string NomeForma(string? meio)
    {
        // Null or blank input yields "Dinheiro".
        var t = (meio ?? "").Trim();
        if (t.Length == 0) return "Dinheiro";
        // "pix" is checked before "dinheiro", so text containing both yields "PIX". Matching is by
        // substring, so "Pix QR" also becomes "PIX".
        if (t.Contains("pix", System.StringComparison.OrdinalIgnoreCase)) return "PIX";
        if (t.Contains("dinheiro", System.StringComparison.OrdinalIgnoreCase)) return "Dinheiro";
        // Any other text is returned trimmed but otherwise unchanged, so "Cartão" and "cartão"
        // stay separate methods in the totals.
        return t;
    }

    // ------------------------------------------------------------------ documentos de venda

    /// Orçamentos.
    private void RelOrcamentos(RelatorioFiltro f) => RelDocsVenda("ORCAMENTO", "Orçamentos", f);

    /// Pedidos de Venda.
    private void RelPedidosVenda(RelatorioFiltro f) => RelDocsVenda("PEDIDO", "Pedidos de Venda", f);

    /// <summary>
    /// Shared by quotes and sales orders. tipo selects the document type in the repository query,
    /// and titulo names the PDF.
    /// </summary>
    private void RelDocsVenda(string tipo, string titulo, RelatorioFiltro f)
    {
        // Filters on the document's Data, client name and total value, then reorders the list by
        // f.Ordenar.
        var linhas = VendaRepositorio.Buscar(tipo, "", "Todos", 1, Tudo, null, false, null).Itens
            .Where(v => f.NoPeriodo(v.Data) && f.CasaPessoa(v.ClienteNome) && f.CasaValor(v.ValorTotal))
            .ToList();
        linhas = OrdenarVendas(linhas, f.Ordenar);

        if (f.Sintetico)
        {
            // Summary form: GerarResumo receives one client and value pair per document, under the
            // "Cliente" and "Documentos" labels.
            GerarResumo(titulo, f, "Cliente", "Documentos",
                linhas.Select(v => (v.ClienteNome, v.ValorTotal)));
            return;
        }
        RelatorioPdf.GerarEAbrir(titulo, SubFiltro(f), new[]
        {
            new QuaviVex.App.Ui.RelatorioPdf.Col("Número", 1), new QuaviVex.App.Ui.RelatorioPdf.Col("Data", 1.6f), new QuaviVex.App.Ui.RelatorioPdf.Col("Cliente", 4),
            new QuaviVex.App.Ui.RelatorioPdf.Col("Situação", 1.6f), new QuaviVex.App.Ui.RelatorioPdf.Col("Total", 1.8f, true)
        }, linhas.Select(v => (string[])[v.Numero.ToString(), v.Data, v.ClienteNome, v.Status, "R$ " + v.ValorTotal.ToString("N2", PtBr)]),
        $"{linhas.Count} documento(s)  ·  Total: R$ {linhas.Sum(v => v.ValorTotal).ToString("N2", PtBr)}");
    }

    /// Devoluções de Venda. No sintético, resumo por cliente.
    private void RelDevolucoes(RelatorioFiltro f)
    {
        // Every listed return is filtered by period and client only. Unlike RelDocsVenda, there is
        // no value filter or reordering.
        var linhas = DevolucaoRepositorio.Listar()
            .Where(d => f.NoPeriodo(d.Data) && f.CasaPessoa(d.ClienteNome)).ToList();

        if (f.Sintetico)
        {
            GerarResumo("Devoluções de Venda", f, "Cliente", "Devoluções",
                linhas.Select(d => (d.ClienteNome, d.ValorTotal)));
            return;
        }
        // A return without a sale number (VendaNumero of zero or less) prints "—" in that column.
        RelatorioPdf.GerarEAbrir("Devoluções de Venda", SubFiltro(f), new[]
        {
            new QuaviVex.App.Ui.RelatorioPdf.Col("Data", 1.8f), new QuaviVex.App.Ui.RelatorioPdf.Col("Venda nº", 1), new QuaviVex.App.Ui.RelatorioPdf.Col("Cliente", 3.4f),
            new QuaviVex.App.Ui.RelatorioPdf.Col("Motivo", 2.4f), new QuaviVex.App.Ui.RelatorioPdf.Col("Valor", 1.6f, true)
        }, linhas.Select(d => (string[])[d.Data, d.VendaNumero > 0 ? d.VendaNumero.ToString() : "—", d.ClienteNome, d.Motivo,
            "R$ " + d.ValorTotal.ToString("N2", PtBr)]),
        $"{linhas.Count} devolução(ões)  ·  Total: R$ {linhas.Sum(d => d.ValorTotal).ToString("N2", PtBr)}");
    }
}
