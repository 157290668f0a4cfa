/*
 * Shows a list of stock-count documents and an editor for one document, switching between two
 * fill-docked panels that are never visible together. Opening a document loads its stored items
 * into the item grid, where the user types counted quantities, moves down with Enter or jumps to a
 * row by scanning or searching. Each edit recomputes Diferenca as Contado minus Sistema. Saving
 * turns the grid rows back into InventarioItem objects and passes them with the header to
 * InventarioRepositorio.Salvar. Finalizing saves first and then calls
 * InventarioRepositorio.Finalizar with the stored id. All quantities live in the grid as pt-BR
 * "N2" text and are parsed back through Dec and Int.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
namespace QuaviVex.App.Telas.Precos;
public sealed class InventariosView : UserControl
{
    /// <summary>
    /// The same culture formats values into cells and parses them back in Dec, so display and
    /// parsing agree on comma decimals and dot grouping: 1234.5 is shown as "1.234,50" and read
    /// back as 1234.5.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly Panel _pnlLista, _pnlEdit;
    private readonly DataGridView _gridLista, _gridItens;
    private readonly CaixaArredondada _txtDescricao;
    private readonly CaixaArredondada _txtBuscaItem;
    private readonly Label _lblStatus;
    private readonly ComboArredondado _cboDepInv;
    /// <summary>
    /// Holds the deposits in the same order as the combo items, so the combo's SelectedIndex
    /// indexes straight into this list. It is filled once, by CriarBarraDepInv during construction.
    /// </summary>
    private readonly List<(int Id, string Nome)> _depsInv = new();

    private bool DepMultiInv => _depsInv.Count > 1;
    /// <summary>
    /// In single-deposit mode the combo never receives items, so SelectedIndex is -1 and the
    /// default deposit id from PadraoId is returned.
    /// </summary>
    private int DepInvSel()
    {
        int i = _cboDepInv.SelectedIndex;
        if (i < 0 || i >= _depsInv.Count) return QuaviVex.Core.Data.DepositoRepositorio.PadraoId();
        return _depsInv[i].Id;
    }

    // Saldo de SISTEMA do item NO depósito do inventário. Sem
    // multi-depósito: o Saldo do produto.
    private decimal SaldoSistemaInv(int prod, int var, decimal total)
    {
        // With one deposit, the balance the caller passed in (the product's or variation's Saldo)
        // is used unchanged.
        if (!DepMultiInv) return total;
        return QuaviVex.Core.Data.DepositoRepositorio.Saldo(prod, var, DepInvSel());
    }
    /// <summary>
    /// Replaced by AbrirEditor. SalvarRascunho writes the id returned by the repository back here,
    /// so later saves and Finalizar use that id.
    /// </summary>
    private Inventario _inv = new();
    /// <summary>
    /// These buttons are created in MontarEditor rather than in the constructor, which is why they
    /// are not readonly. AbrirEditor toggles their Enabled state for finalized documents.
    /// </summary>
    private Button _btnCarregar, _btnAddItem, _btnRemItem, _btnFinalizar, _btnSalvar;
    public InventariosView()
    {
        _pnlLista = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _pnlEdit = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Visible = false };
        _gridLista = new DataGridView();
        _gridItens = new DataGridView();
        _txtDescricao = new CaixaArredondada(false);
        _txtBuscaItem = new CaixaArredondada(false);
        _lblStatus = new Label();
        _cboDepInv = new ComboArredondado();

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("estoque", "📋", "Inventário / Balanço"));

        // Both panels are built before they are added. _pnlEdit starts hidden, and MontarEditor
        // also reads the deposit list.
        MontarLista();
        MontarEditor();
        // Centro (Fill) por último → recebe o espaço depois dos docks.
        Controls.Add(_pnlEdit);
        Controls.Add(_pnlLista);
        Controls.Add(header);
        // The list is loaded once here. After that it is refreshed only by Voltar, Finalizar and
        // Excluir.
        RecarregarLista();
    }

    // ===================== LISTA =====================
    private void MontarLista()
    {
        var barra = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 8) };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo inventário");
        btnNovo.Height = 36;
        var btnAbrir = UiTheme.BotaoSecundario("Abrir");
        btnAbrir.Height = 36;
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnExcluir.Height = 36;
        // Buttons are laid out left to right from x=24 (matching the padding), each placed 14px
        // after the previous one's width.
        int x = 24;
        foreach (var b in new[] { btnNovo, btnAbrir, btnExcluir })
        { b.Location = new Point(x, 10); x += b.Width + 14; }
        // The new document exists only in memory until SalvarRascunho stores it.
        btnNovo.Click += (_, _) => AbrirEditor(new Inventario
        { Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), Descricao = "Balanço " + DateTime.Now.ToString("dd/MM/yyyy"), Usuario = Sessao.Usuario });
        // Reloads the document from the repository by the hidden Id. Ids that are not positive,
        // and ids the repository does not return, are ignored.
        btnAbrir.Click += (_, _) => { if (SelId() is int id && id > 0 && InventarioRepositorio.Obter(id) is { } i) AbrirEditor(i); };
        btnExcluir.Click += (_, _) => ExcluirLista();
        barra.Controls.AddRange(new Control[] { btnNovo, btnAbrir, btnExcluir });

        var miolo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 16) };
        _gridLista.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_gridLista);
        _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridLista.AllowUserToAddRows = false;
        _gridLista.RowHeadersVisible = false;
        _gridLista.ReadOnly = true;
        _gridLista.MultiSelect = false;
        // Hidden column that SelId reads to learn which document is selected.
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", FillWeight = 22 });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 46 });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Itens", HeaderText = "Itens", FillWeight = 14, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Situação", FillWeight = 18, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft } });
        // A double-click on the column header has RowIndex -1 and is ignored.
        _gridLista.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && SelId() is int id && InventarioRepositorio.Obter(id) is { } i) AbrirEditor(i); };
        miolo.Controls.Add(_gridLista);
        _pnlLista.Controls.Add(miolo);
        _pnlLista.Controls.Add(barra);
    }

    /// <summary>
    /// Returns null when there is no current row or the Id cell is not an integer.
    /// </summary>
    private int? SelId()
    {
        var r = _gridLista.CurrentRow;
        return r is not null && int.TryParse(r.Cells["Id"].Value?.ToString(), out int id) ? id : null;
    }

    private void RecarregarLista()
    {
        _gridLista.Rows.Clear();
        foreach (var i in InventarioRepositorio.Listar())
        {
            // Values follow the column order Id, Data, Descricao, Itens, Status. The item count is
            // queried separately for each document.
            int n = _gridLista.Rows.Add(i.Id, i.Data, i.Descricao, InventarioRepositorio.ContarItens(i.Id),
                i.Finalizado ? "✓ Finalizado" : "● Aberto");
            _gridLista.Rows[n].Cells["Status"].Style.ForeColor = i.Finalizado ? UiTheme.Acento : UiTheme.Laranja;
        }
    }

    private void ExcluirLista()
    {
        // With no selection or id 0, this returns before the permission check runs.
        if (SelId() is not int id || id == 0 || !PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(this, "Excluir este inventário? (não desfaz ajustes já finalizados)", "Inventário", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        InventarioRepositorio.Excluir(id);
        RecarregarLista();
    }

    // ===================== EDITOR =====================
    private void MontarEditor()
    {
        // Cabeçalho do doc
        var topo = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 6) };
        var cab = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo };
        var lblD = new Label { Text = "Descrição do inventário", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(0, 0) };
        _txtDescricao.SetBounds(0, 20, 460, 36);
        _lblStatus.AutoSize = true;
        _lblStatus.Font = new Font("Segoe UI Semibold", 11F);
        _lblStatus.Location = new Point(480, 28);
        cab.Controls.AddRange(new Control[] { lblD, _txtDescricao, _lblStatus });

        // The button row docks to the bottom of the 120px top panel, below the 58px description
        // header.
        var trilha = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = UiTheme.Fundo };
        _btnCarregar = UiTheme.BotaoSecundario("Carregar todos os produtos");
        _btnCarregar.Height = 34; _btnCarregar.Width = 220; _btnCarregar.Location = new Point(0, 4);
        _btnAddItem = UiTheme.BotaoSecundario("+ Produto");
        _btnAddItem.Height = 34; _btnAddItem.Width = 120; _btnAddItem.Location = new Point(228, 4);
        _btnRemItem = UiTheme.BotaoSecundario("Remover");
        _btnRemItem.Height = 34; _btnRemItem.Width = 110; _btnRemItem.Location = new Point(356, 4);
        _btnCarregar.Click += (_, _) => CarregarTodos();
        _btnAddItem.Click += (_, _) => AddItem();
        // Removes the row only from the grid. The stored document changes only on the next save.
        _btnRemItem.Click += (_, _) => { if (_gridItens.CurrentRow is { } r) _gridItens.Rows.Remove(r); };
        var lblB = new Label { Text = "Ler código / buscar:", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(480, 14), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _txtBuscaItem.SetBounds(600, 4, 300, 34);
        _txtBuscaItem.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The handler is attached to the inner text box (Campo), which receives the scanner's
        // Enter.
        _txtBuscaItem.Campo.KeyDown += BuscaItem_KeyDown;
        trilha.Controls.AddRange(new Control[] { _btnCarregar, _btnAddItem, _btnRemItem, lblB, _txtBuscaItem });

        topo.Controls.Add(trilha);
        topo.Controls.Add(cab);

        var miolo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        _gridItens.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_gridItens);
        _gridItens.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridItens.AllowUserToAddRows = false;
        _gridItens.RowHeadersVisible = false;
        _gridItens.MultiSelect = false;
        // EditOnEnter puts a cell into edit mode as soon as it becomes current, so typing goes
        // straight into Contado.
        _gridItens.EditMode = DataGridViewEditMode.EditOnEnter;
        // Hidden columns carry the product id, variation id and barcode. Every Rows.Add must use
        // the order ProdutoId, VariacaoId, Barras, Codigo, Produto, Sistema, Contado, Diferenca.
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProdutoId", Visible = false });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "VariacaoId", Visible = false });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barras", Visible = false });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 14, ReadOnly = true });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Produto", FillWeight = 42, ReadOnly = true });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sistema", HeaderText = "Sistema", FillWeight = 14, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, ForeColor = UiTheme.Sub } });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Contado", HeaderText = "Contado", FillWeight = 15,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = Color.FromArgb(255, 252, 235) } });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Diferenca", HeaderText = "Diferença", FillWeight = 15, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        // Fires after the edit is committed, so Contado already holds the typed text.
        _gridItens.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) AtualizarDiferenca(_gridItens.Rows[e.RowIndex]); };
        _gridItens.EditingControlShowing += (_, e) =>
        {
            // The grid reuses its editing TextBox, so the handler is removed before it is added to
            // keep exactly one SoNumero subscription. Contado is the only visible editable column.
            if (e.Control is TextBox tb) { tb.KeyPress -= SoNumero; tb.KeyPress += SoNumero; }
        };
        // Enter na coluna Contado vai pra linha de baixo (fluxo de batida de inventário).
        _gridItens.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            var cell = _gridItens.CurrentCell;
            if (cell is null || _gridItens.Columns[cell.ColumnIndex].Name != "Contado") return;
            // Commits the pending edit so CellEndEdit updates Diferenca before the cursor moves.
            // On the last row the edit is still committed but focus stays.
            _gridItens.EndEdit();
            int n = cell.RowIndex + 1;
            if (n < _gridItens.Rows.Count) FocarContado(n);
            // Suppressing the key stops the grid's own Enter handling from moving the row a second
            // time.
            e.Handled = e.SuppressKeyPress = true;
        };
        miolo.Controls.Add(_gridItens);

        // Barra inferior do documento
        var pe = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Cartao };
        pe.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnFinalizar = UiTheme.BotaoPrimario("Finalizar e ajustar estoque", UiTheme.Acento);
        _btnFinalizar.Width = 240;
        var btnVoltar = UiTheme.BotaoSecundario("Voltar");
        _btnSalvar = UiTheme.BotaoPrimario("Salvar rascunho");
        _btnSalvar.Width = 160;
        _btnFinalizar.Click += (_, _) => Finalizar();
        _btnSalvar.Click += (_, _) => { SalvarRascunho(); MessageBox.Show(this, "Contagem salva.", "Inventário", MessageBoxButtons.OK, MessageBoxIcon.Information); };
        // No save happens here. Unsaved grid edits are lost when the next AbrirEditor clears the
        // grid.
        btnVoltar.Click += (_, _) => { _pnlEdit.Visible = false; _pnlLista.Visible = true; RecarregarLista(); };
        pe.Controls.Add(UiTheme.BarraDireita(_btnFinalizar, _btnSalvar, btnVoltar));

        var barraDep = CriarBarraDepInv();
        // Fill is added first and the top panel last, so topo docks topmost, the deposit bar (if
        // any) sits below it, and the grid fills the rest.
        _pnlEdit.Controls.Add(miolo);
        _pnlEdit.Controls.Add(pe);
        if (barraDep != null) _pnlEdit.Controls.Add(barraDep);
        _pnlEdit.Controls.Add(topo);
    }

    // Só aparece quando há mais de um depósito ativo. Sem multi-depósito o campo
    // do depósito do inventário fica invisível e usa o padrão.
    private Panel? CriarBarraDepInv()
    {
        // The deposit list is read once here. DepMultiInv and DepInvSel depend on it for the
        // control's lifetime.
        _depsInv.Clear();
        foreach (var d in QuaviVex.Core.Data.DepositoRepositorio.Listar(true))
            _depsInv.Add((d.Id, d.Nome));
        if (_depsInv.Count <= 1) return null;
        var barra = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        var lbl = new Label { Text = "Depósito contado:", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(0, 14) };
        _cboDepInv.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboDepInv.SetBounds(130, 8, 320, 34);
        _cboDepInv.Items.Clear();
        foreach (var d in _depsInv) _cboDepInv.Items.Add(d.Nome);
        // The index is set before the handler is subscribed, so setup does not trigger a
        // recompute.
        _cboDepInv.SelectedIndex = 0;
        // Also fires when AbrirEditor selects the document's deposit. Because that happens before
        // the grid is reloaded, an opened document shows its stored SaldoSistema values.
        _cboDepInv.Combo.SelectedIndexChanged += (_, _) => ReaplicarSaldoSistema();
        barra.Controls.Add(lbl); barra.Controls.Add(_cboDepInv);
        return barra;
    }

    /// <summary>Recalcula a coluna "Sistema" dos itens do rascunho conforme o
    /// depósito escolhido (muda o saldo de SISTEMA do que foi contado).</summary>
    private void ReaplicarSaldoSistema()
    {
        foreach (DataGridViewRow r in _gridItens.Rows)
        {
            int prod = Int(r, "ProdutoId");
            // Rows without a valid product id (Int returns 0) are skipped.
            if (prod <= 0) continue;
            var s = QuaviVex.Core.Data.DepositoRepositorio.Saldo(prod, Int(r, "VariacaoId"), DepInvSel());
            r.Cells["Sistema"].Value = s.ToString("N2", PtBr);
            AtualizarDiferenca(r);
        }
    }

    private void AbrirEditor(Inventario inv)
    {
        _inv = inv;
        if (DepMultiInv)
        {
            // If the document's deposit is not in the list, for example a new document, the first
            // deposit is selected.
            int ix = _depsInv.FindIndex(d => d.Id == inv.DepositoId);
            _cboDepInv.SelectedIndex = ix >= 0 ? ix : 0;
        }
        _txtDescricao.Text = inv.Descricao;
        _gridItens.Rows.Clear();
        foreach (var it in InventarioRepositorio.Itens(inv.Id))
        {
            int n = _gridItens.Rows.Add(it.ProdutoId, it.VariacaoId, it.CodigoBarras, it.Codigo, it.Descricao,
                it.SaldoSistema.ToString("N2", PtBr), it.Contado ? it.SaldoContado.ToString("N2", PtBr) : "", "");
            AtualizarDiferenca(_gridItens.Rows[n]);
        }
        // A finalized document becomes read-only: description locked, search hidden, Contado
        // read-only and all editing buttons disabled.
        bool ro = inv.Finalizado;
        _txtDescricao.Campo.ReadOnly = ro;
        _txtBuscaItem.Visible = !ro;
        _gridItens.Columns["Contado"].ReadOnly = ro;
        _btnFinalizar.Enabled = _btnSalvar.Enabled = _btnRemItem.Enabled = _btnAddItem.Enabled = _btnCarregar.Enabled = !ro;
        _lblStatus.Text = ro ? "✓ Finalizado" : "● Aberto";
        _lblStatus.ForeColor = ro ? UiTheme.Acento : UiTheme.Laranja;
        _pnlLista.Visible = false;
        _pnlEdit.Visible = true;
        // Inventário em aberto → cursor direto na contagem (Dock.Fill precisa do
        // layout 1ª; BeginInvoke adia pro Enter/início sem disparar entrada errada).
        BeginInvoke(new Action(() =>
        {
            if (ro) return;
            if (_gridItens.Rows.Count > 0) FocarContado(0);
            else _txtBuscaItem.Campo.Focus();
        }));
    }

    private void CarregarTodos()
    {
        // Confirmation is asked only when the grid already has rows.
        if (_gridItens.Rows.Count > 0 && MessageBox.Show(this, "Carregar todos os produtos ativos? Os itens atuais serão substituídos.",
            "Inventário", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The grid is cleared, so the loaded products replace the current items. Unlike AddItem,
        // there is no duplicate check.
        _gridItens.Rows.Clear();
        foreach (var pr in ProdutoRepositorio.Buscar("", "Todos", 1, 100000).Itens)
        {
            // Products with ControlaGrade get one row per active variation. Others get one row
            // with variation 0. A blank product code falls back to the product id.
            if (pr.ControlaGrade)
                foreach (var v in ProdutoVariacaoRepositorio.DoProduto(pr.Id).Where(v => v.Ativo))
                    AddLinha(pr.Id, v.Id, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo,
                        v.CodigoBarras, pr.Nome + " — " + v.Descricao, v.Saldo);
            else
                AddLinha(pr.Id, 0, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo,
                    pr.CodigoBarras, pr.Nome, pr.Saldo);
        }
        // Overwrites the status label with the count. AbrirEditor restores the plain status text
        // the next time a document opens.
        _lblStatus.Text = $"● Aberto  ·  {_gridItens.Rows.Count} itens carregados";
    }

    private void AddItem()
    {
        // Nothing happens when no product is returned.
        var pr = Seletores.EscolherProduto(this);
        if (pr is null) return;
        if (pr.ControlaGrade)
        {
            var variacoes = ProdutoVariacaoRepositorio.DoProduto(pr.Id).Where(v => v.Ativo).ToList();
            foreach (var v in variacoes)
                if (!Existe(pr.Id, v.Id))
                    AddLinha(pr.Id, v.Id, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo,
                        v.CodigoBarras, pr.Nome + " — " + v.Descricao, v.Saldo);
        }
        else if (!Existe(pr.Id, 0))
            AddLinha(pr.Id, 0, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo,
                pr.CodigoBarras, pr.Nome, pr.Saldo);
    }

    /// <summary>
    /// Matches on the product and variation pair, where 0 means no variation. As a side effect, it
    /// selects the matching row.
    /// </summary>
    private bool Existe(int prod, int var)
    {
        foreach (DataGridViewRow r in _gridItens.Rows)
            if (Int(r, "ProdutoId") == prod && Int(r, "VariacaoId") == var) { r.Selected = true; return true; }
        return false;
    }

    // Enter: localiza o item por código/código de barras (também sem zeros à esquerda, se configurado) ou pela descrição.
    private void BuscaItem_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // The key is always consumed, so Enter from a scanner never reaches the form.
        e.Handled = e.SuppressKeyPress = true;
        string q = _txtBuscaItem.Text.Trim();
        if (q.Length == 0) return;
        string low = q.ToLowerInvariant();
        int achada = -1;
        // 1) bate EXATO em Código ou Código de barras (só pra pôr o cursor — não conta sozinho).
        string? alt = Core.Data.ProdutoRepositorio.SemZeroSeLigado(q);
        // The typed text is tried before the alternative, so an exact match on what was scanned
        // wins. A null alternative means only q is tried.
        foreach (var tentativa in alt == null ? new[] { q } : new[] { q, alt })
        {
            for (int i = 0; i < _gridItens.Rows.Count; i++)
            {
                var r = _gridItens.Rows[i];
                string codigo = r.Cells["Codigo"].Value?.ToString() ?? "";
                string barras = r.Cells["Barras"].Value?.ToString() ?? "";
                if (codigo.Equals(tentativa, StringComparison.OrdinalIgnoreCase)
                    || (barras.Length > 0 && barras.Equals(tentativa, StringComparison.OrdinalIgnoreCase)))
                { achada = i; break; }
            }
            if (achada >= 0) break;
        }
        // 2) se não bateu o código, procura trecho do produto (descrição).
        if (achada < 0)
        {
            for (int i = 0; i < _gridItens.Rows.Count; i++)
            {
                string produto = _gridItens.Rows[i].Cells["Produto"].Value?.ToString() ?? "";
                // Case-insensitive substring match, and the first matching row wins: "caf" finds
                // "Café Torrado".
                if (produto.ToLowerInvariant().Contains(low)) { achada = i; break; }
            }
        }
        if (achada >= 0)
        {
            FocarContado(achada);
            // The box is cleared only on success. On failure the text stays so the user can
            // correct it.
            _txtBuscaItem.Text = "";   // limpa pra próxima leitura
        }
        else
        {
            System.Media.SystemSounds.Beep.Play();
            // The status label keeps this message until another action rewrites it.
            _lblStatus.Text = "\"" + q + "\" não está na lista.";
        }
    }

    private void AddLinha(int prod, int var, string codigo, string barras, string nome, decimal sistema)
    {
        // In multi-deposit mode, the passed balance is replaced by the balance of the selected
        // deposit.
        sistema = SaldoSistemaInv(prod, var, sistema);
        // New rows start with Contado and Diferenca blank, meaning not counted.
        int n = _gridItens.Rows.Add(prod, var, barras, codigo, nome, sistema.ToString("N2", PtBr), "", "");
        AtualizarDiferenca(_gridItens.Rows[n]);
    }

    /// <summary>
    /// Sistema "10,00" with Contado "8" gives -2, shown as "-2,00" in red. Contado "12,5" gives
    /// "+2,50" in the accent colour. An equal count gives "0,00" in Sub. Only positive values get
    /// an explicit plus sign.
    /// </summary>
    private void AtualizarDiferenca(DataGridViewRow r)
    {
        string txt = r.Cells["Contado"].Value?.ToString() ?? "";
        // A blank count clears the difference instead of showing the full negative system balance.
        if (string.IsNullOrWhiteSpace(txt)) { r.Cells["Diferenca"].Value = ""; return; }
        decimal d = Dec(txt) - Dec(r.Cells["Sistema"].Value?.ToString());
        r.Cells["Diferenca"].Value = (d > 0 ? "+" : "") + d.ToString("N2", PtBr);
        r.Cells["Diferenca"].Style.ForeColor = d == 0 ? UiTheme.Sub : (d < 0 ? UiTheme.Vermelho : UiTheme.Acento);
    }

    /// <summary>
    /// Builds the items from the grid's text cells. SaldoSistema is parsed back from its N2 text,
    /// and a blank count becomes SaldoContado 0 with Contado false.
    /// </summary>
    private List<InventarioItem> ColetarItens()
    {
        var lista = new List<InventarioItem>();
        foreach (DataGridViewRow r in _gridItens.Rows)
        {
            int prod = Int(r, "ProdutoId");
            if (prod <= 0) continue;
            string txt = r.Cells["Contado"].Value?.ToString() ?? "";
            bool contado = !string.IsNullOrWhiteSpace(txt);
            lista.Add(new InventarioItem
            {
                ProdutoId = prod, VariacaoId = Int(r, "VariacaoId"),
                Codigo = r.Cells["Codigo"].Value?.ToString() ?? "", Descricao = r.Cells["Produto"].Value?.ToString() ?? "",
                SaldoSistema = Dec(r.Cells["Sistema"].Value?.ToString()),
                SaldoContado = contado ? Dec(txt) : 0, Contado = contado
            });
        }
        return lista;
    }

    private void SalvarRascunho()
    {
        // A blank description falls back to "Balanço" plus today's date. Otherwise the trimmed
        // text is used.
        _inv.Descricao = string.IsNullOrWhiteSpace(_txtDescricao.Text) ? "Balanço " + DateTime.Now.ToString("dd/MM/yyyy") : _txtDescricao.Text.Trim();
        _inv.Status = "Aberto";
        _inv.DepositoId = DepInvSel();
        // The returned id is kept, so a document that was new gets its id here.
        _inv.Id = InventarioRepositorio.Salvar(_inv, ColetarItens());
    }

    private void Finalizar()
    {
        // The permission check is told whether the document is still unsaved (Id 0).
        if (!PermUi.PodeSalvar(this, "Produtos", _inv.Id == 0)) return;
        // Counts are taken from the grid before saving. At least one counted row is required.
        int contados = ColetarItens().Count(i => i.Contado);
        if (contados == 0) { MessageBox.Show(this, "Informe a quantidade contada em ao menos um item.", "Inventário", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (MessageBox.Show(this, $"Finalizar o inventário?\n\n{contados} item(ns) contado(s) terão o estoque AJUSTADO para a quantidade contada (a diferença fica no histórico/kardex).\n\nEsta ação não pode ser desfeita.",
            "Finalizar inventário", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Saving first means the repository finalizes the current grid content, and a new document
        // has an id to pass.
        SalvarRascunho();
        int aj = InventarioRepositorio.Finalizar(_inv.Id);
        MessageBox.Show(this, $"Inventário finalizado. {aj} item(ns) tiveram o estoque ajustado.", "Inventário", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _pnlEdit.Visible = false; _pnlLista.Visible = true; RecarregarLista();
    }

    /// <summary>Posiciona o cursor na coluna "Contado" da linha e entra em edição —
    /// todo novo item cai direto na contagem, sem precisar clicar.</summary>
    private void FocarContado(int row)
    {
        // Out-of-range rows are ignored, including row 0 of an empty grid.
        if (row < 0 || row >= _gridItens.Rows.Count) return;
        _gridItens.ClearSelection();
        _gridItens.Rows[row].Selected = true;
        // Setting CurrentCell can throw when the cell cannot become current. Focusing is then
        // abandoned.
        try { _gridItens.CurrentCell = _gridItens.Rows[row].Cells["Contado"]; } catch { return; }
        if (!_gridItens.Focused) _gridItens.Focus();
        _gridItens.BeginEdit(true);
        // Selecting the existing text makes the next keystroke replace the current count.
        if (_gridItens.EditingControl is TextBox tb) tb.SelectAll();
    }

    // Só dígitos + vírgula/ponto na coluna Contado (evita caracteres que
    // depois vão como "0"/inválido ao gravar).
    private static void SoNumero(object? sender, KeyPressEventArgs e)
    {
        // Control characters such as Backspace pass. The minus sign is blocked, so negative counts
        // cannot be typed. Both separators are allowed because Dec accepts a dot as decimal.
        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.')
            e.Handled = true;
    }

    /// <summary>
    /// ProcessCmdKey runs before the focused child handles the key, so these shortcuts work even
    /// while a grid cell is being edited. They apply only while the editor panel is visible.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Atalhos do editor (recomendação do croqui do inventário).
        if (_pnlEdit.Visible)
        {
            // _btnSalvar is disabled for finalized documents, so Ctrl+S does nothing there.
            if (keyData == (Keys.Control | Keys.S) && _btnSalvar.Enabled)
            {
                // Commits the cell being edited so the typed count is included in the save. Unlike
                // the button, this reports through the status label instead of a message box.
                _gridItens.EndEdit();
                SalvarRascunho();
                _lblStatus.Text = "✔ Rascunho salvo.";
                _lblStatus.ForeColor = UiTheme.Acento;
                return true;
            }
            // Ctrl+L and Ctrl+F are consumed even when the search box is hidden.
            if (keyData == (Keys.Control | Keys.L) || keyData == (Keys.Control | Keys.F))
            {
                if (_txtBuscaItem.Visible)
                {
                    _txtBuscaItem.Campo.Focus();
                    _txtBuscaItem.Campo.SelectAll();
                }
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Blank or non-integer cells read as 0, which callers treat as "no product" or "no variation".
    /// </summary>
    private static int Int(DataGridViewRow r, string col) => int.TryParse(r.Cells[col].Value?.ToString(), out int n) ? n : 0;
    /// <summary>
    /// Text that contains a comma is parsed as is, so "1.234,5" gives 1234.5. Without a comma, dots
    /// become commas, so "1.5" gives 1.5 and "1.234" gives 1.234. Unparsable text gives 0.
    /// </summary>
    private static decimal Dec(string? s) => decimal.TryParse((s ?? "").Contains(',') ? (s ?? "") : (s ?? "").Replace('.', ','), NumberStyles.Any, PtBr, out var d) ? d : 0;
}
