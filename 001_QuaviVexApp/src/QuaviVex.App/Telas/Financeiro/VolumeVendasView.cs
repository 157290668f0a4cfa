/*
 * Builds a weekly screen that shows sales volume per product, delivery fees, automatic expenses
 * and payroll for a chosen Monday-to-Sunday period, plus an editable table that splits the
 * available profit. Atualizar reads the period from the two date boxes, fetches one summary from
 * VolumeVendasRepositorio, keeps it in _ult and fills every grid and label from it. The
 * profit-split grid and the footer summary are then recomputed from that cached summary on each
 * cell edit, with no new database query. Saving the split, posting an expense or exporting the PDF
 * each end by reloading or re-querying the period.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Services;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Distribuição de Valores POR SEMANA: volume pelos lançamentos de venda × ficha técnica.
/// Semana SEGUNDA→DOMINGO. A distribuição do LUCRO é feita por ajustes do tipo RATEIO.
/// </summary>
public sealed class VolumeVendasView : UserControl
{
    // Largura do conteúdo (margem lateral esq/dir iguais).
    private const int W = 980;

    /// <summary>
    /// The two date boxes hold the period as dd/MM/yyyy text; Periodo parses them on every refresh,
    /// so the text is the only source of the current week.
    /// </summary>
    private readonly CaixaArredondada _txtDe, _txtAte;
    private readonly DataGridView _gridVolume, _gridAuto, _gridRateio;
    private readonly Label _lblEntregas, _lblResumo, _lblPendencias;
    private readonly Panel _corpo;
    /// <summary>
    /// Culture used both to parse dates and to parse and format amounts, so the decimal separator
    /// is a comma (e.g. "0,40").
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Bases do cálculo: código → rótulo legível.</summary>
    private static readonly (string Cod, string Rot)[] Bases =
    {
        ("PACOTE", "R$ por item vendido"),
        ("FIXO", "Valor fixo"),
        ("LUCRO_PCT", "% do lucro"),
        ("ENTREGA_PCT", "% da taxa entrega"),
    };
    /// <summary>
    /// The array holds value tuples, so an unknown code yields a default tuple whose Rot is null,
    /// and the fallback applies: Rotulo("XYZ") gives "Valor fixo". Codigo works the same way in
    /// reverse, falling back to "FIXO".
    /// </summary>
    private static string Rotulo(string cod) => Bases.FirstOrDefault(b => b.Cod == cod).Rot ?? "Valor fixo";
    private static string Codigo(string rot) => Bases.FirstOrDefault(b => b.Rot == rot).Cod ?? "FIXO";

    /// <summary>Tipo dos ajustes que distribuem o lucro.</summary>
    private const string TipoRateio = "RATEIO";

    /// <summary>Resultado da última apuração (usado pela distribuição sem nova ida ao banco).</summary>
    private VolumeResumo? _ult;

    /// <summary>
    /// Controls are created first so that MontarCorpo and the button handlers can refer to them;
    /// the week is set and loaded only at the end of the constructor.
    /// </summary>
    public VolumeVendasView()
    {
        _txtDe = new CaixaArredondada();
        _txtAte = new CaixaArredondada();
        _gridVolume = new DataGridView();
        _gridAuto = new DataGridView();
        _gridRateio = new DataGridView();
        _lblEntregas = new Label();
        _lblResumo = new Label();
        _lblPendencias = new Label();
        _corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true, Padding = new Padding(24, 8, 24, 8) };

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Cabeçalho fixo
        var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("relatorios", "📊", "Distribuição de Valores (semanal)"));

        // Barra de período (semana de SEGUNDA a DOMINGO)
        var topo = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        // The two date fields sit at x 0 and 166, each 150 wide, which is why the buttons start at
        // x 332.
        Campo(topo, "Semana — De", _txtDe, 0, 4, 150);
        Campo(topo, "Até", _txtAte, 166, 4, 150);
        var btnAtual = UiTheme.BotaoSecundario("Semana atual"); btnAtual.Height = 38; btnAtual.Width = 130;
        var btnAnt = UiTheme.BotaoSecundario("Semana anterior"); btnAnt.Height = 38; btnAnt.Width = 150;
        var btn = UiTheme.BotaoPrimario("Atualizar"); btn.Height = 38; btn.Width = 120;
        // Each week button rewrites the date boxes and then reloads; "Semana anterior" steps back
        // 7 days from this week's Monday, not from the dates currently shown.
        btnAtual.Click += (_, _) => { DefinirSemana(DateTime.Today); Atualizar(); };
        btnAnt.Click += (_, _) => { DefinirSemana(InicioSemana(DateTime.Today).AddDays(-7)); Atualizar(); };
        btn.Click += (_, _) => Atualizar();
        topo.Controls.AddRange(new Control[] { btnAtual, btnAnt, btn });
        int px = 332;
        // Buttons are laid out left to right with a 14 px gap: 332, then 332+130+14 = 476, then
        // 476+150+14 = 640.
        foreach (var b in new[] { btnAtual, btnAnt, btn }) { b.Location = new Point(px, 26); px += b.Width + 14; }
        // Resumo + "+ Lançar despesa" ficam FIXOS no rodapé: assim a distribuição do
        // lucro (colunas Descrição/Base/Fator) fica sempre visível, sem rolar a tela.
        var barraResumo = new Panel { Dock = DockStyle.Bottom, Height = 132, BackColor = Color.White };
        // One-pixel strip docked at the top of the footer, acting as a border line above the
        // summary.
        var bloco = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda };
        _lblResumo.Dock = DockStyle.Fill;
        _lblResumo.Padding = new Padding(24, 10, 16, 0);
        _lblResumo.Font = new Font("Segoe UI", 10.5f);
        _lblResumo.ForeColor = UiTheme.Texto;
        var btnDespesa = UiTheme.BotaoSecundario("+ Lançar despesa");
        var btnSalvarRateio = UiTheme.BotaoPrimario("Salvar rateios", UiTheme.Acento);
        var btnExportar = UiTheme.BotaoSecundario("Exportar PDF");
        btnDespesa.Click += (_, _) => LancarDespesa();
        btnSalvarRateio.Click += (_, _) => SalvarRateios();
        btnExportar.Click += (_, _) => ExportarPdf();
        var barraAcoes = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        barraAcoes.Controls.Add(UiTheme.BarraDireita(btnDespesa, btnSalvarRateio, btnExportar));
        barraResumo.Controls.Add(_lblResumo);
        barraResumo.Controls.Add(barraAcoes);
        barraResumo.Controls.Add(bloco);

        MontarCorpo();

        // WinForms docks the last-added controls first, so barraResumo takes the bottom, head then
        // topo take the top, and _corpo, added first, fills whatever space remains.
        Controls.Add(_corpo);
        Controls.Add(topo);
        Controls.Add(head);
        Controls.Add(barraResumo);

        // The date boxes must be filled before Atualizar, because Periodo reads them; the initial
        // load shows the current week.
        DefinirSemana(DateTime.Today);
        Atualizar();
    }

    private void MontarCorpo()
    {
        // Sections are stacked by hand: y is the running top position inside the scrolling body,
        // and each block advances it by its height plus a small gap.
        int y = 4;

        // Secao adds the title label and returns y + 28, so the grid begins just below the title.
        y = Secao("📦  Vendas por produto no período  (vendas + ficha técnica)", y);
        GradeLeitura(_gridVolume);
        _gridVolume.Columns.Add(Col("Produto", "Produto", 330));
        _gridVolume.Columns.Add(ColDir("Qtd", "Qtd vendida", 140));
        _gridVolume.Columns.Add(ColDir("Custo", "Custo (insumo)", 150));
        _gridVolume.Columns.Add(ColDir("Receita", "Receita", 150));
        _gridVolume.Columns.Add(ColDir("Lucro", "Lucro bruto", 150));
        _gridVolume.SetBounds(0, y, W, 220);
        _corpo.Controls.Add(_gridVolume);
        y += 232;

        y = Secao("🛵  Entregas do período", y);
        _lblEntregas.SetBounds(0, y, W, 24);
        _lblEntregas.Font = UiTheme.Base;
        _lblEntregas.ForeColor = UiTheme.Texto;
        _corpo.Controls.Add(_lblEntregas);
        y += 34;

        y = Secao("🧾  Despesas e folha do sistema no período  (automático — Contas a Pagar / Folha)", y);
        GradeLeitura(_gridAuto);
        _gridAuto.Columns.Add(Col("Item", "Item", 620));
        _gridAuto.Columns.Add(ColDir("Valor", "Valor", 300));
        _gridAuto.SetBounds(0, y, W, 150);
        _corpo.Controls.Add(_gridAuto);
        y += 162;

        y = Secao("⚙️  Distribuição do lucro  (para onde vai — base × fator; some do lucro disponível)", y);
        GradeRateio(_gridRateio);
        _gridRateio.SetBounds(0, y, W, 180);
        _corpo.Controls.Add(_gridRateio);
        y += 188;

        // Explicação da distribuição, logo abaixo do quadro.
        var lblFator = new Label
        {
            Text = "Ex.: Reserva de energia → \"R$ por item vendido\" 0,40. Retirada do gestor → \"% do lucro\". Entregador → \"% da taxa entrega\". A soma sai do lucro disponível; o que não for distribuído vira SOBRA.",
            AutoSize = false,
            Font = UiTheme.Rotulo,
            ForeColor = UiTheme.Sub,
            Location = new Point(0, y),
            Size = new Size(W, 36),
        };
        // This text is static help placed directly under the profit-split grid.
        _corpo.Controls.Add(lblFator);
        y += 40;

        y = Secao("⚠  Pendências  (o que preencher para o custo/lucro ficar certo)", y);
        _lblPendencias.SetBounds(0, y, W, 90);
        _lblPendencias.Font = UiTheme.Base;
        _lblPendencias.ForeColor = UiTheme.Texto;
        _corpo.Controls.Add(_lblPendencias);
    }

    // ---------------- Dados ----------------

    private void Atualizar()
    {
        // Every refresh starts from the text boxes; unparseable dates fall back to the current
        // week, as handled in Periodo.
        var (ini0, fim0) = Periodo();
        var r = VolumeVendasRepositorio.Apurar(ini0, fim0);
        // The summary is cached so that AtualizarResumo, RecalcularRateio and
        // ColetarRateioComputado can work from it on later grid edits.
        _ult = r;

        _gridVolume.Rows.Clear();
        foreach (var it in r.Itens)
            _gridVolume.Rows.Add(it.Nome, N(it.Qtd), M(it.CustoInsumo), M(it.Receita), M(it.Lucro));
        // A TOTAL row is added only when there is at least one product, and its values come from
        // the summary's own totals, not from summing the grid rows.
        if (r.Itens.Count > 0)
        {
            var t = _gridVolume.Rows.Add("TOTAL", N(r.QtdPacotes), M(r.CustoInsumo), M(r.Receita), M(r.LucroBruto));
            _gridVolume.Rows[t].DefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            _gridVolume.Rows[t].DefaultCellStyle.BackColor = Color.FromArgb(243, 244, 246);
        }

        _lblEntregas.Text = $"Taxa de entrega arrecadada: R$ {N2(r.TaxaEntrega)}   em   {r.QtdEntregas} entrega(s).";

        _gridAuto.Rows.Clear();
        foreach (var d in r.DespesasSistema) _gridAuto.Rows.Add(d.Descricao, M(d.Valor));
        foreach (var d in r.Recorrentes) _gridAuto.Rows.Add(d.Descricao, M(d.Valor));
        if (r.FolhaSistema > 0) _gridAuto.Rows.Add("Folha de Pagamento (período)", M(r.FolhaSistema));
        // The grid does not allow new rows, so Rows.Count is zero only when nothing was added; a
        // placeholder row is shown in that case.
        if (_gridAuto.Rows.Count == 0) _gridAuto.Rows.Add("(nenhuma despesa/folha lançada no período)", "");

        // The split grid must be reloaded before the footer summary, since AtualizarResumo sums
        // the Valor column that CarregarRateio computes.
        CarregarRateio();
        AtualizarResumo();

        var pend = new List<string>();
        // Only the first 12 products without a recipe are named; any others are left out of the
        // text.
        if (r.ProdutosSemFicha.Count > 0)
            pend.Add("• Sem ficha técnica (o custo fica ZERO e o lucro infla): " + string.Join(", ", r.ProdutosSemFicha.Take(12)) +
                     ".  → Cadastre a receita em Cadastros → Produtos → aba Composição.");
        _lblPendencias.Text = pend.Count == 0 ? "Sem pendências neste período." : string.Join("\n\n", pend);
        // The pending list turns a dark orange when something is missing and a muted colour when
        // it is empty.
        _lblPendencias.ForeColor = pend.Count == 0 ? UiTheme.Sub : Color.FromArgb(154, 52, 18);
    }

    /// <summary>Resumo da distribuição do lucro: lucro disponível → distribuído → sobra.</summary>
    private void AtualizarResumo()
    {
        // Does nothing until the first Atualizar has cached a summary.
        var r = _ult; if (r == null) return;
        decimal rateios = RecalcularRateio();
        decimal despAuto = r.DespesasSistemaTotal + r.RecorrentesTotal;
        decimal distribuido = rateios + despAuto + r.FolhaSistema;
        // Delivery fees count as available money alongside gross profit. Example: gross profit
        // 1.000 and fees 200 give 1.200 available; splits 300, expenses 400 and payroll 600 total
        // 1.300 distributed, leaving a balance of −100.
        decimal disponivel = r.LucroBruto + r.TaxaEntrega;
        decimal sobra = disponivel - distribuido;
        _lblResumo.Text =
            $"Receita R$ {N2(r.Receita)}  −  Custo insumo R$ {N2(r.CustoInsumo)}  =  Lucro bruto R$ {N2(r.LucroBruto)}    (+ entregas R$ {N2(r.TaxaEntrega)})\n" +
            $"DISPONÍVEL PARA DISTRIBUIR:  R$ {N2(disponivel)}\n" +
            $"DISTRIBUÍDO:  R$ {N2(distribuido)}  (rateios {N2(rateios)} + despesas {N2(despAuto)} + folha {N2(r.FolhaSistema)})      ·      SOBRA:  R$ {N2(sobra)}";
        // A negative balance, as in that example, turns the whole summary red.
        _lblResumo.ForeColor = sobra < 0 ? UiTheme.Vermelho : UiTheme.Texto;
    }

    private void SalvarRateios()
    {
        // Stops here when PermUi.PodeSalvar returns false, so nothing is written.
        if (!PermUi.PodeSalvar(this, "Caixa", false)) return;
        // Only rows with a non-blank description are saved (see ColetarRateio); the repository
        // receives the full list under the RATEIO type.
        VolumeVendasRepositorio.SalvarRateio(TipoRateio, ColetarRateio());
        // Reloading reads the split rows back from the repository, so the grid then shows exactly
        // what was stored.
        Atualizar();
        MessageBox.Show(this, "Rateios salvos (valem para todas as semanas).", "Distribuição de Valores", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ExportarPdf()
    {
        var (ini, fim) = Periodo();
        // Queries the period again instead of reusing _ult, so the PDF follows the dates currently
        // typed even if Atualizar was not clicked after editing them.
        _ult = VolumeVendasRepositorio.Apurar(ini, fim);
        RecalcularRateio(); // preenche o Valor da linha com o cálculo atual
        try
        {
            Cursor = Cursors.WaitCursor;
            // Any failure while building or opening the PDF is shown as a warning, and the finally
            // block restores the cursor in every case.
            DistribuicaoPdf.GerarEAbrir(ini, fim, _ult, ColetarRateioComputado());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Falha ao gerar o relatório:\n\n" + ex.Message, "Distribuição de Valores",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Rateios da grade com o valor JÁ calculado (só para o PDF).</summary>
    private List<DistribuicaoPdf.LinhaRateio> ColetarRateioComputado()
    {
        var lista = new List<DistribuicaoPdf.LinhaRateio>();
        var r = _ult;
        // An empty list is returned before any data has been loaded.
        if (r == null) return lista;
        foreach (DataGridViewRow row in _gridRateio.Rows)
        {
            if (row.IsNewRow) continue;
            string desc = row.Cells["Descricao"].Value?.ToString()?.Trim() ?? "";
            // Blank descriptions are skipped, matching what SalvarRateios stores.
            if (desc.Length == 0) continue;
            string rot = row.Cells["Base"].Value?.ToString() ?? "Valor fixo";
            // The row keeps the readable label for the PDF, while the value is computed from the
            // code mapped by Codigo and the parsed factor.
            var a = new AjusteSemana { Descricao = desc, Base = Codigo(rot), Fator = Dec(row.Cells["Fator"].Value?.ToString()) };
            lista.Add(new DistribuicaoPdf.LinhaRateio(desc, rot, a.Fator, VolumeVendasRepositorio.Calcular(a, r)));
        }
        return lista;
    }

    // ---------------- Lançar despesa ----------------

    /// <summary>Lançamento rápido de despesa do período: grava um título a pagar
    /// ou, se recorrente, uma conta recorrente mensal.</summary>
    private void LancarDespesa()
    {
        // Stops here without opening the dialog when PermUi.PodeInserir returns false.
        if (!PermUi.PodeInserir(this, "Contas a Pagar")) return;
        var (ini, fim) = Periodo();
        // Suggests today as the due date when it falls inside the shown week, otherwise the last
        // day of the week; e.g. browsing last week proposes that Sunday.
        var venc = DateTime.Today >= ini && DateTime.Today <= fim ? DateTime.Today : fim;
        using var dlg = new LancarDespesaDialog(venc);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        if (dlg.Recorrente)
        {
            // A recurring expense becomes a monthly account due on the chosen day of the month,
            // with the chosen date as its next due date.
            ContaRecorrenteRepositorio.Salvar(new QuaviVex.Core.Models.ContaRecorrente
            {
                Descricao = dlg.Descricao, Valor = dlg.Valor,
                Periodicidade = "MENSAL", DiaVencimento = dlg.Vencimento.Day,
                ProximoVencimento = dlg.Vencimento.ToString("dd/MM/yyyy"), Ativo = true,
            });
            // Any exception from Gerar is ignored, so the account stays saved and the screen is
            // still refreshed below.
            try { ContaRecorrenteRepositorio.Gerar(); } catch { }
        }
        else
        {
            // A one-off expense becomes a single open payable title, issued today and due on the
            // chosen date.
            TituloRepositorio.Salvar(new QuaviVex.Core.Models.Titulo
            {
                Tipo = "PAGAR", Descricao = dlg.Descricao, OrigemTipo = "DESPESA", Parcela = 1,
                Emissao = DateTime.Now.ToString("dd/MM/yyyy"),
                Vencimento = dlg.Vencimento.ToString("dd/MM/yyyy"),
                Valor = dlg.Valor, Status = "ABERTO",
            });
        }
        // Reloads the period so the new expense can appear in the automatic expenses grid and in
        // the footer totals.
        Atualizar();
    }

    // ---------------- Rateio (distribuição do lucro) ----------------

    /// <summary>Carrega os itens de RATEIO salvos no banco e calcula os valores já na tabela.</summary>
    private void CarregarRateio()
    {
        // Clearing and reloading discards unsaved edits in the split grid.
        _gridRateio.Rows.Clear();
        foreach (var a in VolumeVendasRepositorio.ListarRateio(TipoRateio))
            _gridRateio.Rows.Add(a.Descricao, Rotulo(a.Base), a.Fator.ToString("0.####", PtBr), "");
        RecalcularRateio();
    }

    /// <summary>Recalcula a coluna Valor de cada linha de rateio. Devolve a soma (a descontar do lucro disponível).</summary>
    private decimal RecalcularRateio()
    {
        // Returns 0 before any summary exists, which leaves the Valor cells unchanged.
        var r = _ult; if (r == null) return 0;
        decimal soma = 0;
        foreach (DataGridViewRow row in _gridRateio.Rows)
        {
            // The blank row used for typing new entries is ignored.
            if (row.IsNewRow) continue;
            // Unlike ColetarRateio, rows with a blank description are still computed and summed
            // here.
            var a = new AjusteSemana
            {
                Descricao = row.Cells["Descricao"].Value?.ToString() ?? "",
                Base = Codigo(row.Cells["Base"].Value?.ToString() ?? "Valor fixo"),
                Fator = Dec(row.Cells["Fator"].Value?.ToString()),
            };
            // The amount comes from the repository's rule for the row's base and factor, applied
            // to the cached summary.
            decimal v = VolumeVendasRepositorio.Calcular(a, r);
            row.Cells["Valor"].Value = N2(v);
            soma += v;
        }
        return soma;
    }

    /// <summary>
    /// Builds the list that is saved: trimmed description, code of the chosen base (FIXO when
    /// empty) and factor parsed with pt-BR rules.
    /// </summary>
    private List<AjusteSemana> ColetarRateio()
    {
        var lista = new List<AjusteSemana>();
        foreach (DataGridViewRow row in _gridRateio.Rows)
        {
            if (row.IsNewRow) continue;
            string desc = row.Cells["Descricao"].Value?.ToString()?.Trim() ?? "";
            if (desc.Length == 0) continue;
            lista.Add(new AjusteSemana
            {
                Descricao = desc,
                Base = Codigo(row.Cells["Base"].Value?.ToString() ?? "Valor fixo"),
                Fator = Dec(row.Cells["Fator"].Value?.ToString()),
            });
        }
        return lista;
    }

    /// <summary>Grade editável do rateio: Descrição (digitar), Base (combo), Fator (R$ por item ou %), Valor (calculado).</summary>
    private void GradeRateio(DataGridView g)
    {
        UiTheme.EstilizarGrade(g);
        // Users add split rows through the grid's blank last row.
        g.AllowUserToAddRows = true;
        g.MultiSelect = false;
        g.RowHeadersVisible = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Typing starts editing directly, so a factor can be entered without double-clicking.
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;

        g.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", Width = 320 });
        var combo = new DataGridViewComboBoxColumn { Name = "Base", HeaderText = "Base do cálculo", Width = 210, FlatStyle = FlatStyle.Flat };
        combo.Items.AddRange(Bases.Select(b => (object)b.Rot).ToArray());
        g.Columns.Add(combo);
        g.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fator", HeaderText = "Fator (R$ por item ou %)", Width = 190, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        g.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valor", HeaderText = "= Valor (R$)", Width = 160, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = UiTheme.Sub } });

        // Combo: confirma na hora e recalcula a linha.
        g.CurrentCellDirtyStateChanged += (_, _) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Every committed change, including one in the combo, recomputes all row values and the
        // footer summary; header events (RowIndex −1) are ignored.
        g.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) AtualizarResumo(); };
        // Setting ThrowException to false stops DataGridView from throwing when a cell holds a
        // value it cannot display, such as a base label missing from the combo list.
        g.DataError += (_, e) => { e.ThrowException = false; };
    }

    // ---------------- Helpers de UI ----------------

    private static DataGridViewTextBoxColumn Col(string name, string header, int w) =>
        new() { Name = name, HeaderText = header, Width = w, ReadOnly = true };

    /// <summary>
    /// Read-only column aligned to the right, used for quantities and money.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string name, string header, int w) =>
        new() { Name = name, HeaderText = header, Width = w, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } };

    private static void GradeLeitura(DataGridView g)
    {
        UiTheme.EstilizarGrade(g);
        // Data grids are display-only: no editing and no blank row for additions.
        g.ReadOnly = true;
        g.AllowUserToAddRows = false;
        g.MultiSelect = false;
        g.RowHeadersVisible = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
    }

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(x, y);
        // The label takes the top 20 px and the control sits below it at a height of 38.
        ctrl.SetBounds(x, y + 20, w, 38);
        host.Controls.Add(l);
        host.Controls.Add(ctrl);
    }

    /// <summary>Título da seção (estilo do sistema).</summary>
    private int Secao(string titulo, int y)
    {
        _corpo.Controls.Add(new Label
        {
            Text = titulo, AutoSize = true, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = UiTheme.Texto, Location = new Point(0, y),
        });
        // 28 px reserves room for the bold title before the next block.
        return y + 28;
    }

    // ---------------- Semana ----------------

    /// <summary>Segunda-feira da semana da data informada.</summary>
    private static DateTime InicioSemana(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>Define De=segunda e Até=domingo da semana da data informada.</summary>
    private void DefinirSemana(DateTime dia)
    {
        var inicio = InicioSemana(dia);
        _txtDe.Text = inicio.ToString("dd/MM/yyyy");
        // The end date is always Monday plus 6 days, i.e. Sunday.
        _txtAte.Text = inicio.AddDays(6).ToString("dd/MM/yyyy");
    }

    /// <summary>Período VIGENTE da semana (padrão: semana atual SEGUNDA→DOMINGO).</summary>
    private (DateTime Ini, DateTime Fim) Periodo()
    {
        // A date that cannot be parsed falls back to this week's Monday; an unparseable end date
        // then becomes start + 6 days.
        var ini = DateTime.TryParse(_txtDe.Text, PtBr, System.Globalization.DateTimeStyles.None, out var a) ? a.Date : InicioSemana(DateTime.Today);
        var fim = DateTime.TryParse(_txtAte.Text, PtBr, System.Globalization.DateTimeStyles.None, out var b) ? b.Date : ini.AddDays(6);
        return (ini, fim);
    }

    /// <summary>
    /// pt-BR rules with NumberStyles.Any: "0,40" gives 0.40, and null or unparseable text gives 0.
    /// </summary>
    private static decimal Dec(string? s)
        => decimal.TryParse(s, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0m;

    /// <summary>
    /// N prints whole numbers with thousands separators, N2 uses two decimals, and M adds the "R$ "
    /// prefix for money columns.
    /// </summary>
    private static string N(decimal v) => v.ToString("N0", PtBr);
    private static string N2(decimal v) => v.ToString("N2", PtBr);
    private static string M(decimal v) => "R$ " + v.ToString("N2", PtBr);
}
