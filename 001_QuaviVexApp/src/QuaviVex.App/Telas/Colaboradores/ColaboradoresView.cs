/*
 * Manages employees (Colaboradores) with one screen that switches between a paged list and an
 * editor. ColaboradoresView listens to the list's AbrirNovo and AbrirEdicao events and places a
 * ColaboradorEditView over the hidden list. When the editor raises Salvo or Cancelado, the view
 * removes and disposes it, shows the list again and reloads it. ColaboradorListaView queries
 * ColaboradorRepositorio.Buscar one page of 12 at a time, using the search text and the chosen
 * field. It fills the grid, the record count and the enabled state of the paging buttons from the
 * returned Total.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Colaboradores;

/// <summary>Container de Colaboradores: lista por padrão, com edição in-place.</summary>
public sealed class ColaboradoresView : UserControl
{
    private readonly ColaboradorListaView _lista = new();

    public ColaboradoresView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Creating a record first checks PermUi.PodeInserir; editing an existing record goes
        // through no such check here.
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Colaboradores")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        // A null id opens the editor for a new employee.
        var edit = new ColaboradorEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void VoltarParaLista(Control edit)
    {
        Controls.Remove(edit);
        // The editor is disposed as well as removed, since each edit creates a new one.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        // Reloads so that saved changes appear; the current page and filter are kept.
        _lista.Recarregar();
    }
}

// ──────────────────────────────────────────────────────────────────────────
// Lista
// ──────────────────────────────────────────────────────────────────────────
public sealed class ColaboradorListaView : UserControl
{
    private const int TamanhoPagina = 12;
    /// <summary>
    /// Campo is the key passed to the repository and Rotulo is the text shown; combo indices follow
    /// this array's order.
    /// </summary>
    private static readonly (string Campo, string Rotulo)[] Campos =
    {
        ("Todos", "Todos"), ("Documento", "CPF"), ("Nome", "Nome"), ("Apelido", "Apelido"), ("Cargo", "Cargo")
    };

    /// <summary>
    /// The page number starts at 1.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Total number of matches from the last search; the Next button checks it.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo;
    private readonly DataGridView _grid;
    private Label _lblContagem;
    private readonly Button _btnAnt, _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public ColaboradorListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabecalho = UiTheme.CabecalhoComInfo("colaboradores", "🧑‍🔧", "Listagem de Colaboradores", out _lblContagem);

        // ── Faixa de busca (campo único: digita e filtra ao Enter/Buscar) ──
        var barraBusca = new Panel
        {
            Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6),
        };
        var caixaBusca = new PainelArredondado
        {
            Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White,
        };
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.None, PlaceholderText = "Pesquisar por..." };
        // Enter goes back to page 1, because the new filter may have fewer pages than the current
        // page number.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };

        _cboCampo = UiTheme.Combo();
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
        // posiciona dentro da caixa: campo de texto, separador, combo e botão, com folga
        EventHandler posicionar = (_, _) =>
        {
            // The box is at least 400 pixels wide, and its children sit at fixed x offsets, each
            // centred on the box's vertical midpoint (46 / 2 = 23).
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cm = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cm - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, cm - 14, 1, 28);
            _cboCampo.SetBounds(560, cm - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, cm - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += posicionar;
        // Runs once by hand so the layout is correct before the first Resize.
        posicionar(null, EventArgs.Empty);

        // ── Rodapé (paginação + ações) ──
        var barraRodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barraRodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Advances only while records remain beyond the current page: on page 2 with 30 records,
        // 24 < 30, so page 3 opens.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        barraRodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, _btnProx, _btnAnt));

        // ── Grade ──
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column is what EditarSelecionado reads to find the selected record.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Documento", "CPF", 16));
        _grid.Columns.Add(Coluna("Nome", "Nome", 30));
        _grid.Columns.Add(Coluna("Cargo", "Cargo", 20));
        _grid.Columns.Add(Coluna("Remuneracao", "Remuneração", 20));
        _grid.Columns.Add(Coluna("Telefone", "Telefone", 14));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        // A RowIndex of -1 means the header, which is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        area.Controls.Add(_grid);

        // WinForms docks controls in reverse order of addition, so the footer docks first, then
        // the header, then the search bar below it, and the grid area fills the rest.
        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(barraRodape);

        Recarregar();
    }

    public void Recarregar()
    {
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Campo;
        var pag = ColaboradorRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = pag.Total;

        _grid.Rows.Clear();
        foreach (var c in pag.Itens)
        {
            // The values are given in column order, starting with the hidden Id.
            var i = _grid.Rows.Add(
                c.Id,
                Formatadores.CpfCnpj(c.Cpf),
                c.Nome,
                c.Cargo,
                c.ResumoRemuneracao,
                Formatadores.Telefone(string.IsNullOrWhiteSpace(c.Telefone) ? c.Celular : c.Telefone),
                c.Ativo ? "Sim" : "Não");
            // Inactive employees appear in the muted text colour.
            if (!c.Ativo) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // With 30 records on page 3, inicio = 25 and fim = min(36, 30) = 30, so the label shows
        // "25–30"; with no records it shows "0–0".
        int inicio = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {inicio}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void EditarSelecionado()
    {
        // Does nothing when no row is current or its Id cell is empty.
        if (_grid.CurrentRow is { } row && row.Cells["Id"].Value is { } v)
            AbrirEdicao?.Invoke(Convert.ToInt32(v));
    }

    /// <summary>
    /// FillWeight sets the column widths relative to each other under Fill mode.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColOculta(string nome)
        => new() { Name = nome, Visible = false };
}
