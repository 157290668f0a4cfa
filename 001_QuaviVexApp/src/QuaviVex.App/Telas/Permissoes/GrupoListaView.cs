/*
 * Shows a searchable, paged grid of permission groups, twelve per page. Data comes from
 * GrupoRepositorio.Buscar, which gets the search text, the column name "Descricao", the current
 * page and the page size. The constructor builds the header, search bar, footer and grid, then
 * loads the first page. Recarregar is the single refresh path: it queries the page in _pagina,
 * keeps the total, refills the rows, and updates the count label and the pager buttons. New and
 * edit requests are not handled here; they are raised as events for the hosting control.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Permissoes;

/// <summary>Listagem paginada dos grupos de permissão. Colors/fontes vêm do UiTheme.</summary>
public sealed class GrupoListaView : UserControl
{
    private const int TamanhoPagina = 12;

    /// <summary>
    /// _pagina is 1-based. _total is the match count from the last load, and paging and the count
    /// label both rely on it.
    /// </summary>
    private int _pagina = 1, _total;
    private readonly TextBox _txtBusca = new()
        { Font = new("Segoe UI", 11), BorderStyle = BorderStyle.None };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// The header's out parameter assigns this in the constructor, before Recarregar first runs.
    /// </summary>
    private Label _lblContagem = null!;
    private readonly Button _btnAnt, _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public GrupoListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = UiTheme.CabecalhoComInfo("permissoes", "🔒", "Listagem de Grupos", out _lblContagem);

        // ---------- barra de busca (caixa branca arredondada) ----------
        var barraBusca = new Panel
        {
            Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6),
        };
        var caixaBusca = new PainelArredondado
        {
            Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White,
        };
        _txtBusca.PlaceholderText = "Pesquisar por descrição...";
        // A new search goes back to page 1 so that a narrower filter never leaves the view past
        // its last page.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };

        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };

        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        EventHandler ajustarBusca = (_, _) =>
        {
            // Layout is computed by hand on every resize. For example, a bar 800 wide gives a
            // search box 752 wide, a text box 592 wide, and the button at x 622. The search box
            // never gets narrower than 400.
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            var cy = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, Math.Max(200, caixaBusca.Width - 160), _txtBusca.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 130, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += ajustarBusca;
        // This runs once so the layout exists before the first Resize event.
        ajustarBusca(null, EventArgs.Empty);

        // ---------- rodapé (paginação + ações) ----------
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Next moves on only while items remain past the current page. With _total 25, page 2 (24
        // < 25) can advance, but page 3 (36) cannot.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();

        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, _btnProx, _btnAnt));

        // ---------- grade ----------
        var areaGrade = new Panel
        {
            Dock = DockStyle.Fill, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 4, 24, 4),
        };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // This hidden column holds the key that EditarSelecionado reads.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 80, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ativo", HeaderText = "Ativo", FillWeight = 20, ReadOnly = true });
        // A RowIndex of -1 is the header row, so double-clicking the header does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        areaGrade.Controls.Add(_grid);

        // Later-added controls dock first. That puts the footer at the bottom, the header at the
        // top and the search bar under the header, while the grid area only fills what is left.
        Controls.Add(areaGrade);
        Controls.Add(barraBusca);
        Controls.Add(header);
        Controls.Add(rodape);

        Recarregar();
    }

    public void Recarregar()
    {
        var pagina = GrupoRepositorio.Buscar(_txtBusca.Text, "Descricao", _pagina, TamanhoPagina);
        _total = pagina.Total;
        _grid.Rows.Clear();
        foreach (var g in pagina.Itens)
        {
            var i = _grid.Rows.Add(g.Id, g.Descricao, g.Ativo ? "Sim" : "Não");
            // Rows for inactive groups are drawn in the muted UiTheme.Sub color.
            if (!g.Ativo)
                _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // With _total 25 on page 3, ini is 25 and fim is min(36, 25) = 25. An empty result shows
        // 0–0.
        var ini = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        var fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} grupo(s) encontrado(s)   ·   {ini}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void EditarSelecionado()
    {
        // If no row is current, no event is raised.
        if (_grid.CurrentRow?.Cells["Id"].Value is { } id)
            AbrirEdicao?.Invoke(Convert.ToInt32(id));
    }
}
