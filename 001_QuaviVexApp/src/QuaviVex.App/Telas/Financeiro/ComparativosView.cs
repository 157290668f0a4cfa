/*
 * Shows a sales comparison screen built from three breakdowns (by cash terminal, by payment method
 * and by seller), each drawn as a bar chart above a detail grid, plus a strip that compares
 * monthly totals. Changing either date picker, clicking a preset button or loading the control all
 * lead to Recarregar. Recarregar orders the chosen dates, queries ComparativosRepositorio and
 * hands each result list to Preencher, which fills the matching chart and grid. The month strip
 * ignores the chosen period: it always compares the current calendar month with the previous month
 * and with the same month a year earlier. AjustarLarguras keeps every card as wide as the
 * scrolling body.
 */
namespace QuaviVex.App.Telas.Financeiro;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

/// <summary>Comparativos: mês a mês (mês atual vs anterior vs mesmo mês do ano passado), por caixa,
/// por forma de pagamento e por vendedor — com gráfico de barras e tabela de detalhamento.</summary>
public sealed class ComparativosView : UserControl
{
    /// <summary>
    /// Used for every currency and percent string in the grids and cards, so 1234.5 formatted with
    /// N2 reads "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly DateTimePicker _de;
    private readonly DateTimePicker _ate;
    private readonly FlowLayoutPanel _body;
    private readonly Panel _mesBox;
    /// <summary>
    /// Each chart is paired with the grid of the same suffix, and Preencher always fills both from
    /// one result list.
    /// </summary>
    private readonly GraficoBarras _gCaixa, _gForma, _gVend;
    private readonly DataGridView _tCaixa, _tForma, _tVend;

