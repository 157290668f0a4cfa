/*
 * Shows carrier records in a searchable, paged grid of 12 rows per page, fetched from
 * TransportadoraRepositorio.Buscar using the search text and the chosen field. The fields _pagina
 * and _total hold the paging state. Recarregar reads them to fetch the page, fill the grid, set
 * the count label and enable or disable the paging buttons. The search and paging handlers change
 * _pagina and then call Recarregar. The view opens nothing itself: it raises AbrirNovo, or
 * AbrirEdicao with the selected row's Id, for the host to handle.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Transportadoras;

/// <summary>Listagem de transportadoras.</summary>
public sealed class TransportadoraListaView : UserControl
{
    private const int TamanhoPagina = 12;

    /// <summary>
    /// Pairs the field key passed to the repository with the text shown in the combo; the combo
    /// items are added in this order, so a combo index maps straight to an entry here.
    /// </summary>
    private static readonly (string Campo, string Titulo)[] Campos =
    [
        ("Todos", "Todos"), ("Documento", "Documento"), ("Nome", "Nome"), ("Fantasia", "Fantasia"), ("Municipio", "Município"),
    ];

    /// <summary>
    /// One-based page number; any new search resets it to 1.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Total number of matches reported by the last Recarregar; the paging buttons compare against
    /// it.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo;
    private readonly DataGridView _grid;
    private Label _lblContagem;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public TransportadoraListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle };
        _cboCampo = UiTheme.Combo();
        _grid = new DataGridView();
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");

        var cabecalho = UiTheme.CabecalhoComInfo("transportadoras", "🚚", "Listagem de Transportadoras", out _lblContagem);

        // The Fill panel is added first so it is docked last and takes whatever space the top and
        // bottom bars leave.
        Controls.Add(BuildLista());
        Controls.Add(BuildBuscaRibbon());
        Controls.Add(cabecalho);
        Controls.Add(BuildRodape());
        // Loads page 1 as soon as the view is built.
        Recarregar();
    }

    private Control BuildLista()
    {
        var arredor = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };

        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column lets EditarSelecionado read the record key without showing it.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Documento", "Documento", 16));
        _grid.Columns.Add(Coluna("Nome", "Nome", 30));
        _grid.Columns.Add(Coluna("Fantasia", "Fantasia", 24));
        _grid.Columns.Add(Coluna("Municipio", "Município", 14));
        _grid.Columns.Add(Coluna("Uf", "UF", 6));
        _grid.Columns.Add(Coluna("Telefone", "Telefone", 14));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        // RowIndex is -1 when the header is double-clicked, so only data rows open the editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };

        arredor.Controls.Add(_grid);
        return arredor;
    }

    private Control BuildBuscaRibbon()
    {
        // Ribbon "Pesquisar por [campo] [buscar]" numa faixa clara.
        var barra = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };

        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.BorderStyle = BorderStyle.None;
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // A new filter can have fewer pages than the current one, so the search restarts at page
        // 1.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };

        foreach (var c in Campos) _cboCampo.Items.Add(c.Titulo);
        _cboCampo.SelectedIndex = 0;

        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };

        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(btnBuscar);

        barra.Controls.Add(caixaBusca);
        // Lays out the search box by hand at fixed offsets: the box is at least 400 wide and its
        // children are centred vertically on its height of 46 (centro = 23).
        EventHandler posicionar = (_, _) =>
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barra.Width - 48), 46);
            int centro = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, centro - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, centro - 14, 1, 28);
            _cboCampo.SetBounds(560, centro - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, centro - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barra.Resize += posicionar;
        // Runs once now so the controls have bounds before the first resize.
        posicionar(null, EventArgs.Empty);
        return barra;
    }

    private Control BuildRodape()
    {
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Moves on only while rows remain past this page: with 30 matches on page 2, 24 < 30
        // allows page 3, and on page 3, 36 < 30 stops it.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();

        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, _btnProx, _btnAnt));
        return rodape;
    }

    public void Recarregar()
    {
        var (campo, _) = Campos[Math.Max(0, _cboCampo.SelectedIndex)];
        var pagina = TransportadoraRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = pagina.Total;

        // Clears the previous page before adding the new rows, so rows never pile up.
        _grid.Rows.Clear();
        foreach (Transportadora t in pagina.Itens)
        {
            int idx = _grid.Rows.Add(
                t.Id,
                Formatadores.CpfCnpj(t.CpfCnpj),
                t.RazaoSocial,
                t.Fantasia,
                t.Municipio,
                t.Uf,
                Formatadores.Telefone(string.IsNullOrWhiteSpace(t.Telefone) ? t.Celular : t.Telefone),
                t.Ativo ? "Sim" : "Não");
            // Inactive carriers stay listed but are greyed out.
            if (!t.Ativo)
                _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // Range of the rows shown: with 30 matches on page 3, de = 25 and ate = min(36, 30) = 30.
        // With no matches both are 0.
        int de = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int ate = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {de}–{ate}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void EditarSelecionado()
    {
        // Does nothing if there is no current row or its Id is empty.
        if (_grid.CurrentRow?.Cells["Id"].Value is not null)
            AbrirEdicao?.Invoke(Convert.ToInt32(_grid.CurrentRow.Cells["Id"].Value));
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColOculta(string nome) => new() { Name = nome, Visible = false };
}
