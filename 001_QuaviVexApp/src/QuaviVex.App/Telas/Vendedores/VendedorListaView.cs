/*
 * A WinForms control that shows a paged, searchable grid of sellers. The constructor builds the
 * header, the search bar, the grid and the footer, then calls Recarregar. Recarregar queries
 * VendedorRepositorio.Buscar with the typed text, the chosen search field, the current page and a
 * page size of 12, then refills the grid and the counters. The search and paging handlers share
 * the _pagina and _total fields and all go through Recarregar. Creating and editing are passed to
 * the host through the AbrirNovo and AbrirEdicao events, while the panel button opens a modal
 * dialog directly.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendedores;

/// <summary>Listagem de vendedores.</summary>
public sealed class VendedorListaView : UserControl
{
    /// <summary>
    /// Each entry pairs the key sent to the repository with the label shown in the combo. Combo
    /// indexes follow this array's order, and Recarregar relies on that to map the selection back
    /// to a key.
    /// </summary>
    private static readonly (string Campo, string Rotulo)[] Campos =
    {
        ("Todos", "Todos"), ("Documento", "CPF"), ("Nome", "Nome"), ("Apelido", "Apelido"), ("Municipio", "Município")
    };
    private const int TamanhoPagina = 12;
    /// <summary>
    /// The page number is 1-based. _total holds the match count from the last query and decides
    /// whether a next page exists.
    /// </summary>
    private int _pagina = 1;
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo;
    private readonly DataGridView _grid;
    private Label _lblContagem;
    private readonly Button _btnAnt, _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public VendedorListaView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.FixedSingle };
        _cboCampo = UiTheme.Combo();
        _grid = new DataGridView();

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabecalho = UiTheme.CabecalhoComInfo("vendedores", "🧑‍💼", "Listagem de Vendedores", out _lblContagem);

        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };

        // Caixa de pesquisa unificada.
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.BorderStyle = BorderStyle.None;
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // Enter and the Buscar button both reset to page 1, so a new filter never opens on a page
        // beyond its results.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        foreach (var c in Campos) _cboCampo.Items.Add(c.Rotulo);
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
        // Children sit at fixed pixel offsets inside the box. Only the box width follows the bar,
        // and it never shrinks below 400.
        EventHandler ajustarBusca = (_, _) =>
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, cy - 14, 1, 28);
            _cboCampo.SetBounds(560, cy - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += ajustarBusca;
        // This runs once up front so the layout applies before any resize event fires.
        ajustarBusca(null, EventArgs.Empty);

        var barraRodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barraRodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // The page advances only while rows remain past the current page. For example, on page 2
        // with 25 matches, 24 < 25, so page 3 is loaded.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        var btnPainel = UiTheme.BotaoSecundario("Painel");
        btnPainel.Click += (_, _) => PainelSelecionado();
        barraRodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, btnPainel, _btnProx, _btnAnt));

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column is where EditarSelecionado and PainelSelecionado read the seller id
        // from.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Documento", "CPF", 16));
        _grid.Columns.Add(Coluna("Nome", "Nome", 32));
        _grid.Columns.Add(Coluna("Apelido", "Apelido", 22));
        _grid.Columns.Add(Coluna("Municipio", "Município", 16));
        _grid.Columns.Add(Coluna("Uf", "UF", 6));
        _grid.Columns.Add(Coluna("Telefone", "Telefone", 14));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        area.Controls.Add(_grid);

        // WinForms docks the last-added control first. The footer and header therefore claim their
        // edges before the search bar, and the Fill area, added first, takes what remains.
        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(barraRodape);

        Recarregar();
    }

    public void Recarregar()
    {
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Campo;
        var pagina = VendedorRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = pagina.Total;
        _grid.Rows.Clear();
        foreach (var v in pagina.Itens)
        {
            // Values follow the grid's column order. The phone column falls back to Celular when
            // Telefone is blank.
            var i = _grid.Rows.Add(v.Id, Formatadores.CpfCnpj(v.Cpf), v.Nome, v.Apelido, v.Municipio, v.Uf,
                Formatadores.Telefone(string.IsNullOrWhiteSpace(v.Telefone) ? v.Celular : v.Telefone),
                v.Ativo ? "Sim" : "Não");
            // Inactive sellers are drawn in the muted text color.
            if (!v.Ativo) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }
        // With 30 matches on page 3, ini = 25 and fim = min(36, 30) = 30, which shows "25–30".
        // With no matches the label shows 0–0.
        int ini = _total == 0 ? 0 : ((_pagina - 1) * TamanhoPagina) + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {ini}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void PainelSelecionado()
    {
        var linha = _grid.CurrentRow;
        // Nothing happens when no row is current or its Id cell is empty.
        if (linha?.Cells["Id"].Value is null) return;
        // The using declaration disposes the dialog once the modal closes. FindForm supplies the
        // owner window.
        using var dlg = new VendedorPainelDialog(Convert.ToInt32(linha.Cells["Id"].Value));
        dlg.ShowDialog(FindForm());
    }

    private void EditarSelecionado()
    {
        var linha = _grid.CurrentRow;
        if (linha?.Cells["Id"].Value is not null)
            AbrirEdicao?.Invoke(Convert.ToInt32(linha.Cells["Id"].Value));
    }

    /// <summary>
    /// With AutoSizeColumnsMode set to Fill, each column's width is proportional to its FillWeight
    /// among the visible columns.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColOculta(string nome) =>
        new() { Name = nome, Visible = false };
}
