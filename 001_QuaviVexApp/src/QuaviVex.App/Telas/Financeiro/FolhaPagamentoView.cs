/*
 * A WinForms screen that closes out three kinds of payroll and turns each into a payable title
 * (Tipo "PAGAR") saved through repositories; it never pays anything itself. Three panels share one
 * body: piece-rate production, fixed salary and courier commission. The pill buttons switch
 * between them through MostrarAba. Each panel reloads a summary from its repository into a list
 * field (_dadosProd, _dadosFixo, _dadosEnt) whose order matches the grid rows, and the action
 * buttons read the selected or listed entries back from that list. Production and fixed titles
 * pass dates as "dd/MM/yyyy" strings. The courier repository takes DateTime values.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Folha de Pagamento — fecha e contabiliza a remuneração dos colaboradores, em duas
/// "abas" na mesma tela:
///  - Produção: pago por unidade (lançamentos em Produção por Colaborador);
///  - Salário fixo (CLT ou PJ): folha mensal/quinzenal/semanal/diária informada.
///  Também apura a comissão de entregadores (calculada na Expedição — Entregadores).
/// Tudo gera TÍTULO A PAGAR no Contas a Pagar; quem paga é o Contas a Pagar. A folha
/// não movimenta caixa diretamente.
/// </summary>
public sealed class FolhaPagamentoView : UserControl
{
    /// <summary>
    /// Shown as the header title and also passed to PermUi.PodeInserir as the permission key before
    /// any title is generated.
    /// </summary>
    private const string Modulo = "Folha de Pagamento";
    /// <summary>
    /// Used for every money and quantity format (N0/N2) and for parsing typed days in Dec, so
    /// 1234.5 shows as "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly Panel _pnlProducao;
    private readonly Panel _pnlFixo;
    private readonly BotaoArredondado _tabProd;
    private readonly BotaoArredondado _tabFixo;
    // ---- Produção ----
    private readonly DateTimePicker _dtDe;
    private readonly DateTimePicker _dtAte;
    private readonly DataGridView _gridProd;
    private readonly Label _lblResumoProd;
    /// <summary>
    /// Last production summary loaded by AtualizarProducao. Grid rows are added in the same order,
    /// and ProdSelecionado finds the entry by matching the hidden Id cell.
    /// </summary>
    private List<(int Id, string Nome, decimal Qtd, decimal Total)> _dadosProd = new();
    // ---- Fixo ----
    private readonly ComboArredondado _cboPeriodicidade;
    private readonly CaixaArredondada _txtCompetencia;
    private readonly DateTimePicker _dtVencFixo;
    private readonly DataGridView _gridFixo;
    private readonly Label _lblResumoFixo;
    /// <summary>
    /// Row i of _gridFixo is built from element i of this list, and sorting is disabled, so
    /// index-based lookups (ValorLinhaFixo, RecalcularFixo, HoleriteFixo) stay aligned.
    /// </summary>
    private List<Colaborador> _dadosFixo = new();

    // ---- Entregadores ----
    private readonly Panel _pnlEntreg;
    private readonly BotaoArredondado _tabEntreg;
    private readonly DateTimePicker _dtDeEnt;
    private readonly DateTimePicker _dtAteEnt;
    private readonly DateTimePicker _dtVencEnt;
    private readonly DataGridView _gridEntreg;
    private readonly Label _lblResumoEnt;
    /// <summary>
    /// Replaced on every AtualizarEntregadores. GerarEntregadores reloads it first, so titles use
    /// the pickers' current range.
    /// </summary>
    private List<(int Id, string Nome, int Entregas, decimal Valor)> _dadosEnt = new();

    /// <summary>
    /// Builds the tab bar and the three panels, shows the production tab, then loads all three
    /// grids so each tab already has data when first opened.
    /// </summary>
    public FolhaPagamentoView()
    {
        // Construídos antes de MontarProducao/MontarFixo/MontarEntregadores (usados lá).
        _pnlProducao = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _pnlFixo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _dtDe = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 118, Font = UiTheme.Base };
        _dtAte = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 118, Font = UiTheme.Base };
        _gridProd = new DataGridView();
        _lblResumoProd = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, BackColor = Color.Transparent };
        _dadosProd = new List<(int, string, decimal, decimal)>();
        _cboPeriodicidade = new ComboArredondado();
        _txtCompetencia = new CaixaArredondada(false);
        _dtVencFixo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 118, Font = UiTheme.Base };
        _gridFixo = new DataGridView();
        _lblResumoFixo = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, BackColor = Color.Transparent };
        _dadosFixo = new List<Colaborador>();

        // ---- Entregadores (construídos antes de MontarEntregadores) ----
        _pnlEntreg = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _dtDeEnt = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 118, Font = UiTheme.Base };
        _dtAteEnt = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 118, Font = UiTheme.Base };
        _dtVencEnt = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 118, Font = UiTheme.Base };
        _gridEntreg = new DataGridView();
        _lblResumoEnt = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, BackColor = Color.Transparent };
        _dadosEnt = new();

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Fixed header strip with the module title. It is added to Controls last, so docking
        // places it at the very top.
        var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        top.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🧾", Modulo));

        // Tab strip. The Fill body is added before the two Top panels so docking lays out top
        // first, then tabBar, and body takes the space left.
        var tabBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 8) };
        _tabProd = TabPill("Produção");
        _tabFixo = TabPill("Salário Fixo");
        _tabEntreg = TabPill("Entregadores");
        _tabProd.Left = 24;
        // Tabs are placed left to right with an 8 px gap; each Right edge comes from the width
        // TabPill measured from the text.
        _tabFixo.Left = _tabProd.Right + 8;
        _tabEntreg.Left = _tabFixo.Right + 8;
        _tabProd.Click += (_, _) => MostrarAba(0);
        _tabFixo.Click += (_, _) => MostrarAba(1);
        _tabEntreg.Click += (_, _) => MostrarAba(2);
        tabBar.Controls.AddRange(new Control[] { _tabProd, _tabFixo, _tabEntreg });

        var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        MontarProducao();
        MontarFixo();
        MontarEntregadores();

        body.Controls.Add(_pnlProducao);
        body.Controls.Add(_pnlFixo);
        body.Controls.Add(_pnlEntreg);
        Controls.Add(body); Controls.Add(tabBar); Controls.Add(top);

        // Selecting tab 0 before loading ensures only the production panel is visible and in front
        // while the grids fill.
        MostrarAba(0);
        AtualizarProducao();
        AtualizarFixo();
        AtualizarEntregadores();
    }

    // ================= Aba Produção =================

    private void MontarProducao()
    {
        var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 6) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false };
        var hoje = DateTime.Today;
        // The default period runs from the first day of the current month to today.
        _dtDe.Value = new DateTime(hoje.Year, hoje.Month, 1);
        _dtAte.Value = hoje;
        _dtDe.Margin = _dtAte.Margin = new Padding(0, 6, 12, 0);
        var atualizar = UiTheme.BotaoPrimario("Atualizar");
        atualizar.Height = 38;
        atualizar.Margin = new Padding(0, 4, 0, 0);
        atualizar.Click += (_, _) => { AtualizarProducao(); };
        bar.Controls.Add(Rot("Período:")); bar.Controls.Add(_dtDe);
        bar.Controls.Add(Rot("até")); bar.Controls.Add(_dtAte);
        bar.Controls.Add(atualizar);
        top.Controls.Add(bar);

        var grid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 4) };
        _gridProd.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_gridProd);
        _gridProd.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridProd.MultiSelect = false;
        // Hidden column holding the collaborator id, which ProdSelecionado uses to map the current
        // row back to _dadosProd.
        _gridProd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _gridProd.Columns.Add(Coluna("Nome", "Colaborador", 46));
        _gridProd.Columns.Add(ColDir("Qtd", "Qtd produzida", 24));
        _gridProd.Columns.Add(ColDir("Total", "A pagar", 30));
        // RowIndex is -1 for a header double-click, which is ignored.
        _gridProd.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerLancamentos(); };
        grid.Controls.Add(_gridProd);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblResumoProd.Location = new Point(24, 20);
        var btnVer = UiTheme.BotaoSecundario("Ver lançamentos");
        var btnHol = UiTheme.BotaoSecundario("Holerite");
        var btnGerar = UiTheme.BotaoPrimario("Gerar pagamento", UiTheme.Acento);
        var btnTodos = UiTheme.BotaoSecundario("Gerar todos");
        btnVer.Click += (_, _) => VerLancamentos();
        btnHol.Click += (_, _) => HoleriteProducao();
        btnGerar.Click += (_, _) => GerarProducaoSelecionado();
        btnTodos.Click += (_, _) => GerarProducaoTodos();
        bottom.Controls.Add(UiTheme.BarraDireita(btnGerar, btnTodos, btnHol, btnVer));
        bottom.Controls.Add(_lblResumoProd);

        _pnlProducao.Controls.Add(grid);
        _pnlProducao.Controls.Add(top);
        _pnlProducao.Controls.Add(bottom);
    }

    private void AtualizarProducao()
    {
        var de = _dtDe.Value.Date;
        var ate = _dtAte.Value.Date;
        // A reversed range only warns; the grid and _dadosProd keep their previous contents.
        if (ate < de) { Aviso("A data final não pode ser antes da inicial."); return; }

        // The repository receives both ends as "dd/MM/yyyy" strings. Each summary row is flattened
        // into the tuple the grid and the selection code use.
        _dadosProd = ProducaoColaboradorRepositorio.ResumoNaoApurado(de.ToString("dd/MM/yyyy"), ate.ToString("dd/MM/yyyy"))
            .Select(x => (x.ColaboradorId, x.Nome, x.Quantidade, x.Total)).ToList();
        _gridProd.Rows.Clear();
        foreach (var x in _dadosProd)
            _gridProd.Rows.Add(x.Id, x.Nome, x.Qtd.ToString("N0", PtBr), "R$ " + x.Total.ToString("N2", PtBr));
        var total = _dadosProd.Sum(d => d.Total);
        _lblResumoProd.Text = $"Colaboradores: {_dadosProd.Count}    ·    Total a pagar (produção): R$ {total.ToString("N2", PtBr)}";
    }

    private (int Id, string Nome, decimal Qtd, decimal Total)? ProdSelecionado()
    {
        // The Id cell holds the boxed int added in AtualizarProducao, so Equals matches it against
        // d.Id. With no current row the index is -1.
        var i = _gridProd.CurrentRow is { } r ? _dadosProd.FindIndex(d => Equals(d.Id, r.Cells["Id"].Value)) : -1;
        // Returns null when nothing is selected or no entry matched.
        return (i >= 0 && i < _dadosProd.Count) ? _dadosProd[i] : null;
    }

    private void VerLancamentos()
    {
        var s = ProdSelecionado(); if (s is null) return;
        // Reads the pickers at click time, not the range last loaded into the grid, and shows that
        // collaborator's unsettled entries in a dialog.
        var lanc = ProducaoColaboradorRepositorio.NaoApuradas(s.Value.Id, _dtDe.Value.ToString("dd/MM/yyyy"), _dtAte.Value.ToString("dd/MM/yyyy"));
        using var dlg = new ProducaoLancamentosDialog(s.Value.Nome, lanc);
        dlg.ShowDialog(this);
    }

    private void GerarProducaoSelecionado()
    {
        var s = ProdSelecionado();
        // Rows whose summary total is zero or negative generate nothing.
        if (s is null || s.Value.Total <= 0) return;
        // The permission check comes after a valid selection and before the due-date dialog opens.
        if (!PermUi.PodeInserir(this, Modulo)) return;
        // The dialog shows the summary total; only its Vencimento string is used afterwards.
        using var dlg = new GerarFolhaDialog($"Produção · {s.Value.Nome}", s.Value.Total);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // GerarProducao re-queries the entries, so the title value is recomputed from the database
        // rather than taken from the grid.
        GerarProducao(s.Value.Id, s.Value.Nome, dlg.Vencimento);
        Aviso($"Pagamento de produção gerado para {s.Value.Nome}.\nO pagamento é feito no Contas a Pagar.");
        // Reloading lets the grid reflect whatever GerarPagamento changed for those entries.
        AtualizarProducao();
    }

    private void GerarProducaoTodos()
    {
        // Returns silently when the list is empty, before any permission check or prompt.
        if (_dadosProd.Count == 0) return;
        if (!PermUi.PodeInserir(this, Modulo)) return;
        // The total of all listed rows, e.g. 3 collaborators with 100, 250 and 50 give R$ 400,00
        // in the prompt and the dialog.
        var total = _dadosProd.Sum(d => d.Total);
        if (MessageBox.Show(this, $"Gerar o pagamento de produção de {_dadosProd.Count} colaborador(es), total R$ {total.ToString("N2", PtBr)}?",
                "Folha de Produção", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // One due-date dialog serves every collaborator, so all titles share the same Vencimento.
        using var dlg = new GerarFolhaDialog($"Produção · {_dadosProd.Count} colaboradores", total);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Iterates a copy of the list. Collaborators whose recomputed value is zero are skipped
        // inside GerarProducao without notice.
        foreach (var d in _dadosProd.ToList())
            GerarProducao(d.Id, d.Nome, dlg.Vencimento);
        Aviso("Pagamentos de produção gerados. O pagamento é feito no Contas a Pagar.");
        AtualizarProducao();
    }

    /// <summary>
    /// Builds one production title per collaborator from the entries still unsettled in the picker
    /// range, then hands the title and those entry ids to the repository together.
    /// </summary>
    private void GerarProducao(int colabId, string nome, string vencimento)
    {
        // Formatting to "dd/MM/yyyy" drops the time part of the picker value.
        var de = _dtDe.Value.ToString("dd/MM/yyyy");
        var ate = _dtAte.Value.ToString("dd/MM/yyyy");
        var lanc = ProducaoColaboradorRepositorio.NaoApuradas(colabId, de, ate);
        // Nothing is created when no entry is left, e.g. after a previous generation for the same
        // range.
        if (lanc.Count == 0) return;
        // The value is the sum of the entry totals, e.g. entries of 40, 35 and 25 give a title of
        // 100. The document field is left empty.
        var valor = lanc.Sum(l => l.ValorTotal);
        if (valor <= 0) return;
        var titulo = MontarTitulo(nome, valor, $"Produção {nome} · {de} a {ate}", "FOLHA_PRODUCAO", colabId, "", vencimento);
        // Passes only the ids of the entries that were summed, so the title and the settled
        // entries match.
        ProducaoColaboradorRepositorio.GerarPagamento(titulo, lanc.Select(l => l.Id));
    }

    /// <summary>
    /// Prints a pay slip for the selected production row. CLT collaborators get the receipt dialog
    /// instead.
    /// </summary>
    private void HoleriteProducao()
    {
        var s = ProdSelecionado(); if (s is null) return;
        var colab = ColaboradorRepositorio.Obter(s.Value.Id);
        if (colab is null) return;
        // CLT: o holerite é o recibo de pagamento (salário fixo / 13º).
        if (colab.Clt) { AbrirReciboClt(colab, _dtDe.Value.ToString("MM/yyyy")); return; }

        var de = _dtDe.Value.ToString("dd/MM/yyyy");
        var ate = _dtAte.Value.ToString("dd/MM/yyyy");
        var lanc = ProducaoColaboradorRepositorio.NaoApuradas(s.Value.Id, de, ate);
        var linhas = new List<HoleriteImpressao.Linha>();
        // One slip line per product name, summing quantity and value across that product's
        // entries.
        foreach (var g in lanc.GroupBy(l => l.ProdutoNome))
        {
            var qtd = g.Sum(x => x.Quantidade);
            var total = g.Sum(x => x.ValorTotal);
            // The unit price is derived, e.g. 50 units totalling 125 give R$ 2,50. A zero quantity
            // avoids division and shows 0.
            var unit = qtd > 0 ? total / qtd : 0m;
            linhas.Add(new HoleriteImpressao.Linha($"Produção: {g.Key}", $"{qtd.ToString("N0", PtBr)} un × R$ {unit.ToString("N2", PtBr)}", total));
        }
        // Adds the fixed salary only for fixed-pay collaborators whose periodicity is not "Diária"
        // and whose value is positive; a daily rate needs days that this tab does not have.
        if (colab.RemuneracaoFixa && colab.PeriodicidadeFixa != "Diária" && colab.ValorFixo > 0)
            linhas.Add(new HoleriteImpressao.Linha($"Salário ({colab.PeriodicidadeFixa})", "", colab.ValorFixo));
        // With no product lines and no fixed line there is nothing to print.
        if (linhas.Count == 0) { Aviso("Sem lançamentos de produção no período para o holerite."); return; }

        HoleriteImpressao.Mostrar(this, colab, $"{de} a {ate}", linhas);
    }

    // ================= Aba Salário Fixo =================

    private void MontarFixo()
    {
        var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 6) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false };
        _cboPeriodicidade.Width = 170; _cboPeriodicidade.Height = 38;
        _cboPeriodicidade.Margin = new Padding(0, 6, 12, 0);
        // DropDownList prevents free text, so the filter is always one of the five listed items.
        _cboPeriodicidade.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboPeriodicidade.Items.AddRange(new object[] { "Todas", "Mensal", "Quinzenal", "Semanal", "Diária" });
        _cboPeriodicidade.SelectedIndex = 0;
        // Changing the periodicity reloads the grid immediately, discarding any days typed for
        // daily rows.
        _cboPeriodicidade.Combo.SelectedIndexChanged += (_, _) => AtualizarFixo();
        _txtCompetencia.Width = 120; _txtCompetencia.Height = 34;
        _txtCompetencia.Margin = new Padding(0, 8, 12, 0);
        // Competence is free text defaulting to the current month. It is used as typed in
        // descriptions, as the title document and for the CLT receipt.
        _txtCompetencia.Text = DateTime.Today.ToString("MM/yyyy");
        _dtVencFixo.Value = DateTime.Today;
        _dtVencFixo.Margin = new Padding(0, 8, 12, 0);
        var atualizar = UiTheme.BotaoPrimario("Atualizar");
        atualizar.Height = 38;
        atualizar.Margin = new Padding(0, 4, 0, 0);
        atualizar.Click += (_, _) => AtualizarFixo();
        bar.Controls.Add(Rot("Periodicidade:")); bar.Controls.Add(_cboPeriodicidade);
        bar.Controls.Add(Rot("Competência:")); bar.Controls.Add(_txtCompetencia);
        bar.Controls.Add(Rot("Vencimento:")); bar.Controls.Add(_dtVencFixo);
        bar.Controls.Add(atualizar);
        top.Controls.Add(bar);

        var grid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 4) };
        _gridFixo.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_gridFixo);
        _gridFixo.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridFixo.MultiSelect = false;
        // Editing starts on a keystroke or F2, which is how the days of daily-paid rows are
        // entered.
        _gridFixo.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        _gridFixo.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _gridFixo.Columns.Add(Coluna("Nome", "Colaborador", 40));
        _gridFixo.Columns.Add(ColCentro("Periodicidade", "Periodicidade", 18));
        _gridFixo.Columns.Add(ColDir("Dias", "Dias (diária)", 14));
        _gridFixo.Columns.Add(ColDir("Valor", "A pagar", 28));
        // Sorting is disabled so row indexes keep matching _dadosFixo.
        foreach (DataGridViewColumn c in _gridFixo.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        // Only a finished edit in the Dias column triggers a recalculation of that row.
        _gridFixo.CellEndEdit += (_, e) => { if (_gridFixo.Columns[e.ColumnIndex].Name == "Dias") RecalcularFixo(e.RowIndex); };
        grid.Controls.Add(_gridFixo);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblResumoFixo.Location = new Point(24, 20);
        var btnHol = UiTheme.BotaoSecundario("Holerite");
        var btnGerar = UiTheme.BotaoPrimario("Gerar folha", UiTheme.Acento);
        btnHol.Click += (_, _) => HoleriteFixo();
        btnGerar.Click += (_, _) => GerarFixo();
        bottom.Controls.Add(UiTheme.BarraDireita(btnGerar, btnHol));
        bottom.Controls.Add(_lblResumoFixo);

        _pnlFixo.Controls.Add(grid);
        _pnlFixo.Controls.Add(top);
        _pnlFixo.Controls.Add(bottom);
    }

    /// <summary>
    /// Reloads active fixed-pay collaborators filtered by periodicity and rebuilds the grid,
    /// resetting all typed days.
    /// </summary>
    private void AtualizarFixo()
    {
        // "Todas" keeps every periodicity; any other item must equal PeriodicidadeFixa exactly.
        var filtro = _cboPeriodicidade.SelectedItem?.ToString() ?? "Todas";
        _dadosFixo = ColaboradorRepositorio.Listar(somenteAtivos: true)
            .Where(c => c.RemuneracaoFixa && (filtro == "Todas" || c.PeriodicidadeFixa == filtro))
            .ToList();
        _gridFixo.Rows.Clear();
        foreach (var c in _dadosFixo)
        {
            var diaria = c.PeriodicidadeFixa == "Diária";
            // Daily rows start with "0" days and R$ 0,00 until days are typed. Other rows show an
            // em dash and their fixed value.
            var row = _gridFixo.Rows.Add(c.Id, c.Nome, c.PeriodicidadeFixa, diaria ? "0" : "—", "R$ " + (diaria ? 0m : c.ValorFixo).ToString("N2", PtBr));
            // Only daily rows leave the days cell editable. Other rows lock it and grey the dash.
            _gridFixo.Rows[row].Cells["Dias"].ReadOnly = !diaria;
            if (!diaria) _gridFixo.Rows[row].Cells["Dias"].Style.ForeColor = UiTheme.Sub;
        }
        AtualizarResumoFixo();
    }

    private void RecalcularFixo(int rowIndex)
    {
        // Guards against the -1 index and against rows beyond the loaded list.
        if (rowIndex < 0 || rowIndex >= _dadosFixo.Count) return;
        var c = _dadosFixo[rowIndex];
        if (c.PeriodicidadeFixa != "Diária") return;
        // Dec parses the typed text in pt-BR, e.g. "22" at a daily rate of 120 gives R$ 2.640,00.
        // Unparseable text counts as 0 days.
        var dias = Dec(_gridFixo.Rows[rowIndex].Cells["Dias"].Value?.ToString());
        _gridFixo.Rows[rowIndex].Cells["Valor"].Value = "R$ " + (c.ValorFixo * dias).ToString("N2", PtBr);
        AtualizarResumoFixo();
    }

    /// <summary>Valor a pagar daquele colaborador na folha (diária usa os dias informados).</summary>
    private decimal ValorLinhaFixo(int i)
    {
        // Days are read from the grid cell, not stored elsewhere, so the grid is the only source
        // of worked days.
        var c = _dadosFixo[i];
        return c.PeriodicidadeFixa == "Diária"
            ? c.ValorFixo * Dec(_gridFixo.Rows[i].Cells["Dias"].Value?.ToString())
            : c.ValorFixo;
    }

    private void AtualizarResumoFixo()
    {
        decimal total = 0;
        // The total is recomputed over every row, including daily rows still at zero.
        for (int i = 0; i < _dadosFixo.Count; i++) total += ValorLinhaFixo(i);
        _lblResumoFixo.Text = $"Colaboradores: {_dadosFixo.Count}    ·    Total da folha fixa: R$ {total.ToString("N2", PtBr)}";
    }

    private void GerarFixo()
    {
        // The empty check runs before the permission check, so an empty filter only informs.
        if (_dadosFixo.Count == 0) { Aviso("Nenhum colaborador com salário fixo neste filtro."); return; }
        if (!PermUi.PodeInserir(this, Modulo)) return;
        // Competence is trimmed and then used as typed, with no format check.
        var comp = _txtCompetencia.Text.Trim();
        var vencimento = _dtVencFixo.Value.ToString("dd/MM/yyyy");
        var lista = new List<(Colaborador C, decimal V)>();
        for (int i = 0; i < _dadosFixo.Count; i++)
        {
            var valor = ValorLinhaFixo(i);
            // Rows with zero value, typically daily rows without days, are left out of the titles.
            if (valor > 0) lista.Add((_dadosFixo[i], valor));
        }
        // When every row is zero nothing is generated and the user is told to fill in days.
        if (lista.Count == 0) { Aviso("Nada a gerar (valores zerados — para diaristas informe os dias trabalhados)."); return; }
        var total = lista.Sum(x => x.V);
        if (MessageBox.Show(this, $"Gerar a folha fixa de {lista.Count} colaborador(es)?\n\nCompetência: {comp}\nVencimento: {vencimento}\nTotal: R$ {total.ToString("N2", PtBr)}",
                "Folha Fixa", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // One title per collaborator, all with the same competence as document and the same due
        // date from the picker.
        foreach (var (c, valor) in lista)
            GerarTitulo(c.Nome, valor, $"Folha {c.PeriodicidadeFixa} {c.Nome} · {comp}", "FOLHA_FIXA", c.Id, comp, vencimento);
        // The grid is not reloaded after generating, so typed days and values stay on screen.
        Aviso($"Folha fixa gerada ({lista.Count} título(s) a pagar).\nO pagamento é feito no Contas a Pagar.");
    }

    private void HoleriteFixo()
    {
        // Uses the current row index directly, relying on the grid and _dadosFixo sharing order.
        var i = _gridFixo.CurrentRow?.Index ?? -1;
        if (i < 0 || i >= _dadosFixo.Count) return;
        var colab = _dadosFixo[i];
        // CLT: o holerite é o recibo de pagamento (salário fixo / 13º).
        if (colab.Clt) { AbrirReciboClt(colab, _txtCompetencia.Text.Trim()); return; }

        var valor = ValorLinhaFixo(i);
        // A daily row without days has value 0 and prints nothing.
        if (valor <= 0) { Aviso("Valor zerado (para diarista, informe os dias trabalhados)."); return; }
        // Daily rows show "days × rate", e.g. "22 dia(s) × R$ 120,00". Other periodicities leave
        // the detail empty.
        var detalhe = colab.PeriodicidadeFixa == "Diária"
            ? $"{Dec(_gridFixo.Rows[i].Cells["Dias"].Value?.ToString()).ToString("N0", PtBr)} dia(s) × R$ {colab.ValorFixo.ToString("N2", PtBr)}"
            : "";
        var linhas = new List<HoleriteImpressao.Linha> { new($"Salário ({colab.PeriodicidadeFixa})", detalhe, valor) };
        HoleriteImpressao.Mostrar(this, colab, _txtCompetencia.Text.Trim(), linhas);
    }

    /// <summary>Abre o comprovante de pagamento (CLT) para o colaborador, na competência informada.</summary>
    private void AbrirReciboClt(Colaborador colab, string competencia)
    {
        // The receipt is printed only when the dialog returns OK and produced a result.
        using var dlg = new ReciboCltDialog(colab, competencia);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Resultado is { } dados)
            ReciboCltImpressao.Mostrar(this, dados);
    }

    // ================= Aba Entregadores =================

    private void MontarEntregadores()
    {
        var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 6) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false };
        // The courier period also defaults to the first day of the month through today.
        _dtDeEnt.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _dtDeEnt.Margin = new Padding(0, 8, 12, 0);
        _dtAteEnt.Value = DateTime.Today;
        _dtAteEnt.Margin = new Padding(0, 8, 12, 0);
        _dtVencEnt.Value = DateTime.Today;
        _dtVencEnt.Margin = new Padding(0, 8, 12, 0);
        var atualizar = UiTheme.BotaoPrimario("Atualizar");
        atualizar.Height = 38;
        atualizar.Margin = new Padding(0, 4, 0, 0);
        atualizar.Click += (_, _) => AtualizarEntregadores();
        bar.Controls.Add(Rot("Período — De:")); bar.Controls.Add(_dtDeEnt);
        bar.Controls.Add(Rot("Até:")); bar.Controls.Add(_dtAteEnt);
        bar.Controls.Add(Rot("Vencimento:")); bar.Controls.Add(_dtVencEnt);
        bar.Controls.Add(atualizar);
        top.Controls.Add(bar);

        var grid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 4) };
        _gridEntreg.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_gridEntreg);
        _gridEntreg.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridEntreg.MultiSelect = false;
        // The whole grid is read-only; couriers are only listed and paid in bulk.
        _gridEntreg.ReadOnly = true;
        _gridEntreg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _gridEntreg.Columns.Add(Coluna("Nome", "Entregador", 50));
        _gridEntreg.Columns.Add(ColDir("Entregas", "Entregas", 20));
        _gridEntreg.Columns.Add(ColDir("Valor", "A pagar", 30));
        grid.Controls.Add(_gridEntreg);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblResumoEnt.Location = new Point(24, 20);
        var btnGerar = UiTheme.BotaoPrimario("Gerar pagamento", UiTheme.Acento);
        btnGerar.Click += (_, _) => GerarEntregadores();
        bottom.Controls.Add(UiTheme.BarraDireita(btnGerar));
        bottom.Controls.Add(_lblResumoEnt);

        _pnlEntreg.Controls.Add(grid);
        _pnlEntreg.Controls.Add(top);
        _pnlEntreg.Controls.Add(bottom);
    }

    /// <summary>
    /// Reloads the unpaid commission summary for the selected range and rebuilds the grid and the
    /// footer totals of couriers, deliveries and value.
    /// </summary>
    private void AtualizarEntregadores()
    {
        // Unlike the production tab, this repository receives DateTime values, truncated to the
        // date.
        _dadosEnt = ComissaoEntregadorRepositorio.ResumoNaoPago(_dtDeEnt.Value.Date, _dtAteEnt.Value.Date);
        _gridEntreg.Rows.Clear();
        foreach (var d in _dadosEnt)
            _gridEntreg.Rows.Add(d.Id, d.Nome, d.Entregas.ToString(), "R$ " + d.Valor.ToString("N2", PtBr));
        var total = _dadosEnt.Sum(d => d.Valor);
        var entregas = _dadosEnt.Sum(d => d.Entregas);
        _lblResumoEnt.Text = $"Entregadores: {_dadosEnt.Count}    ·    {entregas} entrega(s)    ·    Total a pagar: R$ {total.ToString("N2", PtBr)}";
    }

    private void GerarEntregadores()
    {
        // Reloading first makes the titles match the pickers even if they changed since the last
        // refresh.
        AtualizarEntregadores();
        if (_dadosEnt.Count == 0)
        { Aviso("Nenhuma comissão de entregador a pagar no período.\n\nDefina a comissão no cadastro do entregador (Expedição → Entregadores) e atribua as entregas."); return; }
        if (!PermUi.PodeInserir(this, Modulo)) return;

        var de = _dtDeEnt.Value.Date;
        var ate = _dtAteEnt.Value.Date;
        var vencimento = _dtVencEnt.Value.ToString("dd/MM/yyyy");
        // The period label goes into each description and is also used as the title document.
        var rotuloPeriodo = $"{de:dd/MM/yyyy}–{ate:dd/MM/yyyy}";
        var total = _dadosEnt.Sum(d => d.Valor);
        if (MessageBox.Show(this, $"Gerar o pagamento de {_dadosEnt.Count} entregador(es)?\n\nPeríodo: {rotuloPeriodo}\nVencimento: {vencimento}\nTotal: R$ {total.ToString("N2", PtBr)}",
                "Entregadores", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // For each courier the title is saved first, then that courier's commissions in the range
        // are marked as paid.
        foreach (var x in _dadosEnt)
        {
            GerarTitulo(x.Nome, x.Valor, $"Comissão entregador {x.Nome} · {rotuloPeriodo} ({x.Entregas} entrega(s))",
                        "FOLHA_ENTREGA", x.Id, rotuloPeriodo, vencimento);
            ComissaoEntregadorRepositorio.MarcarPago(x.Id, de, ate);
        }
        Aviso($"Pagamento de entregadores gerado ({_dadosEnt.Count} título(s) a pagar).\nO pagamento é feito no Contas a Pagar.");
        // Reloads so the grid shows the state after MarcarPago.
        AtualizarEntregadores();
    }

    // ---- Compartilhados ----
    private static Titulo MontarTitulo(string nome, decimal valor, string descricao, string origemTipo, int origemId,
                                       string documento, string vencimento) => new()
    {
        Tipo = "PAGAR", Descricao = descricao, OrigemTipo = origemTipo, OrigemId = origemId, Parcela = 1,
        PessoaNome = nome, Documento = documento, Emissao = DateTime.Now.ToString("dd/MM/yyyy"), Vencimento = vencimento, Valor = valor
    };

    /// <summary>
    /// Saves the title built by MontarTitulo: Tipo "PAGAR", single installment, issued today. The
    /// id Salvar returns is not used by any caller here.
    /// </summary>
    private static int GerarTitulo(string nome, decimal valor, string descricao, string origemTipo, int origemId,
                                   string documento, string vencimento)
        => TituloRepositorio.Salvar(MontarTitulo(nome, valor, descricao, origemTipo, origemId, documento, vencimento));

    // ---- Infra ----
    private void MostrarAba(int idx)
    {
        // Exactly one panel is visible, and the matching tab gets the active style.
        _pnlProducao.Visible = idx == 0;
        _pnlFixo.Visible = idx == 1;
        _pnlEntreg.Visible = idx == 2;
        EstiloTab(_tabProd, idx == 0);
        EstiloTab(_tabFixo, idx == 1);
        EstiloTab(_tabEntreg, idx == 2);
        (idx == 0 ? _pnlProducao : idx == 1 ? _pnlFixo : _pnlEntreg).BringToFront();
    }

    /// <summary>
    /// Grey caption label for the filter bars; its top margin lines the text up with the pickers.
    /// </summary>
    private static Label Rot(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTheme.Sub, Margin = new Padding(0, 12, 6, 0), Font = UiTheme.Base };

    /// <summary>
    /// Informational message box used for every warning and confirmation on this screen.
    /// </summary>
    private void Aviso(string msg) => MessageBox.Show(this, msg, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static decimal Dec(string? s)
        => decimal.TryParse(s, NumberStyles.Any, PtBr, out var v) ? v : 0m;

    private BotaoArredondado TabPill(string texto)
    {
        var b = new BotaoArredondado
        {
            Text = texto, Raio = 18, Height = 34, AutoSize = false,
            Font = new Font("Segoe UI Semibold", 9.5F), Cursor = Cursors.Hand,
            BackColor = Color.White, ForeColor = UiTheme.Sub, CorBorda = UiTheme.Borda,
            Top = 4, Padding = new Padding(16, 0, 16, 0)
        };
        // Width is the measured text plus 34 px, covering the 16 px side paddings.
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 34;
        return b;
    }

    private static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        // Active tabs use the primary color with white text; inactive ones are white with grey
        // text and border. Invalidate forces a repaint.
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        b.Invalidate();
    }

    /// <summary>
    /// Read-only text column; FillWeight sets its share of the width relative to the other columns.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Same as Coluna but right-aligned, for quantities and money.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } };

    /// <summary>
    /// Same as Coluna but centered, used for the periodicity column.
    /// </summary>
    private static DataGridViewTextBoxColumn ColCentro(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } };
}