    public ComparativosView()
    {
        _de = NovoData();
        _ate = NovoData();

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "📊", "Comparativos"));

        var barra = MontarBarraPeriodo();

        _body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(16, 8, 16, 16),
        };
        _gCaixa = new GraficoBarras { CorBarra = UiTheme.Primaria };
        _gForma = new GraficoBarras { CorBarra = Color.FromArgb(13, 148, 136) };
        _gVend = new GraficoBarras { CorBarra = UiTheme.Laranja };
        _tCaixa = NovaGrade(); _tForma = NovaGrade(); _tVend = NovaGrade();

        _mesBox = new Panel { BackColor = Color.Transparent };
        _body.Controls.Add(CartaoSecao("Comparativo mês a mês", _mesBox, 172));
        _body.Controls.Add(CartaoGrafico("Faturamento por caixa (terminal)", _gCaixa, _tCaixa, "Caixa"));
        _body.Controls.Add(CartaoGrafico("Por forma de pagamento", _gForma, _tForma, "Forma"));
        _body.Controls.Add(CartaoGrafico("Por vendedor", _gVend, _tVend, "Vendedor"));

        _body.SizeChanged += (_, _) => AjustarLarguras();

        // Docked controls are laid out starting from the last one added, so topo takes the top
        // edge first, barra sits under it, and _body fills what is left.
        Controls.Add(_body);
        Controls.Add(barra);
        Controls.Add(topo);

        // The default period runs from the first day of the current month to today. The handlers
        // are attached only after these values are set, so this setup does not trigger a reload
        // before Load.
        var hoje = DateTime.Today;
        _de.Value = new DateTime(hoje.Year, hoje.Month, 1);
        _ate.Value = hoje;
        _de.ValueChanged += OnPeriodo; _ate.ValueChanged += OnPeriodo;

        // Widths are set before the first reload, so the cards have their final size when they are
        // filled.
        Load += (_, _) => { AjustarLarguras(); Recarregar(); };
    }

    // --- Barra de período ---
    private Panel MontarBarraPeriodo()
    {
        var barra = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 8) };
        var linha = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = false, BackColor = UiTheme.Fundo,
        };
        linha.Controls.Add(new Label { Text = "Período:", AutoSize = true, ForeColor = UiTheme.Sub, Margin = new Padding(0, 9, 8, 0) });
        _de.Margin = new Padding(0, 5, 6, 0); linha.Controls.Add(_de);
        linha.Controls.Add(new Label { Text = "até", AutoSize = true, ForeColor = UiTheme.Sub, Margin = new Padding(0, 9, 6, 0) });
        _ate.Margin = new Padding(0, 5, 14, 0); linha.Controls.Add(_ate);
        // The "30 dias" preset uses Today minus 29 days, because the range includes both ends and
        // so covers 30 days.
        linha.Controls.Add(Preset("Mês", () => { var h = DateTime.Today; return (new DateTime(h.Year, h.Month, 1), h); }));
        linha.Controls.Add(Preset("30 dias", () => (DateTime.Today.AddDays(-29), DateTime.Today)));
        linha.Controls.Add(Preset("Ano", () => { var h = DateTime.Today; return (new DateTime(h.Year, 1, 1), h); }));
        barra.Controls.Add(linha);
        barra.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        return barra;
    }

    private Button Preset(string texto, Func<(DateTime de, DateTime ate)> intervalo)
    {
        var b = UiTheme.BotaoSecundario(texto);
        // Setting the minimum size to zero lets AutoSize fit the button to its text.
        b.MinimumSize = new Size(0, 0);
        b.Height = 30; b.Margin = new Padding(0, 5, 6, 0); b.AutoSize = true;
        b.Click += (_, _) =>
        {
            var (d, a) = intervalo();
            // Both handlers are detached while the two dates change, so the range is reloaded once
            // here instead of once for each picker.
            _de.ValueChanged -= OnPeriodo; _ate.ValueChanged -= OnPeriodo;
            _de.Value = d; _ate.Value = a;
            _de.ValueChanged += OnPeriodo; _ate.ValueChanged += OnPeriodo;
            Recarregar();
        };
        return b;
    }

    private void OnPeriodo(object? s, EventArgs e) => Recarregar();

    // --- Dados ---
    private void Recarregar()
    {
        try
        {
            // If the dates are reversed they are swapped, so picking 10/05 to 01/05 queries 01/05
            // to 10/05. Any exception ends the refresh quietly, and the sections after the failing
            // one keep their previous contents.
            var de = _de.Value.Date; var ate = _ate.Value.Date;
            if (ate < de) (de, ate) = (ate, de);

            // The month strip is rebuilt on every reload, even though it does not use de or ate.
            MontarMesAMes();
            Preencher(_gCaixa, _tCaixa, QuaviVex.Core.Data.ComparativosRepositorio.PorCaixa(de, ate), "Caixa");
            Preencher(_gForma, _tForma, QuaviVex.Core.Data.ComparativosRepositorio.PorFormaPagamento(de, ate), "Forma");
            Preencher(_gVend, _tVend, QuaviVex.Core.Data.ComparativosRepositorio.PorVendedor(de, ate, 20), "Vendedor");
        }
        catch { }
    }

    private void Preencher(GraficoBarras g, DataGridView grade, IReadOnlyList<ComparativosRepositorio.Linha> dados, string rotuloCol)
    {
        // The chart gets label/total pairs in the order the repository returns them.
        g.Definir(dados.Select(d => (d.Rotulo, d.Total)));
        var totalGeral = dados.Sum(d => d.Total);
        grade.Rows.Clear();
        foreach (var d in dados)
        {
            // Each row's share is its part of the combined total: totals of 300 and 100 give 75,0%
            // and 25,0%. When the combined total is zero, every share shows 0,0%.
            var pct = totalGeral > 0 ? d.Total / totalGeral * 100m : 0m;
            grade.Rows.Add(d.Rotulo, "R$ " + d.Total.ToString("N2", PtBr), d.Qtd.ToString(),
                "R$ " + d.Ticket.ToString("N2", PtBr), pct.ToString("N1", PtBr) + "%");
        }
        // A bold TOTAL row is added only when there is data. It shows the summed revenue and sale
        // count, leaves the ticket cell blank and always shows 100,0%.
        if (dados.Count > 0)
        {
            int li = grade.Rows.Add("TOTAL", "R$ " + totalGeral.ToString("N2", PtBr), dados.Sum(d => d.Qtd).ToString(), "", "100,0%");
            grade.Rows[li].DefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            grade.Rows[li].DefaultCellStyle.BackColor = Color.FromArgb(245, 247, 250);
        }
        // Column 0 gets its header set again on every fill, so it keeps the label for this
        // section.
        if (grade.Columns.Count > 0) grade.Columns[0].HeaderText = rotuloCol;
    }

    // --- Mês a mês ---
    private void MontarMesAMes()
    {
        // Removing the controls throws away the previous table before the new one is added.
        _mesBox.Controls.Clear();
        var hoje = DateTime.Today;
        var atual = QuaviVex.Core.Data.ComparativosRepositorio.TotaisMes(hoje.Year, hoje.Month);
        // AddMonths(-1) handles the year boundary: in January it gives December of the previous
        // year.
        var ant = hoje.AddMonths(-1);
        var anterior = QuaviVex.Core.Data.ComparativosRepositorio.TotaisMes(ant.Year, ant.Month);
        var anoPassado = QuaviVex.Core.Data.ComparativosRepositorio.TotaisMes(hoje.Year - 1, hoje.Month);

        // Example: a current total of 1200 against 1000 gives +20, shown as "▲ 20,0% vs mês
        // anterior". When the previous month's total is zero, the variation is 0 and no subtitle
        // appears.
        decimal variacao = anterior.Total > 0 ? (atual.Total - anterior.Total) / anterior.Total * 100m : 0m;
        string subAtual = anterior.Total > 0 ? $"{(variacao >= 0 ? "▲" : "▼")} {Math.Abs(variacao):N1}% vs mês anterior" : "";

        var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent };
        for (int i = 0; i < 3; i++) tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        // Only this card passes destaque, so only the current month gets a colored border. For the
        // other two cards the trailing true is subPositivo, which shows their subtitle in green.
        tbl.Controls.Add(CardMes(atual, UiTheme.Verde, subAtual, variacao >= 0, true), 0, 0);
        tbl.Controls.Add(CardMes(anterior, UiTheme.Primaria, "", true), 1, 0);
        tbl.Controls.Add(CardMes(anoPassado, Color.FromArgb(120, 120, 140), "mesmo mês do ano passado", true), 2, 0);
        _mesBox.Controls.Add(tbl);
    }

    private Control CardMes(QuaviVex.Core.Data.ComparativosRepositorio.Linha l, Color cor, string sub, bool subPositivo, bool destaque = false)
    {
        var p = new PainelArredondado { Margin = new Padding(6), Raio = 12, BackColor = Color.White };
        p.CorBorda = destaque ? cor : UiTheme.Borda;
        p.Padding = new Padding(16, 10, 16, 10);
        p.Dock = DockStyle.Fill;

        var lblPeriodo = new Label { Text = l.Rotulo.ToUpperInvariant(), AutoSize = false, Dock = DockStyle.Top, Height = 20, ForeColor = UiTheme.Sub, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold) };
        var lblTotal = new Label { Text = "R$ " + l.Total.ToString("N2", PtBr), AutoSize = false, Dock = DockStyle.Top, Height = 34, ForeColor = cor, Font = new Font("Segoe UI", 18f, FontStyle.Bold) };
        var lblLine = new Label { Text = $"{l.Qtd} vendas · ticket R$ {l.Ticket.ToString("N2", PtBr)}", AutoSize = false, Dock = DockStyle.Top, Height = 20, ForeColor = UiTheme.Texto, Font = UiTheme.Base };
        var lblSub = new Label { Text = sub, AutoSize = false, Dock = DockStyle.Top, Height = 20, ForeColor = subPositivo ? UiTheme.Verde : UiTheme.Vermelho, Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold) };

        // The labels are added from bottom to top. With top docking this places the period label
        // first, then the total, then the sales line, then the subtitle.
        p.Controls.Add(lblSub);
        p.Controls.Add(lblLine);
        p.Controls.Add(lblTotal);
        p.Controls.Add(lblPeriodo);
        return p;
    }

    // --- Cartões ---
    private Control CartaoSecao(string titulo, Control conteudo, int altura)
    {
        // Height is fixed for each card. The width is set later by AjustarLarguras.
        var card = new PainelArredondado { Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(14, 10, 14, 12), Height = altura, Margin = new Padding(0, 0, 0, 14) };
        conteudo.Dock = DockStyle.Fill;
        // The content is added before the title, so the title docks at the top and the content
        // fills the rest of the card.
        card.Controls.Add(conteudo);
        card.Controls.Add(TituloSecao(titulo));
        return card;
    }

    private Control CartaoGrafico(string titulo, GraficoBarras g, DataGridView grade, string rotuloCol)
    {
        var area = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        g.Height = 196; g.Dock = DockStyle.Top;
        grade.Dock = DockStyle.Fill;
        ConfigurarGrade(grade, rotuloCol);
        // The grid is added first and the chart second, so the chart takes the top 196 pixels and
        // the grid fills the remaining height of the 430-pixel card.
        area.Controls.Add(grade);
        area.Controls.Add(g);
        return CartaoSecao(titulo, area, 430);
    }

    private static Label TituloSecao(string texto) => new()
    {
        Text = texto, Dock = DockStyle.Top, Height = 26, ForeColor = UiTheme.Texto,
        Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
    };

    private static void ConfigurarGrade(DataGridView grade, string rotuloCol)
    {
        // The column order matches the order of values in Preencher's Rows.Add: label, revenue,
        // count, ticket, share. The fill weights add up to 100.
        grade.Columns.Clear();
        grade.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rot", HeaderText = rotuloCol, FillWeight = 34f });
        AdicionarColuna(grade, "Total", "Faturamento", 20, direita: true);
        AdicionarColuna(grade, "Qtd", "Nº vendas", 14, direita: true);
        AdicionarColuna(grade, "Ticket", "Ticket médio", 18, direita: true);
        AdicionarColuna(grade, "Pct", "Part.", 14, direita: true);
    }

    /// Faz cada cartão ocupar a largura disponível do painel.
    private void AjustarLarguras()
    {
        // The usable width is the client width minus the body's own padding. For example, 1000
        // minus 16 and 16 gives 968. A width under 300 is ignored, which keeps the layout from
        // shrinking while the control is tiny or not yet laid out.
        var w = _body.ClientSize.Width - _body.Padding.Left - _body.Padding.Right;
        if (w < 300) return;
        foreach (Control c in _body.Controls)
            c.Width = w - c.Margin.Horizontal;
    }

    // --- Factories ---
    private static DateTimePicker NovoData() => new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Width = 110 };

    private static DataGridView NovaGrade()
    {
        var t = new DataGridView();
        UiTheme.EstilizarGrade(t);
        t.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // With AllowUserToAddRows off there is no blank new-row placeholder, so the grid holds
        // only data rows and the TOTAL row.
        t.ReadOnly = true; t.AllowUserToAddRows = false; t.RowHeadersVisible = false;
        t.MultiSelect = false; t.AllowUserToResizeRows = false;
        return t;
    }

    /// <summary>
    /// Each column added here is sized by its fill weight relative to the others, and can be
    /// aligned right for numbers.
    /// </summary>
    internal static void AdicionarColuna(DataGridView grade, string nome, string cabecalho, int peso, bool direita)
    {
        var c = new DataGridViewTextBoxColumn { Name = nome, HeaderText = cabecalho, FillWeight = peso };
        if (direita) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        grade.Columns.Add(c);
    }
}
