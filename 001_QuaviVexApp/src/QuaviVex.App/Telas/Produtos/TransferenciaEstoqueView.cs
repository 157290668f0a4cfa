/*
 * Moves stock of a product, or of one of its variations, from one warehouse to another. The
 * constructor builds a search bar, a product grid on the left and a right panel with a variation
 * combo, a per-warehouse balance grid, origin and destination combos, a quantity box and a
 * transfer button. It then loads warehouses and runs a first search. Selecting a product row sets
 * _produtoId and loads its variations and balances. Changing the variation reloads the balances,
 * and changing the origin recolors its border. Every repository call uses _produtoId and
 * _variacaoId, and a variation id of 0 stands for a product without variations.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Transferência de estoque: mover mercadoria entre depósitos.</summary>
public sealed class TransferenciaEstoqueView : UserControl
{
    /// <summary>
    /// Module name handed to the permission check before a transfer.
    /// </summary>
    private const string Modulo = "Produtos";
    /// <summary>
    /// Used both to format balances and to parse the typed quantity, so a comma is the decimal
    /// separator and "2,5" reads as 2.5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly TextBox _txtBusca;
    private readonly DataGridView _gridProd;
    private readonly ComboArredondado _cboVariacao;
    private readonly DataGridView _gridSaldos;
    private readonly ComboArredondado _cboOrigem;
    private readonly ComboArredondado _cboDestino;
    private readonly CaixaArredondada _txtQtd;
    private readonly Label _lblProduto;
    /// <summary>
    /// Kept index-aligned with the items of both warehouse combos; DepId maps a combo index back to
    /// a warehouse id through this list.
    /// </summary>
    private readonly List<(int Id, string Nome)> _depositos = new();
    private List<Produto> _produtos = new();
    /// <summary>
    /// Index-aligned with the variation combo items, so the selected index picks the variation id.
    /// </summary>
    private List<ProdutoVariacao> _variacoes = new();
    /// <summary>
    /// Zero until a product row is selected; the balance and origin-hint methods do nothing while
    /// it is not positive.
    /// </summary>
    private int _produtoId;
    private int _variacaoId;

    public TransferenciaEstoqueView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "🔄", "Transferência de Estoque"));

        var busca = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _txtBusca = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.None, PlaceholderText = "Buscar produto (código ou nome)...  [Enter busca · ↓ vai para a lista]" };
        // Enter runs the search and suppresses the key so it is not passed on; Down moves focus to
        // the product grid only when it has rows.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { BuscarProdutos(); e.Handled = e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.Down && _gridProd.Rows.Count > 0) { _gridProd.Focus(); e.Handled = true; } };
        var buscaBox = new PainelArredondado { Dock = DockStyle.Fill, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White, Padding = new Padding(14, 0, 8, 0) };
        var bInner = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0, 13, 0, 0) };
        bInner.Controls.Add(_txtBusca);
        buscaBox.Controls.Add(bInner);
        busca.Controls.Add(buscaBox);

        // ---- Painel direito: transferência ----
        var direita = new PainelArredondado { Dock = DockStyle.Right, Width = 460, Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(16, 12, 16, 12) };

        _lblProduto = new Label { Dock = DockStyle.Top, Height = 24, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Text = "Selecione um produto na lista →", Padding = new Padding(2, 2, 0, 0) };
        var lblVar = new Label { Dock = DockStyle.Top, Height = 18, Text = "Variação (grade)", ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo };
        _cboVariacao = new ComboArredondado { Dock = DockStyle.Top, Height = 36 };
        _cboVariacao.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboVariacao.Enabled = false;
        // The range check skips the index of -1 raised while the items are cleared for a new
        // product.
        _cboVariacao.Combo.SelectedIndexChanged += (_, _) => { if (_cboVariacao.SelectedIndex >= 0 && _cboVariacao.SelectedIndex < _variacoes.Count) { _variacaoId = _variacoes[_cboVariacao.SelectedIndex].Id; CarregarSaldos(); } };
        var lblSaldos = new Label { Dock = DockStyle.Top, Height = 20, Text = "Saldo por depósito", ForeColor = UiTheme.Sub, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold) };
        _gridSaldos = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_gridSaldos);
        _gridSaldos.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridSaldos.Columns.Add(new DataGridViewTextBoxColumn { Name = "Dep", HeaderText = "Depósito", FillWeight = 70, ReadOnly = true });
        _gridSaldos.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saldo", HeaderText = "Saldo", FillWeight = 30, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });

        // Uses absolute positions in two columns, at x 0 and x 228, both 210 wide.
        var xfer = new Panel { Dock = DockStyle.Bottom, Height = 132, BackColor = Color.White };
        _cboOrigem = new ComboArredondado { Bounds = new Rectangle(0, 18, 210, 34) };
        _cboOrigem.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboDestino = new ComboArredondado { Bounds = new Rectangle(228, 18, 210, 34) };
        _cboDestino.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        // destaca a origem em vermelho quando não há saldo nela
        _cboOrigem.Combo.SelectedIndexChanged += (_, _) => AtualizarDicaOrigem();
        _txtQtd = new CaixaArredondada { Bounds = new Rectangle(0, 78, 150, 34), Text = "0" };
        _txtQtd.Campo.TextAlign = HorizontalAlignment.Right;
        var btnXfer = UiTheme.BotaoPrimario("Transferir", UiTheme.Acento);
        btnXfer.Bounds = new Rectangle(228, 74, 210, 42);
        btnXfer.Click += (_, _) => Transferir();

        xfer.Controls.Add(Rot("Origem", 0, 0));
        xfer.Controls.Add(Rot("Destino", 228, 0));
        xfer.Controls.Add(_cboOrigem);
        xfer.Controls.Add(_cboDestino);
        xfer.Controls.Add(Rot("Quantidade", 0, 60));
        xfer.Controls.Add(_txtQtd);
        xfer.Controls.Add(btnXfer);

        // Docked controls added later are laid out first, so the fill grid goes in first and takes
        // whatever space the label, combo and bottom panel leave.
        direita.Controls.Add(_gridSaldos);
        direita.Controls.Add(lblSaldos);
        direita.Controls.Add(_cboVariacao);
        direita.Controls.Add(lblVar);
        direita.Controls.Add(_lblProduto);
        direita.Controls.Add(xfer);

        // ---- Painel esquerdo: lista de produtos ----
        var esquerda = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 12, 8) };
        _gridProd = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_gridProd);
        _gridProd.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridProd.MultiSelect = false;
        _gridProd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _gridProd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 22, ReadOnly = true });
        _gridProd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Produto", FillWeight = 78, ReadOnly = true });
        _gridProd.SelectionChanged += (_, _) => CarregarProduto();
        esquerda.Controls.Add(_gridProd);
        var etDir = new Panel { Dock = DockStyle.Right, Width = 12, BackColor = UiTheme.Fundo };

        // Same docking order: the title is added last and sits at the very top, with the search
        // bar under it, the right panel and a 12-pixel gap on the right, and the product list
        // filling the rest.
        Controls.Add(esquerda);
        Controls.Add(etDir);
        Controls.Add(direita);
        Controls.Add(busca);
        Controls.Add(topo);

        // Warehouses load before the search because filling the product grid can select a row, and
        // that path reads the origin combo to color its border.
        CarregarDepositos();
        BuscarProdutos();
    }

    /// <summary>
    /// Caption label at a fixed point inside the transfer panel.
    /// </summary>
    private static Label Rot(string t, int x, int y) => new() { Text = t, AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new Point(x, y) };

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // posiciona o cursor no campo de busca ao entrar na tela.
        BeginInvoke(new Action(() => _txtBusca.Focus()));
    }

    private void CarregarDepositos()
    {
        _depositos.Clear();
        foreach (var d in DepositoRepositorio.Listar(true)) _depositos.Add((d.Id, d.Nome));
        foreach (var c in new[] { _cboOrigem, _cboDestino })
        {
            c.Items.Clear();
            foreach (var (_, n) in _depositos) c.Items.Add(n);
        }
        // Defaults to the first two warehouses so origin and destination differ; with only one
        // warehouse the destination stays unselected.
        if (_depositos.Count > 0) _cboOrigem.SelectedIndex = 0;
        if (_depositos.Count > 1) _cboDestino.SelectedIndex = 1;
    }

    /// <summary>
    /// Returns 0 when the combo has no valid selection.
    /// </summary>
    private int DepId(ComboArredondado cbo) => cbo.SelectedIndex >= 0 && cbo.SelectedIndex < _depositos.Count ? _depositos[cbo.SelectedIndex].Id : 0;

    private void BuscarProdutos()
    {
        // Fetches the first page of at most 300 matches for the trimmed text, and the result
        // replaces the cached list that CarregarProduto searches.
        _produtos = ProdutoRepositorio.Buscar(_txtBusca.Text.Trim(), "Todos", 1, 300).Itens.ToList();
        _gridProd.Rows.Clear();
        foreach (var p in _produtos)
            _gridProd.Rows.Add(p.Id, string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo, p.Nome);
    }

    private void CarregarProduto()
    {
        // CurrentRow is null while the grid is being cleared; returning then leaves the previous
        // product state in place.
        var idObj = _gridProd.CurrentRow?.Cells["Id"].Value;
        if (idObj == null) return;
        _produtoId = Convert.ToInt32(idObj);
        var p = _produtos.FirstOrDefault(x => x.Id == _produtoId);
        _lblProduto.Text = p?.Nome ?? "";
        // Variations are reloaded from the repository on each selection change.
        _variacoes = ProdutoVariacaoRepositorio.DoProduto(_produtoId);
        _cboVariacao.Items.Clear();
        if (_variacoes.Count > 0)
        {
            foreach (var v in _variacoes) _cboVariacao.Items.Add(v.Descricao);
            _cboVariacao.Enabled = true;
            // Setting the index fires the combo's handler, which also sets the variation id and
            // loads balances.
            _cboVariacao.SelectedIndex = 0;
            _variacaoId = _variacoes[0].Id;
        }
        else { _cboVariacao.Enabled = false; _variacaoId = 0; }
        CarregarSaldos();
    }

    private void CarregarSaldos()
    {
        _gridSaldos.Rows.Clear();
        // With no product selected the balance grid is left empty.
        if (_produtoId <= 0) return;
        foreach (var s in DepositoRepositorio.SaldosDoProduto(_produtoId, _variacaoId))
            _gridSaldos.Rows.Add(s.DepositoNome, s.Saldo.ToString("N2", PtBr));
        AtualizarDicaOrigem();
    }

    private void AtualizarDicaOrigem()
    {
        if (_produtoId <= 0) return;
        // When no origin is selected DepId yields 0, and the border keeps its current color.
        var orig = DepId(_cboOrigem);
        if (orig > 0)
        {
            var s = DepositoRepositorio.Saldo(_produtoId, _variacaoId, orig);
            // A balance of zero or less at the origin turns the border red; any positive balance
            // restores the normal border.
            _cboOrigem.CorBorda = s > 0 ? UiTheme.Borda : UiTheme.Vermelho;
            // Forces a repaint so the new border color shows.
            _cboOrigem.Invalidate();
        }
    }

    private void Transferir()
    {
        if (_produtoId <= 0) { Aviso("Selecione um produto."); return; }
        // The permission check handles its own feedback; this method just stops when editing is
        // not allowed.
        if (!PermUi.PodeEditar(this, Modulo)) return;
        var orig = DepId(_cboOrigem);
        var dest = DepId(_cboDestino);
        // A quantity that fails to parse, or that is zero or negative, is rejected before any
        // repository call; "3,75" parses as 3.75.
        if (!decimal.TryParse(_txtQtd.Text, System.Globalization.NumberStyles.Any, PtBr, out var qtd) || qtd <= 0)
        { Aviso("Informe uma quantidade válida."); return; }
        try
        {
            // Any exception from the repository is shown as a warning with its message, and the
            // balances and quantity are refreshed only when the call succeeds.
            DepositoRepositorio.Transferir(_produtoId, _variacaoId, orig, dest, qtd, "Transferência manual", Sessao.Usuario);
            CarregarSaldos();
            // Resets the quantity so the same amount is not submitted twice by accident.
            _txtQtd.Text = "0";
            MessageBox.Show(this, "Transferência realizada.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Aviso(ex.Message); }
    }

    /// <summary>
    /// Shows a warning dialog owned by this control.
    /// </summary>
    private void Aviso(string msg) => MessageBox.Show(this, msg, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
