/*
 * Two WinForms screens manage price tables. One is a list that loads the tables from
 * TabelaPrecoRepositorio into a read-only grid. The other is a modal dialog that edits one table's
 * name, adjustment percent, active and default flags, plus a grid of fixed prices per product. The
 * list opens the dialog with id 0 for a new table, or with the selected row's id, and reloads only
 * when the dialog returns OK. The dialog fills itself in Carregar, validates in Salvar, and saves
 * the table first so it can save the item rows under the id that call returns.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using System.Drawing.Drawing2D;
using QuaviVex.App.Ui;
using System.Globalization;
using System.Linq;

namespace QuaviVex.App.Telas.Precos;

/// <summary>
/// Cadastro de <b>Tabelas de Preço</b> — uma por linha. Cada tabela tem um % de ajuste sobre o preço
/// base (− dá desconto, + acresce) e, opcionalmente, preços fixos por produto que o sobrepõem.
/// </summary>
public sealed class TabelasPrecoView : UserControl
{
    /// <summary>
    /// Used so the adjustment shows with a comma decimal separator, e.g. 5 becomes "5,00".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly DataGridView _grid = new();

    public TabelasPrecoView()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("cadastros", "🏷️", "Tabelas de Preço"));

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 8) };
        var btnNova = UiTheme.BotaoPrimario("+ Nova tabela"); btnNova.Height = 36; btnNova.Width = 150;
        var btnEditar = UiTheme.BotaoSecundario("Editar"); btnEditar.Height = 36; btnEditar.Width = 110;
        var btnExcluir = UiTheme.BotaoSecundario("Excluir"); btnExcluir.Height = 36; btnExcluir.Width = 110;
        // With no row selected, SelId gives 0, so Editar opens the same dialog it opens for a new
        // table.
        btnNova.Click += (_, _) => Editar(0); btnEditar.Click += (_, _) => Editar(SelId()); btnExcluir.Click += (_, _) => Excluir();
        toolbar.Controls.AddRange([btnNova, btnEditar, btnExcluir]);
        // Places the buttons left to right from x 24, each 14 px after the previous one's width:
        // 24, 188 and 312.
        int bx = 24; foreach (var b in new Button[] { btnNova, btnEditar, btnExcluir }) { b.Location = new Point(bx, 10); bx += b.Width + 14; }

        var wrap = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 16) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.ReadOnly = true; _grid.MultiSelect = false;
        // Hidden key column; SelId reads the table id back from it.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Tabela", FillWeight = 46 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ajuste", HeaderText = "Ajuste %", FillWeight = 18, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Padrao", HeaderText = "Padrão", FillWeight = 18, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ativa", HeaderText = "Ativa", FillWeight = 18, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        // A header double-click has RowIndex -1 and is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(SelId()); };
        wrap.Controls.Add(_grid);

        // A docked control added later is docked first, so header takes the top edge, toolbar sits
        // below it and wrap fills the rest.
        Controls.Add(wrap); Controls.Add(toolbar); Controls.Add(header);
        Recarregar();
    }

    /// <summary>
    /// Returns 0 when there is no current row or the Id cell does not parse; callers treat 0 as no
    /// selection or a new table.
    /// </summary>
    private int SelId() { var r = _grid.CurrentRow; return r != null && int.TryParse(r.Cells["Id"].Value?.ToString(), out var id) ? id : 0; }

    private void Recarregar()
    {
        _grid.Rows.Clear();
        // Adds "+" only for zero and positive values, since ToString already writes the minus
        // sign: 5 shows "+5,00", -10 shows "-10,00", 0 shows "+0,00".
        foreach (var t in TabelaPrecoRepositorio.Listar(false))
            _grid.Rows.Add(t.Id, t.Nome, (t.AjustePct >= 0 ? "+" : "") + t.AjustePct.ToString("N2", PtBr), t.Padrao ? "★" : "", t.Ativa ? "Sim" : "—");
    }

    private void Editar(int id)
    {
        // The third argument is true only when creating a table, so the permission check can tell
        // a new record from an edit.
        if (!PermUi.PodeSalvar(this, "Produtos", id == 0)) return;
        using var f = new TabelaPrecoEditDialog(id);
        // A cancelled dialog leaves the grid as it was.
        if (f.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void Excluir()
    {
        // Order is selection, permission, then confirmation; only after all three does the
        // repository delete and the grid reload.
        int id = SelId(); if (id == 0) return;
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(this, "Excluir esta tabela de preço?", "Tabelas de Preço", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TabelaPrecoRepositorio.Excluir(id); Recarregar();
    }
}

/// <summary>Cadastro de uma tabela de preço: nome, ajuste %, ativa e a lista de produtos com preço fixo.</summary>
public sealed class TabelaPrecoEditDialog : Form
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly int _id;
    private readonly CaixaArredondada _txtNome = new(false), _txtAjuste = new(false);
    private readonly CheckBox _chAtiva = UiTheme.Checkbox("Ativa"), _chPadrao = UiTheme.Checkbox("Tabela padrão da loja");
    private readonly DataGridView _grid = new();

    public TabelaPrecoEditDialog(int id)
    {
        // 0 means a new table; Carregar and Salvar both depend on this.
        _id = id;
        Text = "Tabela de Preço"; AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = UiTheme.Cartao; Font = UiTheme.Base; ClientSize = new Size(640, 620); MinimumSize = new Size(560, 520);
        var ico = UiTheme.IconeApp(); if (ico != null) { Icon = ico; ShowIcon = true; }

        var header = new Panel { Dock = DockStyle.Top, Height = 68 };
        // Each paint builds and disposes its own gradient brush and font, drawn top to bottom at
        // 90 degrees.
        header.Paint += (_, e) =>
        {
            using var b = new LinearGradientBrush(header.ClientRectangle, UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 90f);
            e.Graphics.FillRectangle(b, header.ClientRectangle);
            using var f = new Font("Segoe UI Semibold", 14, FontStyle.Bold);
            e.Graphics.DrawString("Tabela de Preço", f, Brushes.White, 22, 20);
        };

        var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Cartao, Padding = new Padding(24, 16, 24, 12) };
        var topo = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = UiTheme.Cartao };
        var lblNome = Rotulo("Nome da tabela", 0); _txtNome.SetBounds(0, 20, 340, 38);
        var lblAj = Rotulo("Ajuste % sobre o preço base", 360); _txtAjuste.SetBounds(360, 20, 200, 38); _txtAjuste.Campo.TextAlign = HorizontalAlignment.Right;
        var lblAjHint = new Label { Text = "ex.: −10 = 10% off · +5 = 5% acima", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(360, 62) };
        _chAtiva.Location = new Point(2, 86); _chAtiva.AutoSize = true;
        _chPadrao.Location = new Point(130, 86); _chPadrao.AutoSize = true;
        topo.Controls.AddRange([lblNome, _txtNome, lblAj, _txtAjuste, lblAjHint, _chAtiva, _chPadrao]);

        var lblItens = new Label { Dock = DockStyle.Top, Height = 30, Text = "Preços fixos (sobrepõem o ajuste %) — opcional", ForeColor = UiTheme.Sub, Font = UiTheme.Base, Padding = new Padding(0, 8, 0, 0), TextAlign = ContentAlignment.BottomLeft };
        var acoes = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Cartao, Padding = new Padding(0, 6, 0, 6) };
        var btnAdd = UiTheme.BotaoPrimario("+ Produto (preço fixo)"); btnAdd.Height = 34; btnAdd.Width = 200; btnAdd.Location = new Point(0, 8);
        var btnDel = UiTheme.BotaoSecundario("Remover"); btnDel.Height = 34; btnDel.Width = 110; btnDel.Location = new Point(btnAdd.Right + 12, 8);
        btnAdd.Click += (_, _) => AddProduto();
        // Only removes the row from the grid; nothing is persisted until Salvar sends the whole
        // remaining list.
        btnDel.Click += (_, _) => { if (_grid.CurrentRow != null) _grid.Rows.Remove(_grid.CurrentRow); };
        acoes.Controls.AddRange([btnAdd, btnDel]);

        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Cartao, Padding = new Padding(1) };
        card.Paint += (_, e) => { using var pn = new Pen(UiTheme.Borda); e.Graphics.DrawRectangle(pn, 0, 0, card.Width - 1, card.Height - 1); };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.MultiSelect = false; _grid.BorderStyle = BorderStyle.None;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Produto", FillWeight = 70, ReadOnly = true });
        // Only this column is editable; the product name column is read-only.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Preco", HeaderText = "Preço fixo (R$)", FillWeight = 30, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = Color.FromArgb(255, 252, 235) } });
        card.Controls.Add(_grid);
        // Added fill-first for the same docking order: topo ends up at the top, then lblItens,
        // acoes, and card fills the rest.
        body.Controls.Add(card); body.Controls.Add(acoes); body.Controls.Add(lblItens); body.Controls.Add(topo);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = UiTheme.Fundo };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar", UiTheme.Acento); var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnSalvar.Click += (_, _) => Salvar();
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        footer.Controls.Add(UiTheme.BarraDireita([btnSalvar, btnCancelar]));

        Controls.Add(body); Controls.Add(footer); Controls.Add(header);
        // Enter runs Salvar and Esc runs Cancelar.
        AcceptButton = btnSalvar; CancelButton = btnCancelar;
        Carregar();
    }

    private Label Rotulo(string txt, int x, int y = 0) => new()
    { Text = txt, AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(x, y) };

    private void Carregar()
    {
        // These defaults are set before the early returns, so if Obter finds nothing, the dialog
        // shows as a blank table but keeps the original _id.
        _txtAjuste.Text = "0,00"; _chAtiva.Checked = true;
        if (_id == 0) return;
        var t = TabelaPrecoRepositorio.Obter(_id); if (t == null) return;
        _txtNome.Text = t.Nome; _txtAjuste.Text = t.AjustePct.ToString("N2", PtBr); _chAtiva.Checked = t.Ativa; _chPadrao.Checked = t.Padrao;
        foreach (var it in TabelaPrecoRepositorio.Itens(_id))
        {
            // Looks up each product's name; if no product comes back, the row shows "#" plus its
            // id instead.
            var p = ProdutoRepositorio.Obter(it.ProdutoId);
            int r = _grid.Rows.Add(p?.Nome ?? $"#{it.ProdutoId}", it.Preco.ToString("N2", PtBr));
            // The product id lives in the row Tag; Salvar validates and saves only rows whose Tag
            // is an int.
            _grid.Rows[r].Tag = it.ProdutoId;
        }
    }

    private void AddProduto()
    {
        var p = Seletores.EscolherProduto(this);
        if (p == null) return;
        // If the product is already listed, that row is selected instead of a duplicate being
        // added.
        foreach (DataGridViewRow r in _grid.Rows) if (r.Tag is int ep && ep == p.Id) { r.Selected = true; return; }
        // The fixed price starts at the product's current sale price, for the user to edit.
        int i = _grid.Rows.Add(p.Nome, p.PrecoVenda.ToString("N2", PtBr)); _grid.Rows[i].Tag = p.Id;
    }

    private void Salvar()
    {
        if (string.IsNullOrWhiteSpace(_txtNome.Text)) { MessageBox.Show(this, "Informe o nome da tabela.", "Tabela de Preço", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtNome.Focus(); return; }
        // Commits a cell still being typed, so its value is validated and saved.
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        // An empty adjustment passes this check and is saved as 0 by Dec.
        if (_txtAjuste.Text.Trim().Length > 0 && !DecValido(_txtAjuste.Text, out _)) { MessageBox.Show(this, "Informe um ajuste % válido.", "Tabela de Preço", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtAjuste.Focus(); return; }
        // Each product row must hold a parsable price; an empty cell fails, and focus moves to
        // that row's price cell.
        foreach (DataGridViewRow r in _grid.Rows)
            if (r.Tag is int && !DecValido(r.Cells["Preco"].Value?.ToString(), out _)) { MessageBox.Show(this, $"Informe um preço fixo válido para \"{r.Cells["Produto"].Value}\".", "Tabela de Preço", MessageBoxButtons.OK, MessageBoxIcon.Warning); _grid.CurrentCell = r.Cells["Preco"]; return; }
        // The returned id is used for the items, which matters for a new table, where _id is 0.
        int newId = TabelaPrecoRepositorio.Salvar(new TabelaPreco { Id = _id, Nome = _txtNome.Text.Trim(), Ativa = _chAtiva.Checked, Padrao = _chPadrao.Checked, AjustePct = Dec(_txtAjuste.Text) });
        var itens = new List<TabelaPrecoItem>();
        foreach (DataGridViewRow r in _grid.Rows)
            if (r.Tag is int pid) itens.Add(new TabelaPrecoItem { TabelaId = newId, ProdutoId = pid, VariacaoId = 0, Preco = Dec(r.Cells["Preco"].Value?.ToString()) });
        // Receives the full list, which is empty when every row was removed.
        TabelaPrecoRepositorio.SalvarItens(newId, itens);
        DialogResult = DialogResult.OK; Close();
    }

    private static bool DecValido(string? s, out decimal v)
    {
        var t = s ?? "";
        // With no comma, dots become the decimal comma: "10.5" becomes "10,5", which parses as
        // 10.5. With a comma present, dots stay as thousands separators: "1.234,50" parses as
        // 1234.50. "1.234" becomes "1,234", which parses as 1.234.
        if (!t.Contains(',')) t = t.Replace('.', ',');
        // NumberStyles.Any accepts signs, spaces, thousands separators and a currency symbol in
        // pt-BR form; null input was turned into "" and fails.
        return decimal.TryParse(t, NumberStyles.Any, PtBr, out v);
    }

    /// <summary>
    /// Anything that does not parse becomes 0.
    /// </summary>
    private static decimal Dec(string? s) => DecValido(s, out var v) ? v : 0;
}
