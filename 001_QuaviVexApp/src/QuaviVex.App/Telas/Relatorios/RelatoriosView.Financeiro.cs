/*
 * Builds PDF reports for sales commissions, settled receivables and payables, overdue receivables,
 * projected monthly cash flow and cash-register sessions. Each report loads records from a
 * repository and narrows them with the RelatorioFiltro predicates. When the filter is in synthetic
 * mode, the rows are handed to GerarResumo instead of a detailed table. Otherwise the rows are
 * sorted by the chosen order and formatted as "R$ " plus PtBr "N2" text. The columns, rows and a
 * footer total then go to RelatorioPdf, which generates and opens the file.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>
/// Central de relatórios gráficos. Cada relatório tem um filtro próprio e tudo sai em PDF com os
/// valores em R$.
/// </summary>
public sealed partial class RelatoriosView : UserControl
{
    // ============================================================
    // EXPORTAÇÕES ADICIONAIS — comissões, baixados, inadimplência, fluxo projetado
    // ============================================================

    private void RelComissoes(RelatorioFiltro f)
    {
        // The repository call only bounds the period; the salesperson filter is applied
        // afterwards, in memory, on the returned names.
        var itens = ComissaoRepositorio.Apurar(f.De, f.Ate, 0).Where(a => f.CasaVendedor(a.VendedorNome)).ToList();
        // Row numbers come from this captured counter inside the lazy Select, so they run 1..n in
        // the order of itens on the first enumeration.
        int pos = 0;
        RelatorioPdf.GerarEAbrir("Comissões por Vendedor", SubFiltro(f), new[]
            { new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Vendedor", 4f), new RelatorioPdf.Col("Vendas", 1.2f, true), new RelatorioPdf.Col("Base", 1.8f, true), new RelatorioPdf.Col("%", 1f, true), new RelatorioPdf.Col("Comissão", 1.8f, true) },
            itens.Select(a => new[] { (++pos).ToString(), a.VendedorNome, a.QtdVendas.ToString(), "R$ " + a.Base.ToString("N2", PtBr), a.Percentual.ToString("N2", PtBr) + "%", "R$ " + a.Valor.ToString("N2", PtBr) }),
            "Total de comissões: R$ " + itens.Sum(a => a.Valor).ToString("N2", PtBr));
    }

    /// <summary>
    /// Both reports share RelBaixados: the type string picks receivables or payables, and the third
    /// argument labels the person column.
    /// </summary>
    private void RelRecebimentos(RelatorioFiltro f) => RelBaixados("RECEBER", "Recebimentos no Período", "Cliente", f);
    private void RelPagamentos(RelatorioFiltro f) => RelBaixados("PAGAR", "Pagamentos no Período", "Fornecedor", f);

    /// <summary>Recebimentos / Pagamentos efetivados — títulos com baixa registrada (ValorPago > 0)
    /// cuja data do pagamento cai no período. Mostra valor, data efetiva e a forma de pagamento.</summary>
    private void RelBaixados(string tipo, string titulo, string pessoa, RelatorioFiltro f)
    {
        var itens = TituloRepositorio.Buscar(tipo, "", "Todos", 1, Tudo, 0).Itens
            .Where(t => t.ValorPago > 0 && f.NoPeriodo(t.DataPagamento) && f.CasaPessoa(t.PessoaNome) && f.CasaValor(t.ValorPago)).ToList();
        // Synthetic mode totals the paid values per person and returns before any sorting, so the
        // Ordenar choice has no effect there.
        if (f.Sintetico) { GerarResumo(titulo, f, pessoa, "Baixas", itens.Select(t => (t.PessoaNome, t.ValorPago))); return; }
        // The default order uses DataOrd because the dates are pt-BR strings; sorting the raw text
        // would place "01/12/…" before "02/01/…" regardless of month.
        itens = f.Ordenar switch { "Maior valor" => itens.OrderByDescending(t => t.ValorPago).ToList(), "Nome" => itens.OrderBy(t => t.PessoaNome, StringComparer.OrdinalIgnoreCase).ToList(), _ => itens.OrderBy(t => DataOrd(t.DataPagamento)).ToList() };
        RelatorioPdf.GerarEAbrir(titulo, SubFiltro(f),
            new[]
            {
                new RelatorioPdf.Col("Pagamento", 1.6f), new RelatorioPdf.Col(pessoa, 3.2f), new RelatorioPdf.Col("Descrição", 3f),
                new RelatorioPdf.Col("Espécie", 1.6f), new RelatorioPdf.Col("Valor", 1.8f, true)
            },
            itens.Select(t => new[] { t.DataPagamento, t.PessoaNome, t.Descricao, t.Especie, "R$ " + t.ValorPago.ToString("N2", PtBr) }),
            $"{itens.Count} baixa(s)  ·  Total: R$ {itens.Sum(t => t.ValorPago).ToString("N2", PtBr)}");
    }

    private void RelInadimplencia(RelatorioFiltro f)
    {
        // Unlike RelBaixados, the person filter and the overdue status are passed to the
        // repository; only the balance range is checked here.
        var itens = TituloRepositorio.Buscar("RECEBER", f.Pessoa, "Vencidos", 1, Tudo, 0).Itens
            .Where(t => f.CasaValor(t.Saldo)).ToList();
        if (f.Sintetico) { GerarResumo("Inadimplência", f, "Cliente", "Títulos", itens.Select(t => (t.PessoaNome, t.Saldo))); return; }
        // Ordem: "Cliente" alfabético, "Maior saldo" decrescente, senão mais vencido (data ISO, não BR)
        itens = f.Ordenar switch { "Maior saldo" => itens.OrderByDescending(t => t.Saldo).ToList(), "Cliente" => itens.OrderBy(t => t.PessoaNome, StringComparer.OrdinalIgnoreCase).ToList(), _ => itens.OrderBy(t => DataOrd(t.Vencimento)).ToList() };
        // Today is read once, so every row's delay is measured against the same day even if
        // generation crosses midnight.
        var hoje = DateTime.Now.Date;
        RelatorioPdf.GerarEAbrir("Inadimplência — Contas a Receber Vencidas",
            SubDesc("Títulos vencidos e em aberto", f),
            new[]
            {
                new RelatorioPdf.Col("Vencimento", 1.4f), new RelatorioPdf.Col("Cliente", 3.4f),
                new RelatorioPdf.Col("Descrição", 2.6f), new RelatorioPdf.Col("Atraso", 1f, true),
                new RelatorioPdf.Col("Saldo", 1.6f, true)
            },
            itens.Select(t =>
            {
                // The due date is parsed as pt-BR. A title due five days before today yields 5,
                // shown as "5d". An unparsable date gives 0, and Math.Max keeps a future date from
                // showing a negative delay.
                int atraso = DateTime.TryParse(t.Vencimento, PtBr, DateTimeStyles.None, out var d) ? Math.Max(0, (hoje - d.Date).Days) : 0;
                return new[] { t.Vencimento, t.PessoaNome, t.Descricao, atraso + "d", "R$ " + t.Saldo.ToString("N2", PtBr) };
            }),
            $"{itens.Count} título(s) vencido(s)  ·  Total: R$ {itens.Sum(t => t.Saldo).ToString("N2", PtBr)}");
    }

    private void RelFluxoCaixa(RelatorioFiltro f)
    {
        // Only open titles are used, and CasaTodos checks person, due date and balance together;
        // the remaining Saldo, not the original amount, is what gets projected.
        var rec = TituloRepositorio.Buscar("RECEBER", "", "Abertos", 1, Tudo, 0).Itens.Where(t => f.CasaTodos(t.PessoaNome, t.Vencimento, t.Saldo)).ToList();
        var pag = TituloRepositorio.Buscar("PAGAR", "", "Abertos", 1, Tudo, 0).Itens.Where(t => f.CasaTodos(t.PessoaNome, t.Vencimento, t.Saldo)).ToList();

        // The SortedDictionary keeps month keys in string order, which is chronological because
        // the key starts with the four-digit year (see the substrings read below).
        var buckets = new SortedDictionary<string, (decimal Ent, decimal Sai)>();
        void Add(string venc, decimal valor, bool entrada)
        {
            var chave = MesOrd(venc);
            // A month seen for the first time starts at zero inflow and zero outflow.
            if (!buckets.TryGetValue(chave, out var v)) v = (0, 0);
            // The tuple is rebuilt and stored back, since a value tuple held in the dictionary
            // cannot be changed in place.
            buckets[chave] = entrada ? (v.Ent + valor, v.Sai) : (v.Ent, v.Sai + valor);
        }

        foreach (var t in rec) Add(t.Vencimento, t.Saldo, true);
        foreach (var t in pag) Add(t.Vencimento, t.Saldo, false);

        // Index 0 is a placeholder so the parsed month number, 1 to 12, indexes its abbreviation
        // directly.
        string[] meses = { "", "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };
        var rows = new List<string[]>();
        decimal totalEnt = 0, totalSai = 0;
        foreach (var b in buckets)
        {
            // The key is read as year in characters 0–3 and month in characters 5–6.
            int.TryParse(b.Key.Substring(5, 2), out int mes);
            int.TryParse(b.Key.Substring(0, 4), out int ano);
            // An out-of-range or unparsed month falls back to "jan" instead of indexing outside
            // the array.
            if (mes < 1 || mes > 12) mes = 1;
            // The monthly balance can be negative: 1.500,00 receivable against 2.000,00 payable
            // gives -500,00.
            decimal saldo = b.Value.Ent - b.Value.Sai;
            totalEnt += b.Value.Ent; totalSai += b.Value.Sai;
            rows.Add(new[] { $"{meses[mes]}/{ano}", "R$ " + b.Value.Ent.ToString("N2", PtBr), "R$ " + b.Value.Sai.ToString("N2", PtBr), "R$ " + saldo.ToString("N2", PtBr) });
        }

        RelatorioPdf.GerarEAbrir("Fluxo de Caixa Previsto",
            SubDesc("Contas em aberto agrupadas por mês de vencimento", f),
            new[] { new RelatorioPdf.Col("Mês", 3f), new RelatorioPdf.Col("Entradas", 2f, true), new RelatorioPdf.Col("Saídas", 2f, true), new RelatorioPdf.Col("Saldo", 2f, true) },
            rows,
            $"A receber: R$ {totalEnt.ToString("N2", PtBr)}  ·  A pagar: R$ {totalSai.ToString("N2", PtBr)}  ·  Saldo: R$ {(totalEnt - totalSai).ToString("N2", PtBr)}");
    }

    // ============================================================
    // RELATÓRIOS DE CAIXA — fechamentos
    // ============================================================

    /// <summary>Histórico de sessões de caixa do período, abertas e fechadas.
    /// Em modo <b>sintético</b>, uma tabela com uma linha por caixa (quem, quando, fundo, valor
    /// contado e situação). No modo normal uma reconferência por caixa: dinheiro esperado na gaveta,
    /// valor contado e a diferença.</summary>
    private void RelFechamentosCaixa(RelatorioFiltro f)
    {
        // Sessions are filtered by opening date and operator text, newest first.
        var sessoes = CaixaSessaoRepositorio.Listar(Tudo)
            .Where(s => f.NoPeriodo(s.AbertoEm) && f.CasaTexto(s.Operador))
            .OrderByDescending(s => DataOrd(s.AbertoEm))
            .ToList();

        // Synthetic mode lists one line per session and shows "—" for the counted value while the
        // session is still open.
        if (f.Sintetico)
        {
            RelatorioPdf.GerarEAbrir("Fechamentos de Caixa — Resumido", SubFiltro(f),
                new[]
                {
                    new RelatorioPdf.Col("Nº", 0.7f), new RelatorioPdf.Col("Operador", 2.6f),
                    new RelatorioPdf.Col("Abertura", 2f), new RelatorioPdf.Col("Fechamento", 2f),
                    new RelatorioPdf.Col("Fundo", 1.4f, true), new RelatorioPdf.Col("Contado", 1.6f, true),
                    new RelatorioPdf.Col("Situação", 1.2f)
                },
                sessoes.Select(s => new[]
                {
                    s.Id.ToString(), s.Operador, s.AbertoEm, string.IsNullOrWhiteSpace(s.FechadoEm) ? "—" : s.FechadoEm,
                    Moeda(s.ValorAbertura), s.Aberta ? "—" : Moeda(s.ValorFechamento), s.Aberta ? "Aberto" : "Fechado"
                }),
                $"{sessoes.Count} sessão(ões)");
            return;
        }

        var grupos = new System.Collections.Generic.List<RelatorioPdf.Grupo>();
        decimal totalFechado = 0, totalDif = 0;
        foreach (var s in sessoes)
        {
            // One Resumo call per session supplies the expected cash and the totals per payment
            // form.
            var r = CaixaSessaoRepositorio.Resumo(s.Id);
            bool fechado = !s.Aberta;
            decimal contado = s.ValorFechamento;
            // The difference is counted minus expected, and only for closed sessions. For example,
            // expected 200 and counted 195 gives -5, shown as a shortage of 5.
            decimal dif = fechado ? contado - r.SaldoEsperado : 0;
            // Footer totals include closed sessions only, so open sessions add nothing to counted
            // or difference.
            if (fechado) { totalFechado += contado; totalDif += dif; }

            // Itens do caixa: esperado, contagem (se fechado) e os recebimentos por espécie
            var lin = new System.Collections.Generic.List<string[]>();
            lin.Add(new[] { "(+) Abertura / fundo de troco", Moeda(r.Abertura) });
            lin.Add(new[] { "(+) Suprimentos", Moeda(r.Suprimentos) });
            lin.Add(new[] { "(+) Recebido em dinheiro", Moeda(r.RecebidoDinheiro) });
            lin.Add(new[] { "(-) Sangrias", Moeda(r.Sangrias) });
            lin.Add(new[] { "(-) Saídas em dinheiro", Moeda(r.SaidasDinheiro) });
            // The expected balance is shown as returned by Resumo, not summed from the lines above
            // it.
            lin.Add(new[] { "= Saldo esperado na gaveta (dinheiro)", Moeda(r.SaldoEsperado) });
            if (fechado)
            {
                lin.Add(new[] { "Valor contado na gaveta", Moeda(contado) });
                // The sign is carried by the label (SOBRA or FALTA), so the amount is printed as
                // an absolute value.
                lin.Add(new[] { dif == 0 ? "Diferença — confere" : dif > 0 ? "Diferença — SOBRA" : "Diferença — FALTA", Moeda(System.Math.Abs(dif)) });
            }
            // The per-payment-form section appears only when the session recorded at least one
            // form.
            if (r.PorEspecie.Count > 0)
            {
                lin.Add(new[] { "Recebido por forma de pagamento:", "" });
                foreach (var (esp, vl) in r.PorEspecie)
                    lin.Add(new[] { "      " + esp, Moeda(vl) });
            }

            string cab = $"Caixa nº {s.Id}  ·  {(string.IsNullOrWhiteSpace(s.Operador) ? "—" : s.Operador)}  ·  Aberto {s.AbertoEm}"
                       + (fechado ? "  ·  Fechado " + s.FechadoEm : "  ·  EM ABERTO");
            // The badge repeats the difference verdict for the group header, or marks the session
            // as still open.
            string badge = !fechado ? "Em aberto" : dif == 0 ? "Confere" : dif > 0 ? "Sobra " + Moeda(dif) : "Falta " + Moeda(System.Math.Abs(dif));
            grupos.Add(new RelatorioPdf.Grupo(cab, badge, lin));
        }

        // Each session becomes one group of description/value lines in a single grouped PDF.
        RelatorioPdf.GerarAgrupadoEAbrir("Fechamentos de Caixa", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Descrição", 5f), new RelatorioPdf.Col("Valor", 2f, true) },
            grupos, $"{sessoes.Count} sessão(ões)  ·  Contado total: {Moeda(totalFechado)}  ·  Diferença total: {Moeda(totalDif)}");
    }
}
