/*
 * Shows a paged, searchable product list in a WinForms control, with stock summary figures in the
 * header and a thumbnail of each product's photo. The constructor builds the header, the search
 * bar, the characteristic filter, the grid and the footer, then calls Recarregar once. Recarregar
 * is the single refresh path: it reads the current search, field, characteristic, value and
 * inactive-toggle state, queries the repositories for one page, and rebuilds every grid row.
 * Search, filter and paging controls reset or move _pagina before calling it. Opening a product is
 * not handled here: it raises AbrirNovo or AbrirEdicao, except for variation rows, which open a
 * grade dialog.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>
/// Tela "Produtos" — Listagem de Produtos: pesquisa, filtro por característica,
/// KPIs de estoque e grade com miniatura das fotos. Duplo clique, Enter ou o botão
/// "Editar" abrem o produto selecionado. A navegação é sinalizada por eventos.
/// </summary>
public sealed class ProdutoListaView : UserControl
{
    /// <summary>
    /// Rows per page, used both for the query and for the pager arithmetic.
    /// </summary>
    private const int TamanhoPagina = 12;
    /// <summary>
    /// One-based current page.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Total matching products from the last query; it drives the "Next" button and the range in
    /// the footer.
    /// </summary>
    private int _total;
    /// <summary>
    /// Stays false while the constructor runs. Setting SelectedIndex during setup fires the filter
    /// change handlers, and this flag keeps them from reloading before the grid exists.
    /// </summary>
    private bool _pronto;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo;
    private readonly ComboBox _cboCaract;
    private readonly ComboBox _cboCaractVal;
    private readonly CheckBox _chkOcultarInativos;
    private readonly DataGridView _grid;
    private readonly Label _lblContagem;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;
    private readonly Label _kpiProdutos, _kpiUnid, _kpiValor, _kpiSemSaldo;

    /// <summary>
    /// Index 0 of the characteristic combo, meaning no characteristic filter.
    /// </summary>
    private const string TodasCaract = "(todas)";
    /// <summary>
    /// Index 0 of the value combo, meaning no value filter.
    /// </summary>
    private const string TodosValores = "(todos)";

    private static readonly System.Globalization.CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Each entry's campo key is passed to the search, and its rotulo fills _cboCampo. The combo
    /// index is used to look up this array, so both must keep the same order.
    /// </summary>
    private static readonly (string campo, string rotulo)[] Campos =
    {
        ("Todos", "Todos"), ("Codigo", "Código"), ("Nome", "Nome"),
        ("Barras", "Cód. Barras"), ("Grupo", "Grupo")
    };

    /// <summary>
    /// Raised by the "+ Novo" button.
    /// </summary>
    public event Action? AbrirNovo;
    /// <summary>
    /// Carries the product Id of the selected non-variation row, or of a variation row when the
    /// grade dialog asks to open the product.
    /// </summary>
    public event Action<int>? AbrirEdicao;

    public ProdutoListaView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle };
        _cboCampo = UiTheme.Combo();
        _cboCaract = UiTheme.Combo();
        _cboCaractVal = UiTheme.Combo();
        _chkOcultarInativos = new CheckBox
        {
            Text = "Ocultar inativos", Font = UiTheme.Negrito, ForeColor = UiTheme.Sub,
            BackColor = Color.Transparent, AutoSize = true, Checked = true
        };
        _grid = new DataGridView();
        _lblContagem = new Label { AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub };
        _kpiProdutos = KpiVal(UiTheme.Texto);
        _kpiUnid = KpiVal(UiTheme.Primaria);
        _kpiValor = KpiVal(UiTheme.Verde);
        _kpiSemSaldo = KpiVal(UiTheme.Vermelho);
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabeca = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        var kpis = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0)
        };
        kpis.Controls.Add(_kpiProdutos);
        kpis.Controls.Add(KpiSep());
        kpis.Controls.Add(_kpiUnid);
        kpis.Controls.Add(KpiSep());
        kpis.Controls.Add(_kpiValor);
        kpis.Controls.Add(KpiSep());
        kpis.Controls.Add(_kpiSemSaldo);
        cabeca.Controls.Add(kpis);
        cabeca.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "📦", "Listagem de Produtos"));

        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 12, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.BorderStyle = BorderStyle.None;
        _txtBusca.PlaceholderText = "Pesquisar por...";
        _txtBusca.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // A new search always restarts at page 1.
            _pagina = 1; Recarregar(); FocarGrade();
            e.Handled = e.SuppressKeyPress = true;
        };
        foreach (var c in Campos) _cboCampo.Items.Add(c.rotulo);
        _cboCampo.SelectedIndex = 0;
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        // Same behaviour as pressing Enter in the search box.
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); FocarGrade(); };
        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        EventHandler ajustarBusca = (_, _) =>
        {
            // Only the rounded box width follows the bar, with a 400 px minimum. The inner
            // controls use fixed x offsets and are centred vertically on the box.
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int mid = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, mid - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, mid - 14, 1, 28);
            _cboCampo.SetBounds(560, mid - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, mid - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += ajustarBusca;
        // Applied once now so the layout is right before the first Resize.
        ajustarBusca(null, EventArgs.Empty);

        var barraFiltro = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        var caixaFiltro = new PainelArredondado { Height = 44, Raio = 12, CorBorda = UiTheme.Borda, BackColor = Color.White };
        var lblFiltro = new Label
        {
            Text = "Filtrar por característica:", AutoSize = true, Font = UiTheme.Negrito,
            ForeColor = UiTheme.Sub, BackColor = Color.Transparent
        };
        _cboCaract.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboCaractVal.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboCaract.FlatStyle = FlatStyle.Flat;
        _cboCaractVal.FlatStyle = FlatStyle.Flat;
        _cboCaract.SelectedIndexChanged += (_, _) =>
        {
            CarregarValoresFiltro();
            if (_pronto) { _pagina = 1; Recarregar(); }
        };
        _cboCaractVal.SelectedIndexChanged += (_, _) => { if (_pronto) { _pagina = 1; Recarregar(); } };
        var btnLimparFiltro = UiTheme.BotaoSecundario("Limpar filtro");
        btnLimparFiltro.MinimumSize = new Size(0, 0);
        // Returns to "(todas)", and the change handler then clears the value list and reloads. If
        // the index is already 0, no change event fires and nothing reloads.
        btnLimparFiltro.Click += (_, _) => _cboCaract.SelectedIndex = 0;
        _chkOcultarInativos.CheckedChanged += (_, _) => { if (_pronto) { _pagina = 1; Recarregar(); } };

        caixaFiltro.Controls.Add(lblFiltro);
        caixaFiltro.Controls.Add(_cboCaract);
        caixaFiltro.Controls.Add(_cboCaractVal);
        caixaFiltro.Controls.Add(_chkOcultarInativos);
        caixaFiltro.Controls.Add(btnLimparFiltro);
        barraFiltro.Controls.Add(caixaFiltro);
        EventHandler ajustarFiltro = (_, _) =>
        {
            caixaFiltro.SetBounds(24, 0, Math.Max(420, barraFiltro.Width - 48), 44);
            int fmid = caixaFiltro.Height / 2;
            lblFiltro.Location = new Point(16, fmid - lblFiltro.Height / 2);
            // Both combos start 14 px after the auto-sized label. The second combo sits 200 px
            // further on, which leaves a 10 px gap after the first one's 190 px width.
            int fx = 16 + lblFiltro.Width + 14;
            _cboCaract.Width = 190; _cboCaract.Location = new Point(fx, fmid - _cboCaract.Height / 2);
            _cboCaractVal.Width = 190; _cboCaractVal.Location = new Point(fx + 200, fmid - _cboCaractVal.Height / 2);
            btnLimparFiltro.Size = new Size(150, 32);
            btnLimparFiltro.Location = new Point(caixaFiltro.Width - 16 - btnLimparFiltro.Width, fmid - btnLimparFiltro.Height / 2);
            // The checkbox sits 16 px to the left of the right-aligned "Limpar filtro" button.
            _chkOcultarInativos.Location = new Point(btnLimparFiltro.Left - 16 - _chkOcultarInativos.Width, fmid - _chkOcultarInativos.Height / 2);
        };
        barraFiltro.Resize += ajustarFiltro;
        // This runs after the handler at SelectedIndexChanged is attached, so selecting index 0
        // here also fills the value combo through CarregarValoresFiltro. _pronto is still false,
        // so no reload happens.
        CarregarCaracteristicasFiltro();
        ajustarFiltro(null, EventArgs.Empty);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblContagem.Location = new Point(24, 24);
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // With 25 products, page 2 can move on because 24 < 25, but page 3 cannot because 36 < 25
        // is false.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        btnNovo.Size = new Size(120, 40); btnEditar.Size = new Size(112, 40);
        _btnAnt.Size = _btnProx.Size = new Size(124, 40);
        rodape.Controls.Add(UiTheme.BarraDireita(new Control[] { btnNovo, btnEditar, _btnProx, _btnAnt }));
        rodape.Controls.Add(_lblContagem);

        var gradeHolder = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowTemplate.Height = 46;
        // Column order matters: Rows.Add in Recarregar passes values positionally as Id, Foto,
        // Codigo, Nome, Grupo, PrecoVenda, Saldo, Un, Ativo.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(new DataGridViewImageColumn
        {
            Name = "Foto", HeaderText = "", FillWeight = 6, ReadOnly = true,
            ImageLayout = DataGridViewImageCellLayout.Zoom
        });
        _grid.Columns.Add(Coluna("Codigo", "Código", 8));
        _grid.Columns.Add(Coluna("Nome", "Nome / Descrição", 34));
        _grid.Columns.Add(Coluna("Grupo", "Grupo", 16));
        _grid.Columns.Add(ColunaDir("PrecoVenda", "Preço Venda", 12));
        _grid.Columns.Add(ColunaDir("Saldo", "Saldo", 8));
        _grid.Columns.Add(Coluna("Un", "UN", 6));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 6));
        // A RowIndex of -1 is the header, so double-clicking it does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                EditarSelecionado();
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Up && _grid.CurrentRow?.Index == 0)
            {
                _txtBusca.Focus();
                _txtBusca.SelectAll();
                e.Handled = true;
            }
        };
        gradeHolder.Controls.Add(_grid);

        // Docked controls are laid out from the last added to the first. The footer therefore
        // takes the bottom, then the header, search bar and filter bar stack from the top, and the
        // grid fills what remains.
        Controls.Add(gradeHolder);
        Controls.Add(barraFiltro);
        Controls.Add(barraBusca);
        Controls.Add(cabeca);
        Controls.Add(rodape);

        // From here on, filter changes reload the list.
        _pronto = true;
        Recarregar();
    }

    private void CarregarCaracteristicasFiltro()
    {
        _cboCaract.Items.Clear();
        _cboCaract.Items.Add(TodasCaract);
        // The characteristic names shown after "(todas)".
        foreach (var c in ProdutoCategoriaRepositorio.Listar("CARACTERISTICA")) _cboCaract.Items.Add(c);
        _cboCaract.SelectedIndex = 0;
    }

    private void CarregarValoresFiltro()
    {
        _cboCaractVal.Items.Clear();
        _cboCaractVal.Items.Add(TodosValores);
        string origem = _cboCaract.SelectedIndex > 0 ? _cboCaract.SelectedItem?.ToString() ?? "" : "";
        if (origem.Length > 0)
            foreach (var v in ProdutoCategoriaRepositorio.ListarFilhos("CARACT_VALOR", origem))
                _cboCaractVal.Items.Add(v);
        _cboCaractVal.SelectedIndex = 0;
        _cboCaractVal.Enabled = origem.Length > 0;
    }

    public void Recarregar()
    {
        string campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].campo;
        string? caract = _cboCaract.SelectedIndex > 0 ? _cboCaract.SelectedItem?.ToString() : null;
        string? valor = _cboCaractVal.SelectedIndex > 0 ? _cboCaractVal.SelectedItem?.ToString() : null;
        var pagina = ProdutoRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina, caract, valor, _chkOcultarInativos.Checked);
        _total = pagina.Total;

        // Variation-level filtering applies only when both a characteristic and a value are
        // chosen. A characteristic alone is only passed to the search.
        bool porVariacao = !string.IsNullOrWhiteSpace(caract) && !string.IsNullOrWhiteSpace(valor);
        // Per-product stock restricted to the chosen characteristic value. It is used only for
        // products without grade rows, and an empty dictionary otherwise.
        var saldoFiltrado = porVariacao
            ? ProdutoVariacaoRepositorio.SaldoFiltrado(pagina.Itens.Select(p => p.Id), caract!, valor!)
            : new System.Collections.Generic.Dictionary<int, decimal>();

        // Variations are loaded only for products with ControlaGrade, grouped by product Id for
        // lookup in the row loop.
        var variacoesPorProduto = ProdutoVariacaoRepositorio.DeProdutos(
                pagina.Itens.Where(p => p.ControlaGrade).Select(p => p.Id))
            .GroupBy(v => v.ProdutoId)
            .ToDictionary(g => g.Key, g => g.ToList());

        _grid.Rows.Clear();
        // Photos for the whole page are fetched together. A product with no entry gets the
        // placeholder from Miniatura.
        var fotos = ProdutoFotoRepositorio.ObterVarias(pagina.Itens.Select(p => p.Id));

        foreach (var p in pagina.Itens)
        {
            Image? mini = Miniatura(fotos.TryGetValue(p.Id, out var bytes) ? bytes : null);
            // Products with a blank code show their Id in the Código column.
            string codigoTela = string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo;

            // A product with variations is shown as one row per variation instead of one product
            // row.
            if (variacoesPorProduto.TryGetValue(p.Id, out var grades) && grades.Count > 0)
            {
                // Under a value filter, only variations whose description contains that value are
                // kept. If none match, the product gets no rows at all because of the continue
                // below.
                var visiveis = porVariacao
                    ? grades.Where(v => VariacaoTemValor(v.Descricao, valor!)).ToList()
                    : grades;
                foreach (var gv in visiveis)
                {
                    // A variation price of zero or less falls back to the product's price.
                    decimal precoGrade = gv.PrecoVenda > 0 ? gv.PrecoVenda : p.PrecoVenda;
                    int rVar = _grid.Rows.Add(
                        p.Id, mini, codigoTela, p.Nome + "  " + gv.Descricao, p.Grupo,
                        precoGrade.ToString("N2", PtBr),
                        gv.Saldo.ToString("N2", PtBr),
                        p.UnidadeSaida, p.Ativo ? "Sim" : "Não");
                    var linha = _grid.Rows[rVar];
                    // Marks the row so that EditarSelecionado opens the grade dialog instead of
                    // the product editor.
                    linha.Tag = "VAR";
                    // Grey for inactive products takes priority over red for zero or negative
                    // stock. The Saldo cell is still made red and bold in both cases.
                    if (!p.Ativo) linha.DefaultCellStyle.ForeColor = UiTheme.Sub;
                    else if (gv.Saldo <= 0) linha.DefaultCellStyle.ForeColor = UiTheme.Vermelho;
                    if (gv.Saldo <= 0)
                    {
                        linha.Cells["Saldo"].Style.ForeColor = UiTheme.Vermelho;
                        linha.Cells["Saldo"].Style.Font = new Font(_grid.Font, FontStyle.Bold);
                    }
                }
                continue;
            }

            // Uses the filtered stock when a value filter is active and the product has an entry,
            // otherwise the product's own stock.
            decimal saldo = porVariacao && saldoFiltrado.TryGetValue(p.Id, out var sf) ? sf : p.Saldo;
            int r = _grid.Rows.Add(
                p.Id, mini, codigoTela,
                string.IsNullOrWhiteSpace(p.Descricao) ? p.Nome : p.Nome + "  —  " + p.Descricao,
                p.Grupo,
                p.PrecoVenda.ToString("N2", PtBr),
                saldo.ToString("N2", PtBr),
                p.UnidadeSaida, p.Ativo ? "Sim" : "Não");
            if (!p.Ativo) _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Sub;
            else if (saldo <= 0) _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
            if (saldo <= 0)
            {
                var cel = _grid.Rows[r].Cells["Saldo"];
                cel.Style.ForeColor = UiTheme.Vermelho;
                cel.Style.Font = new Font(_grid.Font, FontStyle.Bold);
            }
        }

        // For 25 products on page 3, this shows 25–25. With no results it shows 0–0.
        int de = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int ate = Math.Min(_pagina * TamanhoPagina, _total);
        // Under a value filter, the footer also shows the total stock for that characteristic
        // value as reported by TotalFiltrado.
        _lblContagem.Text = porVariacao
            ? $"{_total} registro(s)   ·   Estoque de \"{valor}\": {ProdutoVariacaoRepositorio.TotalFiltrado(caract!, valor!).ToString("N2", PtBr)}   ·   {de}–{ate}"
            : $"{_total} registro(s) encontrado(s)   ·   {de}–{ate}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
        // Called after every reload, although Resumo receives none of the current search or filter
        // values.
        AtualizarKpis();
    }

    private void AtualizarKpis()
    {
        try
        {
            var r = ProdutoRepositorio.Resumo();
            _kpiProdutos.Text = $"Produtos: {r.Produtos.ToString("N0", PtBr)}";
            _kpiUnid.Text = $"Unidades: {r.Unidades.ToString("N0", PtBr)}";
            _kpiValor.Text = $"Estoque: R$ {r.Valor.ToString("N2", PtBr)}";
            _kpiSemSaldo.Text = $"Sem saldo: {r.SemSaldo.ToString("N0", PtBr)}";
            _kpiSemSaldo.ForeColor = r.SemSaldo > 0 ? UiTheme.Vermelho : UiTheme.Verde;
        }
        catch { }
    }

    private static Label KpiVal(Color cor) => new()
    {
        AutoSize = true, Text = "—", Font = new Font("Segoe UI Semibold", 10.5f),
        ForeColor = cor, Margin = new Padding(0), BackColor = Color.Transparent
    };

    private static Label KpiSep() => new()
    {
        Text = "·", AutoSize = true, Font = new Font("Segoe UI", 11f), ForeColor = UiTheme.BordaForte,
        Margin = new Padding(12, 0, 12, 0), BackColor = Color.Transparent
    };

    private void FocarGrade()
    {
        // With an empty grid, focus stays where it was.
        if (_grid.Rows.Count == 0) return;
        _grid.Focus();
        _grid.ClearSelection();
        _grid.Rows[0].Selected = true;
        // Any exception from setting the current cell is ignored, and row 0 stays selected.
        try { _grid.CurrentCell = _grid.Rows[0].Cells["Nome"]; } catch { }
    }

    private void EditarSelecionado()
    {
        var row = _grid.CurrentRow;
        // Returns when there is no current row or its Id cell is empty.
        if (row?.Cells["Id"].Value is null) return;
        int id = Convert.ToInt32(row.Cells["Id"].Value);
        // Variation rows carry their parent product's Id, so that Id is passed to the grade
        // dialog.
        if (row.Tag as string == "VAR") { AbrirGrade(id); return; }
        AbrirEdicao?.Invoke(id);
    }

    private void AbrirGrade(int produtoId)
    {
        var prod = ProdutoRepositorio.Obter(produtoId);
        if (prod is null) return;
        using var dlg = new GradeVariacoesDialog(produtoId, prod.Nome);
        // Cancelling the dialog leaves the list untouched. An OK result either hands off to the
        // product editor or reloads to show changes made in the dialog.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        if (dlg.AbrirProduto) AbrirEdicao?.Invoke(produtoId);
        else Recarregar();
    }

    /// <summary>
    /// Splits the description on '/' and compares each trimmed part with the value, ignoring case.
    /// For example, "P / Azul" matches "azul".
    /// </summary>
    private static bool VariacaoTemValor(string descricao, string valor)
        => descricao.Split('/').Any(t => string.Equals(t.Trim(), valor.Trim(), StringComparison.OrdinalIgnoreCase));

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true
    };

    private static DataGridViewTextBoxColumn ColunaDir(string nome, string titulo, int peso)
    {
        var col = Coluna(nome, titulo, peso);
        // Right-aligned, for the numeric columns.
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return col;
    }

    private static DataGridViewTextBoxColumn ColOculta(string nome) => new()
    {
        Name = nome, Visible = false
    };

    private static Image? Miniatura(byte[]? bytes)
    {
        // A null or empty byte array gets the shared placeholder image.
        if (bytes is not { Length: > 0 }) return PlaceholderFoto;
        try
        {
            using var ms = new MemoryStream(bytes);
            using var origem = Image.FromStream(ms);
            var thumb = new Bitmap(40, 40);
            using var g = Graphics.FromImage(thumb);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Scales to fit a 40×40 square while keeping the aspect ratio. An 800×400 photo gives
            // a scale of 0.05 and a 40×20 image drawn at (0, 10).
            double escala = Math.Min(40d / origem.Width, 40d / origem.Height);
            // Math.Max keeps each side at 1 px or more for very thin images.
            int w = Math.Max(1, (int)(origem.Width * escala)), h = Math.Max(1, (int)(origem.Height * escala));
            g.DrawImage(origem, (40 - w) / 2, (40 - h) / 2, w, h);
            return thumb;
        }
        catch { return PlaceholderFoto; }
    }

    /// <summary>
    /// A single shared instance that is returned for every product without a usable photo.
    /// </summary>
    private static readonly Image PlaceholderFoto = Icones.Obter("foto", "📷", 24);
}
