/*
 * Builds the PDF reports for collaborator production and for payroll, and provides the shared
 * helpers that the other report generators rely on. A quick-period choice fills the two date
 * boxes, and those boxes are read back to seed the filter dialog. When the dialog is confirmed,
 * its filter goes to a generator, which either sums rows by a key (summarised) or lists rows under
 * subtotalled groups (analytical). Small formatters turn amounts, dates and statuses into pt-BR
 * text, and card builders put each report's launch button on the grid for the active category.
 */
using System.Globalization;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Relatorios;

public sealed partial class RelatoriosView : UserControl
{
    /// <summary>
    /// Every N0/N2/N3 format and every period parse goes through this culture, so 1234.5m as N2
    /// becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // Este mês / Mês passado / Últimos 3/6/12 meses / Este ano.
    private void AplicarPeriodoRapido()
    {
        // The time of day is dropped, and the end date stays today for every option except last
        // month.
        var hoje = DateTime.Now.Date;
        DateTime de, ate = hoje;
        switch (_cboRapido.SelectedIndex)
        {
            // Index 0 returns without touching the date boxes, so dates typed by hand are kept.
            case 0: return;
            case 1: de = new DateTime(hoje.Year, hoje.Month, 1); break; // Este mês
            // The start is the first day of the previous month and the end is one month on minus a
            // day, so on any day in March this gives the first to the last day of February.
            case 2: { var ini = new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-1);
                      de = ini; ate = ini.AddMonths(1).AddDays(-1); break; }
            // Rolling ranges count back from today, and AddMonths clamps to the month's last day
            // when that day does not exist in the target month.
            case 3: de = hoje.AddMonths(-3); break;
            case 4: de = hoje.AddMonths(-6); break;
            case 5: de = hoje.AddMonths(-12); break;
            case 6: de = new DateTime(hoje.Year, 1, 1); break;
            default: return;
        }
        // The dd/MM/yyyy text is what Periodo parses back with the pt-BR culture.
        _txtDe.Text = de.ToString("dd/MM/yyyy");
        _txtAte.Text = ate.ToString("dd/MM/yyyy");
    }

    private void RelProducaoColaborador(RelatorioFiltro f)
    {
        // The repository gets the bounds as dd/MM/yyyy strings, and a row is kept when either the
        // collaborator name or the product name matches the text filter.
        var itens = ProducaoColaboradorRepositorio.Listar(f.De.ToString("dd/MM/yyyy"), f.Ate.ToString("dd/MM/yyyy"))
            .Where(l => f.CasaTexto(l.ColaboradorNome) || f.CasaTexto(l.ProdutoNome)).ToList();
        // The summarised form has one row per collaborator, with the count of entries and the sum
        // of ValorTotal.
        if (f.Sintetico)
        {
            GerarResumo("Produção por Colaborador", f, "Colaborador", "Lançamentos",
                itens.Select(l => (l.ColaboradorNome, l.ValorTotal)));
            return;
        }
        // Analítico: agrupa por colaborador, listando lançamento a lançamento.
        var grupos = itens.GroupBy(l => string.IsNullOrWhiteSpace(l.ColaboradorNome) ? "(sem colaborador)" : l.ColaboradorNome.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (nome: g.Key, tot: g.Sum(l => l.ValorTotal),
                rows: g.OrderBy(l => DataOrd(l.Data)).Select(l => new[] { l.Data, l.ProdutoNome,
                    l.Quantidade.ToString("N0", PtBr), "R$ " + l.ValorUnit.ToString("N2", PtBr), "R$ " + l.ValorTotal.ToString("N2", PtBr),
                    l.Apurado ? "Pago" : "Em aberto" }).ToList()))
            .ToList();
        // The groups built above merge names that differ only in case or surrounding spaces, put
        // blank names under "(sem colaborador)", and sort rows by DataOrd of the entry date. The
        // flag is set only on the three numeric columns.
        GerarAnalitico("Produção por Colaborador", f,
            [new("Data", 1.8f, false), new("Produto", 3.2f, false), new("Qtd.", 1f, true), new("R$/un", 1.2f, true), new("Total", 1.4f, true), new("Situação", 1.3f, false)],
            "colaborador", grupos);
    }

    /// <summary>
    /// Lists the titles whose origin is production payroll or fixed-salary payroll.
    /// </summary>
    private void RelFolhaPeriodo(RelatorioFiltro f)
    {
        var itens = TituloRepositorio.PorOrigem("FOLHA_PRODUCAO", "FOLHA_FIXA")
            .Where(t => CasaTitulo(f, t)).ToList();
        if (f.Sintetico)
        {
            GerarResumo("Folha de Pagamento", f, "Colaborador", "Títulos",
                itens.Select(t => (t.PessoaNome, t.Valor)));
        }
        else
        {
            // The footer totals cover every filtered title, and the paid total reads ValorPago, so
            // partly paid titles add what has been paid so far.
            decimal total = itens.Sum(t => t.Valor), pago = itens.Sum(t => t.ValorPago);
            RelatorioPdf.GerarEAbrir("Folha de Pagamento", SubFiltro(f),
                [new("Emissão", 1.6f, false), new("Colaborador", 3.4f, false), new("Tipo", 1.6f, false),
                new("Vencimento", 1.6f, false), new("Situação", 1.4f, false), new("Valor", 1.8f, true)],
                itens.OrderBy(t => DataOrd(t.Emissao)).Select(t => new[] {
                    t.Emissao, t.PessoaNome, RotuloOrigem(t.OrigemTipo), t.Vencimento, SituacaoTitulo(t), "R$ " + t.Valor.ToString("N2", PtBr) }),
                $"{itens.Count} título(s)  ·  Total: R$ {total.ToString("N2", PtBr)}  ·  Pago: R$ {pago.ToString("N2", PtBr)}");
        }
    }

    /// <summary>Abre o diálogo de filtros e, ao confirmar, executa o gerador.</summary>
    private Action ComFiltro(string titulo, FiltroSpec spec, Action<RelatorioFiltro> gerar)
        => () =>
        {
            // Date boxes that fail to parse give MinValue and MaxValue, so the dialog starts with
            // an unbounded period.
            var (de, ate) = Periodo();
            using var dlg = new FiltroRelatorioDialog(titulo, spec, de, ate);
            // Cancelling, or confirming without a result, skips the generator; the dialog is
            // disposed only after the generator returns.
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Resultado is null) return;
            gerar(dlg.Resultado);
        };

    /// <summary>
    /// Gives the period label, followed by the active filters after a middle dot when there are
    /// any.
    /// </summary>
    private static string SubFiltro(RelatorioFiltro f)
    {
        var ativos = f.ResumoAtivos();
        return f.PeriodoRotulo + (ativos.Length > 0 ? "  ·  " + ativos : "");
    }

    private static string SubSemPeriodo(RelatorioFiltro f)
    {
        var ativos = f.ResumoAtivos();
        return ativos.Length > 0 ? ativos : "Todos os registros";
    }

    /// <summary>Aplica o "Situação" do filtro comum quando o registro tem ativo/inativo.</summary>
    private static bool CasaAtivo(RelatorioFiltro f, bool ativo)
    {
        // With no situation filter every record passes; "Ativos" keeps active records, and any
        // other value keeps inactive ones.
        if (!f.TemSituacao) return true;
        return f.Situacao.Equals("Ativos", StringComparison.OrdinalIgnoreCase) ? ativo : !ativo;
    }

    /// <summary>
    /// Appends the active filter summary to the caller's description, or returns the description
    /// unchanged.
    /// </summary>
    private static string SubDesc(string desc, RelatorioFiltro f)
    {
        var ativos = f.ResumoAtivos();
        return ativos.Length > 0 ? desc + "  ·  " + ativos : desc;
    }

    /// <summary>Resumo agrupado por uma chave.</summary>
    private static void GerarResumo(string titulo, RelatorioFiltro f, string rotuloGrupo, string rotuloContagem,
        IEnumerable<(string chave, decimal valor)> dados)
    {
        // Keys are trimmed and compared ignoring case, so " Ana" and "ANA" fall into one group
        // named after whichever comes first; blank keys go to "(não informado)".
        var grupos = dados.GroupBy(x => string.IsNullOrWhiteSpace(x.chave) ? "(não informado)" : x.chave.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (nome: g.Key, qtd: g.Count(), tot: g.Sum(x => x.valor)))
            .OrderByDescending(g => g.tot).ToList();
        // The grand total is the sum of the group totals, and groups are listed largest first.
        decimal geral = grupos.Sum(g => g.tot);
        // The footer lowercases the group label, so "Colaborador" with three groups reads "3
        // colaborador(s)".
        RelatorioPdf.GerarEAbrir(titulo + " — Resumido", SubFiltro(f),
            [new(rotuloGrupo, 5f, false), new(rotuloContagem, 1.6f, true), new("Total", 2f, true)],
            grupos.Select(g => new[] { g.nome, g.qtd.ToString(), "R$ " + g.tot.ToString("N2", PtBr) }),
            $"{grupos.Count} {rotuloGrupo.ToLower()}(s)  ·  Total: R$ {geral.ToString("N2", PtBr)}");
    }

    /// <summary>Analítico agrupado em várias linhas, com subtotal por grupo.</summary>
    private static void GerarAnalitico(string titulo, RelatorioFiltro f,
        IReadOnlyList<RelatorioPdf.Col> colunas, string rotuloGrupo,
        IReadOnlyList<(string nome, decimal tot, List<string[]> rows)> grupos,
        bool ordenarPorTotal = true, string resumoExtra = "")
    {
        // Totals and row counts are taken over all groups before any reordering.
        decimal geral = grupos.Sum(g => g.tot);
        int qtd = grupos.Sum(g => g.rows.Count);
        // Groups are sorted by descending total unless the caller asks to keep its order; each
        // header shows the name and its row count.
        var lista = (ordenarPorTotal ? grupos.OrderByDescending(g => g.tot) : grupos.AsEnumerable()).Select(g =>
            new RelatorioPdf.Grupo(
                $"{g.nome}   ({g.rows.Count} reg.)",
                "R$ " + g.tot.ToString("N2", PtBr),
                g.rows)).ToList();
        // resumoExtra is appended to the footer as given, so the caller must supply its own
        // separator.
        RelatorioPdf.GerarAgrupadoEAbrir(titulo, SubFiltro(f), colunas, lista,
            $"{grupos.Count} {rotuloGrupo}(s)  ·  {qtd} registro(s)  ·  Total: R$ {geral.ToString("N2", PtBr)}{resumoExtra}");
    }

    /// <summary>Faturamento base = VENDAS do período (não canceladas).</summary>
    private static List<Venda> VendasFaturadas(RelatorioFiltro f)
        => VendaRepositorio.Buscar("FATURAMENTO", "", "Todos", 1, Tudo).Itens
            .Where(v => f.NoPeriodo(v.Data) && v.Status != "CANCELADO").ToList();

    /// <summary>Ordenação comum do faturamento.</summary>
    private static List<Venda> OrdenarVendas(List<Venda> itens, string ordenar) => ordenar switch
    {
        "Cliente" => itens.OrderBy(v => v.ClienteNome, StringComparer.OrdinalIgnoreCase).ToList(),
        "Maior valor" => itens.OrderByDescending(v => v.ValorTotal).ToList(),
        "Número" => itens.OrderBy(v => v.Numero).ToList(),
        _ => itens.OrderBy(v => DataOrd(v.Data)).ToList()
    };

    private (DateTime de, DateTime ate) Periodo()
    {
        // An unparsable start gives MinValue and an unparsable end gives MaxValue, so a blank box
        // leaves that side open.
        var de = DateTime.TryParse(_txtDe.Text, PtBr, DateTimeStyles.None, out var d) ? d.Date : DateTime.MinValue;
        var ate = DateTime.TryParse(_txtAte.Text, PtBr, DateTimeStyles.None, out var a) ? a.Date : DateTime.MaxValue;
        return (de, ate);
    }

    private static bool NoPeriodo(string? data, DateTime de, DateTime ate)
    {
        // Empty or unparsable dates count as outside the period.
        if (string.IsNullOrWhiteSpace(data)) return false;
        // Only the first space-separated token is parsed, so a value like "dd/MM/yyyy HH:mm" is
        // compared by its date, and both bounds are inclusive.
        var tok = data.Trim().Split(' ')[0];
        if (!DateTime.TryParse(tok, PtBr, DateTimeStyles.None, out var d)) return false;
        return d.Date >= de && d.Date <= ate;
    }

    /// <summary>Card com ícone próprio: título, descrição e botão que executa o gerador.</summary>
    private Control Card(string slug, string emoji, string titulo, string subtitulo, Action gerar)
    {
        // The card has a fixed 280x128 size, and its border colour is switched on hover.
        var card = new PainelArredondado
        {
            Size = new Size(280, 128),
            Margin = new Padding(11),
            Raio = 16,
            Cursor = Cursors.Hand,
            CorBorda = UiTheme.Borda
        };

        var iconeFig = new PictureBox
        {
            Image = Icones.Obter(slug, emoji, 34),
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(20, 20),
            Size = new Size(34, 34),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };
        var lbl = new Label
        {
            Text = titulo,
            Font = new Font("Segoe UI Semibold", 11.5f),
            ForeColor = UiTheme.Texto,
            AutoSize = true,
            Location = new Point(66, 24),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };
        var sub = new Label
        {
            Text = subtitulo,
            Font = UiTheme.Rotulo,
            ForeColor = UiTheme.Sub,
            AutoSize = true,
            Location = new Point(66, 50),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };
        var btn = UiTheme.BotaoPrimario("Gerar PDF");
        // The minimum size is cleared so that the fixed 140x34 size below is not enlarged by a
        // minimum set by the theme.
        btn.MinimumSize = new Size(0, 0);
        btn.Height = 34;
        btn.Width = 140;
        btn.Location = new Point(20, 80);
        // The button runs the generator directly; it is not in the loop below, so it does not get
        // the hover border handlers.
        btn.Click += (_, __) => gerar();

        // Clicking the card, its icon or either label also runs the generator. Leaving any child
        // restores the plain border even while the pointer is still inside the card.
        foreach (var c in new Control[] { card, iconeFig, lbl, sub })
        {
            c.Click += (_, __) => gerar();
            c.MouseEnter += (_, __) => { card.CorBorda = UiTheme.PrimariaSuave; card.Invalidate(); };
            c.MouseLeave += (_, __) => { card.CorBorda = UiTheme.Borda; card.Invalidate(); };
        }
        card.MouseEnter += (_, __) => { card.CorBorda = UiTheme.PrimariaSuave; card.Invalidate(); };
        card.MouseLeave += (_, __) => { card.CorBorda = UiTheme.Borda; card.Invalidate(); };

        card.Controls.Add(iconeFig); card.Controls.Add(lbl); card.Controls.Add(sub); card.Controls.Add(btn);
        return card;
    }

    // ---------- util ----------
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        // The label sits at y and the control 18 px below it, at width w and height h, which
        // defaults to 34.
        var l = UiTheme.RotuloCampo(rotulo);
        l.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(l);
        host.Controls.Add(ctrl);
    }

    /// <summary>Monta e adiciona um card na grade conforme a categoria ativa.</summary>
    private void AdicionarCard(string cat, string slug, string emoji, string titulo, string sub, Action gerar, Control grade)
    {
        if (_categoria == "todos" || _categoria == cat)
        {
            grade.Controls.Add(Card(slug, emoji, titulo, sub, gerar));
        }
    }

    /// <summary>Valor em reais (R$) no padrão brasileiro, com duas casas decimais.</summary>
    internal static string Moeda(decimal v) => "R$ " + v.ToString("N2", PtBr);

    /// <summary>
    /// Formats with three decimals in pt-BR, so 1.5m becomes "1,500".
    /// </summary>
    internal static string Numero3(decimal v) => v.ToString("N3", PtBr);

    /// <summary>Data (dd/MM/yyyy) do "criado em" gravado como yyyy-MM-dd; vazio se não reconhecer.</summary>
    internal static string DataCriacao(string criadoEm)
    {
        // Only the leading yyyy-MM-dd token is parsed, with the invariant culture; a null or
        // malformed value gives an empty string.
        var ok = DateTime.TryParseExact((criadoEm ?? "").Trim().Split(' ')[0], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv);
        if (ok) return inv.ToString("dd/MM/yyyy");
        return "";
    }

    /// <summary>Hora (HH:mm) do "criado em", quando existir.</summary>
    internal static string HoraCriacao(string criadoEm)
    {
        var p = (criadoEm ?? "").Trim().Split(' ');
        // Takes the first five characters of the second token, so "HH:mm:ss" gives "HH:mm"; a
        // value without a time part gives an empty string.
        return p.Length > 1 && p[1].Length >= 5 ? p[1][..5] : "";
    }

    /// <summary>Faixa de atraso de um título, a partir dos dias em atraso.</summary>
    internal static string FaixaAtraso(int d)
    {
        // Each band includes its upper bound: 30 gives "1 a 30 dias", 31 gives "31 a 60 dias", and
        // 91 gives "Mais de 90 dias"; zero or less gives "A vencer".
        if (d <= 0)
            return "A vencer";
        if (d <= 30)
            return "1 a 30 dias";
        if (d <= 60)
            return "31 a 60 dias";
        return d <= 90 ? "61 a 90 dias" : "Mais de 90 dias";
    }

    /// <summary>
    /// Matching ignores case, and both the accented and plain spellings map to "Poupança"; unknown
    /// types are returned as given, and a blank type gives a dash.
    /// </summary>
    internal static string TipoConta(string t) => (t ?? "").ToUpperInvariant() switch
    {
        "CAIXA" => "Caixa",
        "POUPANCA" or "POUPANÇA" => "Poupança",
        "CORRENTE" => "Corrente",
        _ => string.IsNullOrWhiteSpace(t) ? "—" : t
    };

    /// <summary>Rótulo amigável da origem da folha.</summary>
    internal static string RotuloOrigem(string o) => o == "FOLHA_PRODUCAO" ? "Produção" : "Salário fixo";

    /// <summary>Situação legível de um título.</summary>
    internal static string SituacaoTitulo(Titulo t) => t.Status switch
    {
        "PAGO" => "Pago",
        "PARCIAL" => "Parcial",
        "CANCELADO" => "Cancelado",
        _ => "Em aberto"
    };
}
