/*
 * Lists card and PIX sale payments for a chosen payment type, date range and status, and works out
 * each one's fee for the chosen operator. The user ticks sales and posts them to a bank account as
 * one deposit, or undoes an earlier reconciliation along with its whole batch. Every filter change
 * runs Buscar, which reloads _pendentes, rebuilds the grid with each row's Tag pointing at the
 * same CartaoPendente object, then calls RecalcularTaxas, which calls AtualizarTotais. Grid rows
 * and _pendentes are aligned by index, and _contas is aligned with the account combo's items.
 * _btnConciliar must be assigned before the first Buscar, because Buscar dereferences it.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Concilia as vendas no cartão com o depósito do banco/operadora.
/// </summary>
public sealed class ConciliacaoCartoesView : UserControl
{
    /// <summary>
    /// Used both to parse the typed dates and to format money with "N2": 1234.5 prints as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly (string Codigo, string Rotulo)[] Modalidades =
    {
        ("TODOS", "Todas (crédito + débito)"),
        ("CREDITO", "Cartão Crédito"),
        ("DEBITO", "Cartão Débito"),
        ("PIX", "PIX"),
    };

    private readonly ComboArredondado _cboOperadora = new();
    private readonly ComboArredondado _cboModalidade = new();
    private readonly ComboArredondado _cboSituacao = new();
    private readonly CaixaArredondada _txtDe = new(false);
    private readonly CaixaArredondada _txtAte = new(false);
    private readonly ComboArredondado _cboConta = new();
    private readonly CaixaArredondada _txtDeposito = new(false);
    private readonly DataGridView _grid = new();
    private readonly Label _lblOperadora = UiTheme.RotuloCampo("Operadora do depósito");
    private readonly Label _lblTotais = new()
    {
        AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, BackColor = Color.Transparent,
    };
    /// <summary>
    /// Assigned in the constructor and read by Buscar to enable the button or change its caption.
    /// </summary>
    private System.Windows.Forms.Button _btnConciliar;

    private readonly List<ContaBancaria> _contas = new();
    /// <summary>
    /// Replaced on every Buscar; index i here corresponds to grid row i, and row i's Tag is the
    /// same object.
    /// </summary>
    private List<CartaoPendente> _pendentes = new();

    public ConciliacaoCartoesView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "💳", "Conciliação de Cartões"));

        var filtros = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = UiTheme.Fundo, Padding = new Padding(0, 4, 0, 4) };
        _cboModalidade.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboOperadora.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboSituacao.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var m in Modalidades) _cboModalidade.Items.Add(m.Rotulo);
        // Set before the change handlers are attached further down, so this doesn't trigger a
        // search while _btnConciliar is still null.
        _cboModalidade.SelectedIndex = 0;
        _cboSituacao.Items.AddRange(new object[] { "A conciliar", "Conciliadas", "Todas" });
        _cboSituacao.SelectedIndex = 0;
        // Default range is the last 30 days up to today, typed in the same dd/MM/yyyy form that
        // Data parses.
        _txtDe.Text = DateTime.Now.AddDays(-30).ToString("dd/MM/yyyy");
        _txtAte.Text = DateTime.Now.ToString("dd/MM/yyyy");

        CampoF(filtros, "Modalidade", _cboModalidade, 24, 6, 190);
        // Laid out by hand with the same offsets CampoF uses, so _lblOperadora stays reachable and
        // Buscar can hide it in "Todas" mode.
        _lblOperadora.Location = new Point(230, 6);
        _cboOperadora.SetBounds(230, 24, 220, 40);
        filtros.Controls.Add(_lblOperadora);
        filtros.Controls.Add(_cboOperadora);
        CampoF(filtros, "De", _txtDe, 466, 6, 120);
        CampoF(filtros, "Até", _txtAte, 602, 6, 120);
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.SetBounds(738, 30, 130, 40);
        btnBuscar.Click += (_, _) => Buscar();
        filtros.Controls.Add(btnBuscar);
        CampoF(filtros, "Situação", _cboSituacao, 24, 72, 260);
        var btnMarcarTodos = UiTheme.BotaoSecundario("Marcar / Desmarcar todos");
        btnMarcarTodos.SetBounds(300, 90, 230, 40);
        btnMarcarTodos.Click += (_, _) => MarcarDesmarcarTodos();
        filtros.Controls.Add(btnMarcarTodos);
        var btnVer = UiTheme.BotaoSecundario("Ver detalhes da venda");
        btnVer.SetBounds(542, 90, 220, 40);
        // CurrentRow is null when the grid is empty; the pattern match skips the call in that
        // case.
        btnVer.Click += (_, _) => { if (_grid.CurrentRow is { Index: >= 0 } r) VerDetalhe(r.Index); };
        filtros.Controls.Add(btnVer);
        var btnDesfazer = UiTheme.BotaoSecundario("Desfazer conciliação");
        btnDesfazer.SetBounds(774, 90, 210, 40);
        btnDesfazer.Click += (_, _) => DesfazerConciliacao();
        filtros.Controls.Add(btnDesfazer);

        // A new modality changes which operators apply, so the operator list is rebuilt before the
        // search.
        _cboModalidade.Combo.SelectedIndexChanged += (_, _) => { CarregarOperadoras(); Buscar(); };
        // Changing only the operator keeps the listed rows and recomputes fees and totals.
        _cboOperadora.Combo.SelectedIndexChanged += (_, _) => RecalcularTaxas();
        _cboSituacao.Combo.SelectedIndexChanged += (_, _) => Buscar();

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Color.White };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _cboConta.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        CampoF(footer, "Conta do depósito", _cboConta, 24, 10, 300);
        CampoF(footer, "Data do depósito", _txtDeposito, 340, 10, 150);
        _txtDeposito.Text = DateTime.Now.ToString("dd/MM/yyyy");
        _lblTotais.Location = new Point(24, 72);
        footer.Controls.Add(_lblTotais);
        var btnConciliar = UiTheme.BotaoPrimario("Conciliar (lançar no banco)", UiTheme.Acento);
        _btnConciliar = btnConciliar;
        btnConciliar.SetBounds(0, 0, 300, 44);
        btnConciliar.Click += (_, _) => Conciliar();
        // Keeps the button anchored 24 px from the footer's right edge whenever the footer is
        // resized.
        footer.Resize += (_, _) => btnConciliar.Location = new Point(footer.Width - 24 - btnConciliar.Width, 26);
        footer.Controls.Add(btnConciliar);

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Column 0 is the selection checkbox; the CellValueChanged and CellDoubleClick handlers
        // below depend on that index.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "", FillWeight = 5 });
        // Hidden column holding the payment id; it fills the second slot in the row values that
        // Buscar adds.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PagId", Visible = false });
        _grid.Columns.Add(Col("Data", "Data", 12));
        _grid.Columns.Add(Col("Numero", "Venda", 9));
        _grid.Columns.Add(Col("Cliente", "Cliente", 20));
        _grid.Columns.Add(Col("OperadoraVenda", "Operadora (venda)", 14));
        _grid.Columns.Add(Col("Parcelas", "Parc.", 7));
        _grid.Columns.Add(ColDir("Bruto", "Bruto", 11));
        _grid.Columns.Add(ColDir("Taxa", "Taxa", 9));
        _grid.Columns.Add(ColDir("Liquido", "Líquido", 11));
        _grid.Columns.Add(Col("Situacao", "Situação", 11));
        _grid.ScrollBars = ScrollBars.Both;
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Commits a checkbox click at once, so CellValueChanged fires on the click and the
            // totals update without waiting for the cell to lose focus.
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => { if (e.ColumnIndex == 0) AtualizarTotais(); };
        // The checkbox column is excluded so ticking a row doesn't open the detail dialog;
        // RowIndex -1 is the header.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex != 0) VerDetalhe(e.RowIndex); };
        corpo.Controls.Add(_grid);

        // WinForms docks the last-added control first, so the footer takes the bottom, the header
        // the top, the filters sit below the header, and corpo, added first, fills what is left.
        Controls.Add(corpo);
        Controls.Add(filtros);
        Controls.Add(head);
        Controls.Add(footer);

        CarregarContas();
        // Setting the operator's SelectedIndex here may fire RecalcularTaxas; _pendentes is still
        // empty then, so it only refreshes the totals label.
        CarregarOperadoras();
        // Sets the initial position, before any footer Resize event has been handled.
        btnConciliar.Location = new Point(footer.Width - 24 - btnConciliar.Width, 26);
        Buscar();
    }

    private string ModalidadeSel => Modalidades[Math.Max(0, _cboModalidade.SelectedIndex)].Codigo;
    /// <summary>
    /// Empty when the operator list is empty; Conciliar and RecalcularTaxas treat empty as "no
    /// operator".
    /// </summary>
    private string OperadoraSel => _cboOperadora.SelectedItem?.ToString() ?? "";

    private void CarregarContas()
    {
        _cboConta.Items.Clear();
        _contas.Clear();
        // Each account is added to _contas and to the combo in the same order, so Conciliar can
        // map the combo's SelectedIndex back to an account Id.
        foreach (var c in ContaBancariaRepositorio.Listar(true))
        {
            _contas.Add(c);
            _cboConta.Items.Add(c.Rotulo);
        }
        if (_contas.Count > 0) _cboConta.SelectedIndex = 0;
    }

    /// <summary>
    /// Monta a lista da operadora conforme a modalidade:
    /// crédito → só as operadoras de crédito; débito → só as de débito;
    /// PIX → só as de PIX; Todas → as três cada uma.
    /// </summary>
    private void CarregarOperadoras()
    {
        _cboOperadora.Items.Clear();
        IEnumerable<string> ops = ModalidadeSel == "TODOS"
            ? TaxaRecebimentoRepositorio.OperadorasDe("CREDITO")
                .Concat(TaxaRecebimentoRepositorio.OperadorasDe("DEBITO"))
                .Concat(TaxaRecebimentoRepositorio.OperadorasDe("PIX"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
            : TaxaRecebimentoRepositorio.OperadorasDe(ModalidadeSel);
        foreach (var o in ops) _cboOperadora.Items.Add(o);
        // With no operators the combo has no selection, so OperadoraSel becomes "" and Conciliar
        // refuses to run.
        if (_cboOperadora.Items.Count > 0) _cboOperadora.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null for blank text or anything not an exact dd/MM/yyyy date in pt-BR, including an
    /// impossible day such as the 31st in February.
    /// </summary>
    private DateTime? Data(CaixaArredondada c) =>
        DateTime.TryParseExact(c.Text.Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Index 0, or -1 with nothing selected, maps to "ABERTO".
    /// </summary>
    private string SituacaoSel => _cboSituacao.SelectedIndex switch
    {
        1 => "CONCILIADO",
        2 => "TODOS",
        _ => "ABERTO",
    };

    private void Buscar()
    {
        // No modo "Todas" não há taxa única (é por operadora/modalidade): fica só a conferência.
        bool unico = ModalidadeSel != "TODOS";
        // Hides the operator picker and disables posting together, because no single fee applies
        // across modalities.
        _lblOperadora.Visible = _cboOperadora.Visible = unico;
        _btnConciliar.Enabled = unico;
        _btnConciliar.Text = unico ? "Conciliar (lançar no banco)" : "Escolha Crédito/Débito p/ conciliar";
        _pendentes = ConciliacaoCartaoRepositorio
            .Listar(ModalidadeSel, Data(_txtDe), Data(_txtAte), SituacaoSel).ToList();
        _grid.Rows.Clear();
        foreach (var p in _pendentes)
        {
            // Values follow the column order Sel, PagId, Data, Numero, Cliente, OperadoraVenda,
            // Parcelas, Bruto, Taxa, Liquido, Situacao. Rows still open start ticked, and fee and
            // net start at "0,00" until RecalcularTaxas fills them.
            int i = _grid.Rows.Add(
                !p.Conciliado, p.PagamentoId, p.DataVenda, p.Numero, p.ClienteNome,
                string.IsNullOrWhiteSpace(p.Operadora) ? "—" : p.Operadora, p.Parcelas + "x",
                p.Valor.ToString("N2", PtBr), "0,00", "0,00", p.Conciliado ? "Conciliada" : "A conciliar");
            // Later code reads the object from Tag, not from cell text, so fees assigned in
            // RecalcularTaxas are visible wherever the row is used.
            _grid.Rows[i].Tag = p;
            if (p.Conciliado)
            {
                // Conciliação já feita (lote inclusive): não concilia de novo por engano.
                _grid.Rows[i].Cells["Sel"].ReadOnly = true;
                _grid.Rows[i].Cells["Sel"].Value = false;
                _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
            }
        }
        RecalcularTaxas();
    }

    private void RecalcularTaxas()
    {
        // No modo "Todas" a taxa depende de cada linha (crédito/débito/PIX).
        string op = ModalidadeSel == "TODOS" ? "" : OperadoraSel;
        // Bounded by both counts so a mismatch between grid rows and _pendentes can't index past
        // either.
        for (int i = 0; i < _pendentes.Count && i < _grid.Rows.Count; i++)
        {
            var p = (CartaoPendente)_grid.Rows[i].Tag;
            // Writes the fee into the shared CartaoPendente, so AtualizarTotais, VerDetalhe and
            // Selecionados all see the value for the current operator.
            p.Taxa = op.Length > 0 ? ConciliacaoCartaoRepositorio.TaxaDe(p, op) : 0m;
            _grid.Rows[i].Cells["Taxa"].Value = p.Taxa.ToString("N2", PtBr);
            // Liquido is read after Taxa is assigned, so the net column matches the fee just set.
            _grid.Rows[i].Cells["Liquido"].Value = p.Liquido.ToString("N2", PtBr);
        }
        AtualizarTotais();
    }

    private void MarcarDesmarcarTodos()
    {
        // Only editable rows count. Example: with 5 open rows and 3 ticked, 3 < 5, so all are
        // ticked; with 5 of 5 ticked, all are unticked.
        int total = 0, marcados = 0;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Cells["Sel"].ReadOnly) continue; // já conciliada: não mexe na seleção
            total++;
            if (row.Cells["Sel"].Value is true) marcados++;
        }
        // Nothing to toggle when every row is already reconciled or the grid is empty.
        if (total == 0) return;
        bool marcar = marcados < total; // se todos já marcados, desmarca tudo
        foreach (DataGridViewRow row in _grid.Rows)
            if (!row.Cells["Sel"].ReadOnly) row.Cells["Sel"].Value = marcar;
        AtualizarTotais();
    }

    private IEnumerable<CartaoPendente> Selecionados()
    {
        // Lazy iterator: "is true" skips null and unticked cells, and the index check keeps the
        // result within rows backed by _pendentes.
        for (int i = 0; i < _grid.Rows.Count; i++)
            if (_grid.Rows[i].Cells["Sel"].Value is true && i < _pendentes.Count)
                yield return (CartaoPendente)_grid.Rows[i].Tag;
    }

    private void AtualizarTotais()
    {
        // The "Listado" totals cover every listed row, including reconciled ones; only the
        // "Selecionadas" part is limited to ticked rows.
        decimal bruto = _pendentes.Sum(p => p.Valor);
        decimal taxas = _pendentes.Sum(p => p.Taxa);
        decimal liq = _pendentes.Sum(p => p.Liquido);
        var sel = Selecionados().ToList();
        decimal liqSel = sel.Sum(p => p.Liquido);
        _lblTotais.Text = $"Listado: {_pendentes.Count}   ·   Bruto R$ {bruto.ToString("N2", PtBr)}   ·   Taxas R$ {taxas.ToString("N2", PtBr)}   ·   Líquido R$ {liq.ToString("N2", PtBr)}"
            + $"          |          Selecionadas: {sel.Count}   ·   Líquido a creditar R$ {liqSel.ToString("N2", PtBr)}";
        _lblTotais.ForeColor = UiTheme.Texto;
    }

    /// <summary>
    /// Desfaz uma conciliação. SE a conciliação foi em lote, desfaz o lote INTEIRO
    /// (todas as vendas + o lançamento do depósito) — uma venda sozinha do lote
    /// não pode ser desfeita, porque o depósito único não pode ser quebrado.
    /// </summary>
    private void DesfazerConciliacao()
    {
        var row = _grid.CurrentRow;
        // Requires a current row that is already reconciled; otherwise it shows how to pick one
        // and stops.
        if (row?.Tag is not CartaoPendente sel || !sel.Conciliado)
        {
            MessageBox.Show(this,
                "Escolha em \"Situação\" a opção \"Conciliadas\", clique na venda que foi " +
                "conciliada por engano e use \"Desfazer conciliação\".", "Desfazer conciliação",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Undoing removes a bank entry, so delete permission on bank movements is checked rather
        // than insert permission.
        if (!PermUi.PodeExcluir(this, "Movimentação Bancária")) return;

        var lote = ConciliacaoCartaoRepositorio.LoteDe(sel.PagamentoId);
        // No batch found means the data has already changed, so the grid is just refreshed.
        if (lote == null) { Buscar(); return; }

        // Shows at most 12 sales: a batch of 15 lists 12 lines plus "… e mais 3 venda(s)".
        var lista = string.Join("\n", lote.Vendas.Take(12)
            .Select(v => $"   • Venda {v.Numero} — {v.DataVenda} — {v.Meio} — R$ {v.Valor.ToString("N2", PtBr)}"));
        if (lote.Vendas.Count > 12) lista += $"\n   … e mais {lote.Vendas.Count - 12} venda(s)";
        // The message says the bank credit is removed only when a movement id exists and its
        // origin is "CONCILIACAO"; otherwise it says the bank entry is kept.
        bool temBanco = lote.MovBancarioId > 0
            && string.Equals(lote.Origem, "CONCILIACAO", StringComparison.OrdinalIgnoreCase);
        string msg = $"Esta conciliação foi feita em LOTE ({lote.Vendas.Count} venda(s) num único depósito):\n\n{lista}\n\n"
            + (lote.MovBancarioId > 0 ? $"Depósito: {lote.DataDeposito} · {lote.Conta}\nLíquido R$ {lote.Liquido.ToString("N2", PtBr)}\n\n" : "")
            + "Ao desfazer:\n   • TODAS as vendas acima voltam para \"A conciliar\";\n"
            + (temBanco
                ? "   • o crédito desse depósito é retirado da Movimentação Bancária.\n"
                : "   • o lançamento do banco é mantido (só o vínculo é desfeito).\n")
            + "\nDepois é só conciliar de novo, do jeito certo.\n\nDesfazer agora?";

        // Button2, "No", is the default, so pressing Enter by mistake doesn't undo anything.
        if (MessageBox.Show(this, msg, "Desfazer conciliação",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        try
        {
            int n = ConciliacaoCartaoRepositorio.Desfazer(sel.PagamentoId);
            MessageBox.Show(this, $"Conciliação desfeita: {n} venda(s) voltaram para \"A conciliar\".",
                "Desfazer conciliação", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Desfazer conciliação", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        // Runs after either success or failure, so the grid reflects whatever state the repository
        // left.
        Buscar();
    }

    /// <summary>
    /// Abre a VENDA original de uma conciliação: os dados da venda, o
    /// pagamento e o que foi vendido.
    /// </summary>
    private void VerDetalhe(int row)
    {
        // Rejects header or out-of-range indexes; the upper bound uses _pendentes, the list the
        // rows were built from.
        if (row < 0 || row >= _pendentes.Count) return;
        var p = (CartaoPendente)_grid.Rows[row].Tag;
        var venda = VendaRepositorio.Obter(p.VendaId);
        // Only items of type "P" are listed, and the empty-state text calls them product items; if
        // the sale isn't found the list is empty and printing is disabled.
        var itens = venda != null
            ? VendaRepositorio.Itens(p.VendaId).Where(i => i.TipoItem == "P").ToList()
            : new List<QuaviVex.Core.Models.VendaItem>();

        // The using declaration disposes the dialog once ShowDialog returns at the end of the
        // method.
        using var f = new Form
        {
            Text = "Venda nº " + p.Numero,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(580, 520),
            BackColor = UiTheme.Fundo,
            Font = UiTheme.Base,
        };
        var icoDet = UiTheme.IconeApp();
        if (icoDet != null) { f.Icon = icoDet; f.ShowIcon = true; }

        var cab = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = UiTheme.PrimariaClr };
        cab.Controls.Add(new Label
        {
            Text = $"Venda nº {p.Numero}", AutoSize = true, ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold), Location = new Point(20, 12), BackColor = Color.Transparent,
        });
        cab.Controls.Add(new Label
        {
            Text = p.DataVenda + "   ·   " + (string.IsNullOrWhiteSpace(p.ClienteNome) ? "Consumidor" : p.ClienteNome),
            AutoSize = true, ForeColor = Color.FromArgb(222, 226, 255),
            Font = UiTheme.Base, Location = new Point(22, 40), BackColor = Color.Transparent,
        });

        var info = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = UiTheme.Fundo, Padding = new Padding(20, 10, 20, 6) };
        int y = 8;
        // Local helper that captures y and adds a caption at x 0 and a value at x 170, then moves
        // down 26 px; four calls starting at 8 end at 112, inside the panel's 118 px height.
        void Linha(string r, string v, Color? cor = null, bool forte = false)
        {
            info.Controls.Add(new Label
            {
                Text = r, AutoSize = true, Font = UiTheme.RotuloCampoFonte,
                ForeColor = UiTheme.Sub, Location = new Point(0, y + 2),
            });
            info.Controls.Add(new Label
            {
                Text = v, AutoSize = true, Location = new Point(170, y),
                ForeColor = cor ?? UiTheme.Texto,
                Font = forte ? new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold) : UiTheme.Base,
            });
            y += 26;
        }
        Linha("Pagamento", $"{p.Meio}   ·   {p.Parcelas}x");
        Linha("Situação", p.Conciliado ? "Conciliada (recebida)" : "A conciliar",
            p.Conciliado ? UiTheme.Sub : UiTheme.Verde, forte: true);
        Linha("Bruto", "R$ " + p.Valor.ToString("N2", PtBr));
        // Shows the fee last set by RecalcularTaxas, which is 0 in "Todas" mode or before any
        // operator is chosen.
        Linha("Taxa / Líquido", "R$ " + p.Taxa.ToString("N2", PtBr) + "   →   líquido R$ " + p.Liquido.ToString("N2", PtBr),
            UiTheme.Texto, forte: true);

        var colo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 4, 20, 8) };
        var tit = new Label
        {
            Dock = DockStyle.Top, Height = 22, Text = "Itens da venda",
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold), ForeColor = UiTheme.Texto,
        };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false };
        UiTheme.EstilizarGrade(grid);
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 50 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qtd", FillWeight = 14, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unit", FillWeight = 18, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", FillWeight = 18, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        foreach (var it in itens)
            grid.Rows.Add(it.Descricao, it.Quantidade.ToString("0.##", PtBr), "R$ " + it.ValorUnitario.ToString("N2", PtBr), "R$ " + it.ValorTotal.ToString("N2", PtBr));
        if (itens.Count == 0) { tit.Text = "Sem itens de produto nesta venda."; grid.Visible = false; }
        // The grid is added before the title so that docking puts the title on top and the grid
        // fills the rest.
        colo.Controls.Add(grid);
        colo.Controls.Add(tit);

        // Rodapé PADRÃO (faixa em cima + UiTheme.BarraDireita).
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var fechar = UiTheme.BotaoPrimario("Fechar", UiTheme.Acento);
        fechar.Click += (_, _) => f.Close();
        var imprimir = UiTheme.BotaoSecundario("Imprimir venda");
        imprimir.Enabled = venda != null;
        imprimir.Click += (_, _) =>
        {
            // Re-checks venda because the handler is a closure, even though the button is already
            // disabled when venda is null.
            if (venda == null) return;
            try
            {
                CupomNfcePrinter.ImprimirDnf(venda, VendaRepositorio.Pagamentos(venda.Id), 0m, venda.Numero, true, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(f, "Não foi possível imprimir.\n\n" + ex.Message, "Imprimir venda",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        bar.Controls.Add(UiTheme.BarraDireita(fechar, imprimir));

        // Same reverse docking order as the main screen: bar at the bottom, header on top, info
        // below it, and the items area fills the middle.
        f.Controls.Add(colo);
        f.Controls.Add(info);
        f.Controls.Add(cab);
        f.Controls.Add(bar);
        // Esc closes the dialog through the Fechar button.
        f.CancelButton = fechar;
        f.ShowDialog(FindForm());
    }

    private void Conciliar()
    {
        // Lançar no banco é escrita.
        if (!Ui.PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        // The checks run in order: selection, then operator, then account, and each failure stops
        // with a message before any repository call.
        var ids = Selecionados().Select(p => p.PagamentoId).ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "Selecione as vendas que entraram no depósito.", "Conciliação", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (OperadoraSel.Length == 0)
        {
            MessageBox.Show(this, "Escolha a operadora do depósito (define a taxa).\nCadastre em Financeiro › Taxas de Cartão.",
                "Conciliação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // _contas mirrors the combo's items, so the index maps to the account; no selection or an
        // out-of-range index gives 0, which counts as "no account".
        int contaId = _cboConta.SelectedIndex >= 0 && _cboConta.SelectedIndex < _contas.Count ? _contas[_cboConta.SelectedIndex].Id : 0;
        if (contaId == 0)
        {
            MessageBox.Show(this, "Escolha a conta bancária do depósito.", "Conciliação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // The deposit date is passed as trimmed text without being parsed here. The
            // description names the operator and the count, for example "Depósito X — 3 venda(s)"
            // for three sales.
            var (bruto, taxa, liq, qtd) = ConciliacaoCartaoRepositorio.Conciliar(
                ids, OperadoraSel, contaId, _txtDeposito.Text.Trim(), $"Depósito {OperadoraSel} — {ids.Count} venda(s)");
            MessageBox.Show(this,
                $"{qtd} venda(s) conciliada(s).\n\nBruto: R$ {bruto.ToString("N2", PtBr)}\nTaxa: R$ {taxa.ToString("N2", PtBr)}\nCreditado no banco: R$ {liq.ToString("N2", PtBr)}",
                "Conciliação concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading makes the newly reconciled rows read-only and unticked; on an exception
            // only the message is shown and the grid is left as it was.
            Buscar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Conciliação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Places the label at (x, y) and the control 18 px lower with size w by h: x 24 and y 6 give a
    /// label at (24, 6) and a control at (24, 24).
    /// </summary>
    private static void CampoF(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Read-only text column; its FillWeight is relative to the other columns because the grid uses
    /// Fill auto-sizing.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Same as Col but right-aligned, used for the money columns.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } };
}
