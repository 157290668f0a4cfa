/*
 * Shows a paged, searchable grid of assembly records and passes every action on them to whoever
 * subscribes to its events. The search text and the chosen field go through Recarregar to
 * MontagemRepositorio.Buscar, and the returned page and total refill the grid, the count label and
 * the paging buttons. _pagina and _total are shared by the search, paging and button handlers, and
 * a new search resets _pagina to 1 before reloading. Edit, duplicate and produce-more read the
 * hidden Id column of the current row and raise their event with it. New and batch production
 * raise their events without an id.
 */
using QuaviVex.App.Ui;

using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Composicao;

/// <summary>Listagem Montagem Composição (cadastro de kits). Novo/Editar/Duplicar/Produzir chegam via eventos.</summary>
public sealed class MontagemListaView : UserControl
{
    const int TamanhoPagina = 12;

    static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Pairs each search key sent to the repository with the label shown in the combo. The combo
    /// index picks the pair, so this order must match the order in which the constructor adds the
    /// labels.
    /// </summary>
    static readonly (string idx, string rotulo)[] Campos =
    [
        ("Todos", "Todos"), ("Codigo", "Código"), ("Composicao", "Composição")
    ];

    /// <summary>
    /// _pagina counts from 1. _total is the match count from the last search and decides whether a
    /// next page exists.
    /// </summary>
    int _pagina = 1, _total;
    readonly TextBox _txtBusca;
    readonly ComboBox _cboCampo;
    readonly DataGridView _grid;
    Label _lblContagem;
    readonly Button _btnAnt, _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;
    public event Action<int>? AbrirDuplicar;
    public event Action<int>? ProduzirMais;
    public event Action? ProduzirLote;

    public MontagemListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabec = UiTheme.CabecalhoComInfo("produtos", "\U0001f9e9", "Listagem Montagem Composição", out _lblContagem);

        // Busca
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11F) };
        _cboCampo = UiTheme.Combo();
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // Enter works like the Buscar button: it goes back to page 1 and then reloads, so a new
        // filter never starts on a page past its results.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        foreach (var (_, rot) in Campos) _cboCampo.Items.Add(rot);
        _cboCampo.SelectedIndex = 0;
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };
        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(btnBuscar);
        // Places the box's children at fixed x offsets, centred on half the box height. The box
        // keeps at least 400 px of width even when the bar is narrower. It is called once below so
        // the layout exists before any resize.
        void Posicionar(object? s, EventArgs e)
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int m = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, m - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, m - 14, 1, 28);
            _cboCampo.SetBounds(560, m - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, m - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Controls.Add(caixaBusca);
        barraBusca.Resize += Posicionar;
        Posicionar(null, EventArgs.Empty);

        // Rodapé
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // With 12 per page and 25 total, page 2 checks 24 < 25 and may advance to page 3. On page
        // 3, 36 ≥ 25 blocks any further page.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnProduzirMais = UiTheme.BotaoSecundario("Produzir mais");
        var btnProduzirLote = UiTheme.BotaoSecundario("Produzir em lote");
        var btnDuplicar = UiTheme.BotaoSecundario("Duplicar");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnProduzirMais.Click += (_, _) => ProduzirMaisSelecionado();
        btnProduzirLote.Click += (_, _) => ProduzirLote?.Invoke();
        btnDuplicar.Click += (_, _) => DuplicarSelecionado();
        btnEditar.Click += (_, _) => EditarSelecionado();
        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnProduzirMais, btnProduzirLote, btnDuplicar, btnEditar, _btnProx, _btnAnt));

        // Grade
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Hidden column holding the record id, which the selection handlers read by the name "Id".
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Coluna("Emissao", "Emissão", 16));
        _grid.Columns.Add(Coluna("Codigo", "Código", 10));
        _grid.Columns.Add(Coluna("Composicao", "Composição", 34));
        _grid.Columns.Add(Coluna("Quantidade", "Quantidade", 14));
        _grid.Columns.Add(ColDir("Total", "Total", 14));
        // RowIndex is -1 for the header row, so double-clicking a header does not open editing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        area.Controls.Add(_grid);

        // The fill area is added first, so it is docked last and takes only the space left by the
        // header, search bar and footer.
        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(cabec);
        Controls.Add(rodape);
        Recarregar();
    }

    public void Recarregar()
    {
        string campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].idx;
        PaginaMontagens r = MontagemRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = r.Total;
        _grid.Rows.Clear();
        foreach (Montagem m in r.Itens)
            _grid.Rows.Add(m.Id, m.Emissao, m.ProdutoCodigo, m.ProdutoNome,
                m.Quantidade.ToString("N2", PtBr), "R$ " + m.ValorTotal.ToString("N2", PtBr));

        // Gives the range shown in the label. With 25 total on page 3, inicio is 25 and fim is
        // min(36, 25) = 25. With no results, both are 0.
        int inicio = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} composição(ões)   ·   {inicio}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    void EditarSelecionado()
    {
        var row = _grid.CurrentRow;
        // Does nothing when there is no current row or its Id cell is null. The cell holds an
        // object, so it is converted to int before the event is raised.
        if (row?.Cells["Id"].Value is { } id) AbrirEdicao?.Invoke(Convert.ToInt32(id));
    }

    void DuplicarSelecionado()
    {
        var row = _grid.CurrentRow;
        if (row?.Cells["Id"].Value is { } id) AbrirDuplicar?.Invoke(Convert.ToInt32(id));
    }

    void ProduzirMaisSelecionado()
    {
        var row = _grid.CurrentRow;
        if (row?.Cells["Id"].Value is { } id) ProduzirMais?.Invoke(Convert.ToInt32(id));
    }

    /// <summary>
    /// Read-only text column whose FillWeight sets its share of the width under Fill autosizing.
    /// ColDir builds the same column right-aligned, for the money value.
    /// </summary>
    static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) =>
        new()
        {
            Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        };
}
