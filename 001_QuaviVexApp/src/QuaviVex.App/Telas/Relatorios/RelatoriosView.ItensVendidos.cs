/*
 * Builds three sales PDF reports. Each report takes a RelatorioFiltro for period, search text,
 * value range, situation and ordering, and ends in RelatorioPdf.GerarEAbrir with weighted column
 * widths, string-array rows and a one-line footer. The deliveries report filters sales by delivery
 * status and search text, and condenses each sale's items through ResumoItensEntrega. The
 * best-sellers report ranks per-product totals that the repository has already aggregated. The
 * detailed items report walks each invoiced sale's items, then either hands a per-product summary
 * to GerarResumo or prints one row per item plus a TOTAL row.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Auto;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Central de Relatórios — visão geral + todos os relatórios da aba (com filtros e exportação).</summary>
public sealed partial class RelatoriosView : UserControl
{
    // ── Entregas ─────────────────────────────────────────────────
    private void RelEntregas(RelatorioFiltro f)
    {
        // The period filter runs in memory on the sale's Data string, after the repository returns
        // its list.
        var vendas = VendaRepositorio.Entregas(null, 0).Where(v => f.NoPeriodo(v.Data)).ToList();
        // A blank status counts as PENDENTE here. "Em aberto" also keeps blank statuses, because
        // anything other than ENTREGUE passes. An unrecognised situation leaves the list
        // unchanged.
        vendas = f.Situacao switch
        {
            "Entregues" => vendas.Where(v => v.StatusEntrega == "ENTREGUE").ToList(),
            "Em aberto" => vendas.Where(v => v.StatusEntrega != "ENTREGUE").ToList(),
            "Pendente" => vendas.Where(v => (string.IsNullOrWhiteSpace(v.StatusEntrega) ? "PENDENTE" : v.StatusEntrega) == "PENDENTE").ToList(),
            "Separado" => vendas.Where(v => v.StatusEntrega == "SEPARADO").ToList(),
            "Em rota" => vendas.Where(v => v.StatusEntrega == "EM_ROTA").ToList(),
            _ => vendas,
        };
        // A sale is kept if the search text matches the client, the deliverer or the delivery
        // name. Sales are then sorted by DataOrd of the date, with ties broken by sale number.
        vendas = vendas.Where(v => f.CasaTexto(v.ClienteNome) || f.CasaTexto(v.EntregadorNome) || f.CasaTexto(v.EntregaNome)
            ).OrderBy(v => DataOrd(v.Data)).ThenBy(v => v.Numero).ToList();

        // The recipient falls back from the client name to the delivery name, then to a dash.
        // ResumoItensEntrega runs one items query per sale when these rows are enumerated.
        var linhas = vendas.Select(v => new[]
        {
            v.Numero.ToString(),
            v.Data,
            string.IsNullOrWhiteSpace(v.EntregueEm) ? "—" : v.EntregueEm,
            string.IsNullOrWhiteSpace(v.ClienteNome) ? (string.IsNullOrWhiteSpace(v.EntregaNome) ? "—" : v.EntregaNome) : v.ClienteNome,
            ResumoItensEntrega(v.Id),
            string.IsNullOrWhiteSpace(v.EntregadorNome) ? "—" : v.EntregadorNome,
            EntregaStatus.Rotulo(string.IsNullOrWhiteSpace(v.StatusEntrega) ? "PENDENTE" : v.StatusEntrega),
        });
        var entregues = vendas.Count(v => v.StatusEntrega == "ENTREGUE");
        // The sum covers every filtered sale, delivered or not.
        var taxasEntregues = vendas.Sum(v => v.TaxaEntrega);

        RelatorioPdf.GerarEAbrir("Relatório de Entregas", SubFiltro(f),
            new RelatorioPdf.Col("Venda", 0.9f), new RelatorioPdf.Col("Venda em", 1.7f), new RelatorioPdf.Col("Entregue em", 1.7f),
            new RelatorioPdf.Col("Cliente", 2.3f), new RelatorioPdf.Col("O que foi entregue", 3.4f), new RelatorioPdf.Col("Entregador", 1.6f), new RelatorioPdf.Col("Situação", 1.2f),
            linhas, $"{vendas.Count} entrega(s)  ·  {entregues} entregue(s)  ·  Taxas: R$ {taxasEntregues.ToString("N2", PtBr)}");
    }

    /// <summary>Resume, numa linha curta e legível, o que foi pra entrega nessa venda (ex.:
    /// "2× Feijoada, 1× Arroz").</summary>
    private static string ResumoItensEntrega(int vendaId)
    {
        var itens = VendaRepositorio.Itens(vendaId).Select(i =>
        {
            // Whole quantities print without decimals (2 → "2"). Fractional ones keep up to two
            // decimals in pt-BR (1.5 → "1,5").
            var q = i.Quantidade == Math.Truncate(i.Quantidade) ? i.Quantidade.ToString("0", PtBr) : i.Quantidade.ToString("0.##", PtBr);
            var desc = string.IsNullOrWhiteSpace(i.VariacaoDescricao) ? i.Descricao : i.Descricao + " (" + i.VariacaoDescricao + ")";
            return q + "× " + desc;
        });
        var s = string.Join(", ", itens);
        // A sale with no items joins to an empty string and shows a dash.
        if (s.Length == 0) return "—";
        // Longer summaries keep 88 characters plus an ellipsis, 89 in total, so the column stays
        // short.
        return s.Length <= 90 ? s : s[..88] + "…";
    }

    // ── Produtos Mais Vendidos ──────────────────────────────────
    private void RelMaisVendidos(RelatorioFiltro f)
    {
        // Unlike the deliveries report, the period goes to the repository as ISO-formatted date
        // strings.
        var de = f.De.ToString("yyyy-MM-dd"); var ate = f.Ate.ToString("yyyy-MM-dd");
        // The text and value filters run after aggregation, so the value range is tested against
        // each product's total, not against single sales.
        var itens = VendaRepositorio.MaisVendidos(de, ate, Tudo).Select(i => (i.Descricao, i.Qtd, Total: i.Valor)).Where(i => f.CasaTexto(i.Descricao) && f.CasaValor(i.Total)).ToList();
        // "Maior valor / Quantidade" fazem sentido ranqueado (do mais vendido pro menos); pra "produto", A-Z.
        var ordenados = f.Ordenar switch
        {
            "Quantidade" => itens.OrderByDescending(i => i.Qtd).ToList(),
            "Produto" => itens.OrderBy(i => i.Descricao, StringComparer.OrdinalIgnoreCase).ToList(),
            _ => itens.OrderByDescending(i => i.Total).ToList(),
        };
        var total = ordenados.Sum(i => i.Total);
        // The rank counter goes up inside the Select, so the numbers follow the chosen order,
        // starting at 1.
        int pos = 0;
        RelatorioPdf.GerarEAbrir("Produtos Mais Vendidos", SubFiltro(f),
            new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Produto", 5f), new RelatorioPdf.Col("Qtd.", 1.4f, true), new RelatorioPdf.Col("Valor Vendido", 2f, true),
            ordenados.Select(i => new[] { (++pos).ToString(), i.Descricao, i.Qtd.ToString("N2", PtBr), "R$ " + i.Total.ToString("N2", PtBr) }),
            $"{ordenados.Count} produto(s) · Total vendido: R$ {total.ToString("N2", PtBr)}");
    }

    // ── Itens Vendidos (detalhado por venda) ────────────────────
    private void RelItensVendidos(RelatorioFiltro f)
    {
        // Each tuple is one sold item together with the data of its sale.
        var linhas = new List<(string data, int num, string cliente, string produto, decimal qtd, decimal unit, decimal total)>();
        foreach (var v in VendasFaturadas(f))
            foreach (var it in VendaRepositorio.Itens(v.Id))
            {
                var desc = string.IsNullOrWhiteSpace(it.VariacaoDescricao) ? it.Descricao : $"{it.Descricao} ({it.VariacaoDescricao})";
                // An item stays only if its description matches the text, its sale's client
                // matches the person filter, and the item's own total is within the value range.
                if (!f.CasaTexto(desc) || !f.CasaPessoa(v.ClienteNome) || !f.CasaValor(it.ValorTotal)) continue;
                // A null date becomes empty, and anything after the first 10 characters, such as a
                // time part, is dropped.
                var d = (v.Data ?? "").Trim(); d = d.Length >= 10 ? d[..10] : d;
                linhas.Add((d, v.Numero, v.ClienteNome, desc, it.Quantidade, it.ValorUnitario, it.ValorTotal));
            }

        // Modo RESUMO: agrupa por produto (soma de quantidade e valor) em vez de uma linha por item de venda.
        if (f.Sintetico) { GerarResumo("Itens Vendidos", f, "Produto", "Itens", linhas.Select(l => (l.produto, l.total))); return; }

        // By default rows go by date, then sale number. "Maior valor" ranks single items by their
        // total, highest first.
        var ordenados = f.Ordenar switch
        {
            "Produto" => linhas.OrderBy(l => l.produto, StringComparer.OrdinalIgnoreCase).ThenBy(l => DataOrd(l.data)).ToList(),
            "Cliente" => linhas.OrderBy(l => l.cliente, StringComparer.OrdinalIgnoreCase).ThenBy(l => DataOrd(l.data)).ToList(),
            "Maior valor" => linhas.OrderByDescending(l => l.total).ToList(),
            _ => linhas.OrderBy(l => DataOrd(l.data)).ThenBy(l => l.num).ToList(),
        };
        // The totals come from linhas, the same items as ordenados, so sort order does not change
        // them.
        var qtd = linhas.Sum(l => l.qtd);
        var total = linhas.Sum(l => l.total);
        var rows = ordenados.Select(l => new[] { l.data, l.num.ToString(), l.cliente, l.produto, l.qtd.ToString("N2", PtBr), "R$ " + l.unit.ToString("N2", PtBr), "R$ " + l.total.ToString("N2", PtBr) }).ToList();
        // The TOTAL row is added after sorting so it always prints last. Its quantity adds up
        // units across different products.
        rows.Add(new[] { "TOTAL", "", "", "", qtd.ToString("N2", PtBr), "", "R$ " + total.ToString("N2", PtBr) });
        // The footer count uses linhas, so the TOTAL row is not counted as an item.
        RelatorioPdf.GerarEAbrir("Itens Vendidos (detalhado)", SubFiltro(f),
            new RelatorioPdf.Col("Data", 1.5f), new RelatorioPdf.Col("Venda", 0.9f), new RelatorioPdf.Col("Cliente", 2.4f), new RelatorioPdf.Col("Produto", 3.1f),
            new RelatorioPdf.Col("Qtd.", 0.9f, true), new RelatorioPdf.Col("Vl. Unit.", 1.2f, true), new RelatorioPdf.Col("Total", 1.3f, true),
            rows, $"{linhas.Count} item(ns)  ·  Qtd total: {qtd.ToString("N2", PtBr)}  ·  Total: R$ {total.ToString("N2", PtBr)}");
    }
}
