/*
 * Shows a paged list of users. Recarregar sends the search text, the chosen field and the current
 * page (12 rows) to UsuarioRepositorio.Buscar. It then fills the grid, the count label and the
 * enabled state of the paging buttons. _pagina and _total are the shared state: each new search
 * resets the page to 1, and the paging buttons move it within _total. New and Edit open nothing
 * here; they raise AbrirNovo or AbrirEdicao with the user id for the hosting view.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Permissoes;

/// <summary>Listagem de usuários (campo de pesquisa, barra de paginação e grade).</summary>
public sealed class UsuarioListaView : UserControl
{
    private const int TamanhoPagina = 12;

    /// <summary>
    /// The page number starts at 1.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// The match count from the last search; it decides whether Next may advance.
    /// </summary>
    private int _total;

    /// <summary>
    /// Pairs the field key sent to the repository with its label in the combo; the combo index is
    /// used as the array index, so the items must be added in this order.
    /// </summary>
    private static readonly (string campo, string rotulo)[] Campos =
        [("Todos", "Todos"), ("Documento", "CPF"), ("Nome", "Nome"), ("Email", "E-mail")];

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo;
    private readonly DataGridView _grid;
    private readonly Label _lblContagem;
    private readonly Button _btnAnt, _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public UsuarioListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // The label given back through out is the one Recarregar writes the count into.
        var cabecalho = UiTheme.CabecalhoComInfo("usuario", "👤", "Listagem de Usuários", out _lblContagem);

        // ── Barra de pesquisa ───────────────────────────────────────
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.None };
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // A new search goes back to page 1, so a smaller result set is never asked for a page past
        // its end.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        _cboCampo = UiTheme.Combo();
        foreach (var (_, rotulo) in Campos) _cboCampo.Items.Add(rotulo);
        _cboCampo.SelectedIndex = 0;
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        // MinimumSize is cleared so the 34 px height takes effect inside the 46 px box.
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };
        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.AddRange([_txtBusca, separador, _cboCampo, btnBuscar]);
        barraBusca.Controls.Add(caixaBusca);
        // layout da caixa: texto, divisor, campo e botão em posições fixas
        void PosicionarBusca(object? s, EventArgs e)
        {
            // The box is at least 400 px wide; the inner controls sit at fixed x positions: text
            // 16–536, divider 548, field 560–760, button 776–886.
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, cy - 14, 1, 28);
            _cboCampo.SetBounds(560, cy - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Resize += PosicionarBusca;
        // Called once so the layout is right before the first Resize.
        PosicionarBusca(null, EventArgs.Empty);

        // ── Barra de navegação ──────────────────────────────────────
        var barraNav = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barraNav.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Example: with 30 users, page 2 allows Next (24 < 30), but page 3 does not (36 ≥ 30).
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        barraNav.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, _btnProx, _btnAnt));

        // ── Grade ───────────────────────────────────────────────────
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // This hidden column carries the user id that EditarSelecionado reads.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Coluna("Documento", "CPF", 16));
        _grid.Columns.Add(Coluna("Nome", "Nome", 30));
        _grid.Columns.Add(Coluna("Email", "E-mail", 28));
        _grid.Columns.Add(Coluna("Celular", "Celular", 14));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        // RowIndex is −1 for the header row, so double-clicking a header does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };

        var gradeHost = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        gradeHost.Controls.Add(_grid);
        // The fill panel is added first because WinForms docks the last-added controls first, so
        // the bars take their edges and the grid gets the space that remains.
        Controls.Add(gradeHost);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(barraNav);

        // The first page is loaded as soon as the view is built.
        Recarregar();
    }

    public void Recarregar()
    {
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].campo;
        var pagina = UsuarioRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = pagina.Total;

        // The previous page's rows are removed before the new page is added.
        _grid.Rows.Clear();
        foreach (var u in pagina.Itens)
        {
            int idx = _grid.Rows.Add(u.Id, Formatadores.CpfCnpj(u.Cpf), u.Nome, u.Email,
                Formatadores.Telefone(u.Celular), u.Ativo ? "Sim" : "Não");
            // Inactive users are shown in the secondary text colour.
            if (!u.Ativo) _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // Example: 30 users on page 3 give 25–30; with 0 users both ends are 0.
        int inicio = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} usuário(s) encontrado(s)   ·   {inicio}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void EditarSelecionado()
    {
        // With no current row, no event is raised.
        if (_grid.CurrentRow?.Cells["Id"].Value is { } v)
            AbrirEdicao?.Invoke(Convert.ToInt32(v));
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };
}
