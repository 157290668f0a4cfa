/*
 * Shows a paged, searchable list of clients. The constructor builds the header, the search bar,
 * the grid and the footer. Pressing Enter, clicking Buscar and both page buttons all go through
 * Recarregar, which queries ClienteRepositorio.Buscar and refreshes the grid, the count label and
 * the page buttons. The fields _pagina and _total hold the shared paging state. New and edit
 * requests are handed to subscribers through events, while the panel button opens a modal dialog
 * for the selected id.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Clientes;

/// <summary>Listagem de clientes com busca e paginação.</summary>
public sealed class ClienteListaView : UserControl
{
    /// <summary>
    /// Rows per page, used both in the repository query and in the range and next-page
    /// calculations.
    /// </summary>
    private const int TamanhoPagina = 12;

    /// <summary>
    /// The combo items are added in this array's order, and Recarregar maps SelectedIndex back to
    /// Valor, so the order here decides which field value is sent to the repository.
    /// </summary>
    private static readonly (string Valor, string Rotulo)[] Campos =
    {
        ("Todos", "Todos"),
        ("Documento", "Documento"),
        ("Nome", "Nome"),
        ("Fantasia", "Fantasia"),
        ("Municipio", "Município"),
    };

    /// <summary>
    /// One-based current page; _total is the full match count from the last query, not just the
    /// rows on this page.
    /// </summary>
    private int _pagina = 1;
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo = UiTheme.Combo();
    private readonly DataGridView _grid;
    private Label _lblContagem;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public ClienteListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabecalho = UiTheme.CabecalhoComInfo("clientes", "👤", "Listagem de Clientes",
            out _lblContagem);

        // Barra de busca: caixa arredondada com campo de pesquisa, seletor e botão dentro
        var barraBusca = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6),
        };
        var caixaBusca = new PainelArredondado
        {
            Height = 46,
            Raio = 10,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White,
        };
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11F) };
        _txtBusca.BorderStyle = BorderStyle.None;
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // Enter starts again at page 1, so a new filter never opens on a page past the end of its
        // results.
        _txtBusca.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); }
        };

        foreach (var (_, rotulo) in Campos)
        {
            _cboCampo.Items.Add(rotulo);
        }

        _cboCampo.SelectedIndex = 0;

        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };

        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(btnBuscar);

        barraBusca.Controls.Add(caixaBusca);
        // Places the children at fixed x offsets, while the box itself stays at least 400 wide;
        // each child is centred vertically on the box's middle.
        EventHandler ajustarBusca = (_, _) =>
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int meio = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, meio - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, meio - 14, 1, 28);
            _cboCampo.SetBounds(560, meio - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, meio - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += ajustarBusca;
        // Runs once at once, so the layout is set before the first Resize fires.
        ajustarBusca(null, EventArgs.Empty);

        // Barra inferior com paginação e ações
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        // Repeats the enabled-state check, so a click never moves below page 1.
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // A next page exists only while the rows through this page are fewer than the total; for
        // example, page 2 with a total of 24 gives 24 < 24, which is false, so nothing happens.
        _btnProx.Click += (_, _) =>
        { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnPainel = UiTheme.BotaoSecundario("Painel");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        btnPainel.Click += (_, _) => PainelSelecionado();

        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, btnPainel, _btnProx, _btnAnt));

        // Grade
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        // The hidden Id column is what IdSelecionado reads by name.
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Documento", "Documento", 16));
        _grid.Columns.Add(Coluna("Nome", "Nome", 26));
        _grid.Columns.Add(Coluna("Fantasia", "Fantasia", 22));
        _grid.Columns.Add(Coluna("Municipio", "Município", 14));
        _grid.Columns.Add(Coluna("Uf", "UF", 6));
        _grid.Columns.Add(Coluna("Celular", "Celular", 14));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        // RowIndex is -1 for the header row, so double-clicking a header is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        area.Controls.Add(_grid);

        // WinForms docks from the last-added control back, so the footer and then the two top bars
        // take their space first, and the Fill area gets only what remains.
        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(rodape);

        Recarregar();
    }

    public void Recarregar()
    {
        // An index of -1 (no selection) falls back to the first entry.
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Valor;
        var pagina = ClienteRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);

        _total = pagina.Total;
        _grid.Rows.Clear();
        foreach (var c in pagina.Itens)
        {
            int r = _grid.Rows.Add(c.Id, Formatadores.CpfCnpj(c.CpfCnpj), c.RazaoSocial,
                c.Fantasia, c.Municipio, c.Uf, Formatadores.Telefone(c.Celular), c.Ativo ? "Sim" : "Não");
            // Inactive clients are shown in the muted text colour.
            if (!c.Ativo)
            {
                _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Sub;
            }
        }

        // For page 3 with a total of 30, inicio is 25 and fim is min(36, 30) = 30; with no
        // results, both are 0.
        int inicio = _total == 0 ? 0 : ((_pagina - 1) * TamanhoPagina) + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {inicio}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = (_pagina * TamanhoPagina) < _total;
    }

    /// <summary>
    /// Returns null when there is no current row or its Id cell is empty.
    /// </summary>
    private int? IdSelecionado()
    {
        var atual = _grid.CurrentRow;
        var valor = atual?.Cells["Id"].Value;
        return valor is null ? null : Convert.ToInt32(valor);
    }

    private void EditarSelecionado()
    {
        if (IdSelecionado() is { } id)
        {
            AbrirEdicao?.Invoke(id);
        }
    }

    private void PainelSelecionado()
    {
        if (IdSelecionado() is not { } id)
        {
            return;
        }

        // The dialog is owned by the containing form and is disposed once ShowDialog returns.
        using var dlg = new ClientePainelDialog(id);
        dlg.ShowDialog(FindForm());
    }

    /// <summary>
    /// Read-only column; FillWeight sets its relative width, because the grid uses Fill sizing.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
    };

    private static DataGridViewTextBoxColumn ColOculta(string nome) => new()
    {
        Name = nome, Visible = false,
    };
}
