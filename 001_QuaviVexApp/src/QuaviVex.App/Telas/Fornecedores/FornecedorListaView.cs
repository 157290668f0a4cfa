/*
 * Shows a paged, searchable grid of suppliers. The search text and the chosen field feed
 * Recarregar, which asks FornecedorRepositorio.Buscar for one page of rows. It then refills the
 * grid and updates the count label and the Previous/Next buttons. _pagina and _total are shared
 * between the paging buttons and Recarregar, and every new search resets _pagina to 1 before
 * reloading. New and Edit are passed to the host through the AbrirNovo and AbrirEdicao events,
 * while Painel opens a modal dialog itself.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Fornecedores;

/// <summary>Listagem de fornecedores com busca por campo, paginação e ações na grade.</summary>
public sealed class FornecedorListaView : UserControl
{
    /// <summary>
    /// Used both as the query page size and in the range arithmetic for the count label and the
    /// Next button.
    /// </summary>
    private const int TamanhoPagina = 12;

    /// <summary>
    /// The current page, counted from 1.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Total match count from the last query, shared with the Next button's guard.
    /// </summary>
    private int _total;

    /// <summary>
    /// Valor is sent to the repository and Rotulo is shown in the combo. Recarregar indexes this
    /// array by the combo's SelectedIndex, so the order here must match the order the items are
    /// added.
    /// </summary>
    private static readonly (string Valor, string Rotulo)[] Campos =
    [
        ("Todos", "Todos"),
        ("Documento", "Documento"),
        ("Nome", "Nome"),
        ("Fantasia", "Fantasia"),
        ("Municipio", "Município"),
    ];

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo = UiTheme.Combo();
    private readonly DataGridView _grid;
    private Label _lblContagem;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public FornecedorListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // The header hands back its count label through out, and Recarregar writes to that label.
        var cabecalho = UiTheme.CabecalhoComInfo("fornecedores", "🏭", "Listagem de Fornecedores", out _lblContagem);

        // ---- Barra de busca arredondada (Pesquisar por ... | Campo | Buscar) ----
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };

        _txtBusca = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11F), PlaceholderText = "Pesquisar por..." };
        // Enter starts a new search from page 1, the same as the Buscar button.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        foreach (var (_, rot) in Campos) { _cboCampo.Items.Add(rot); }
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

        // Only the box width follows the bar, with a floor of 400. The children sit at fixed x
        // offsets, centred on the box's midline of 46 / 2 = 23.
        EventHandler posicionarBusca = (_, _) =>
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int meio = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, meio - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, meio - 14, 1, 28);
            _cboCampo.SetBounds(560, meio - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, meio - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += posicionarBusca;
        // Runs once now so the layout is correct before the first Resize event.
        posicionarBusca(null, EventArgs.Empty);

        // ---- Barra de ações embaixo (+ Novo, Editar, Painel, paginação) ----
        var acoes = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        acoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // For example, with 30 results on page 2, 24 < 30 allows page 3. On page 3, 36 < 30 is
        // false, so nothing happens.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        var btnPainel = UiTheme.BotaoSecundario("Painel");
        btnPainel.Click += (_, _) => PainelSelecionado();
        acoes.Controls.Add(UiTheme.BarraDireita(new Control[] { btnNovo, btnEditar, btnPainel, _btnProx, _btnAnt }));

        // ---- Grade ----
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column holds the key that EditarSelecionado and PainelSelecionado read
        // through Cells["Id"].
        _grid.Columns.Add(ColOculta("Id"));
        // Under Fill mode these weights are relative shares; the visible columns sum to 112.
        _grid.Columns.Add(Coluna("Documento", "Documento", 16));
        _grid.Columns.Add(Coluna("Nome", "Nome", 30));
        _grid.Columns.Add(Coluna("Fantasia", "Fantasia", 24));
        _grid.Columns.Add(Coluna("Municipio", "Município", 14));
        _grid.Columns.Add(Coluna("Uf", "UF", 6));
        _grid.Columns.Add(Coluna("Telefone", "Telefone", 14));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        // A RowIndex of -1 is the header row, so double-clicking it does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { EditarSelecionado(); } };
        area.Controls.Add(_grid);

        // WinForms docks from the end of the collection backward. Adding the Fill area first
        // leaves it only the space the other bars don't take.
        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(acoes);

        Recarregar();
    }

    public void Recarregar()
    {
        // Max guards against SelectedIndex being -1 when nothing is selected.
        string campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Valor;
        var pagina = FornecedorRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = pagina.Total;

        _grid.Rows.Clear();
        foreach (var f in pagina.Itens)
        {
            // The values follow the column order, starting with the hidden Id. Telefone falls back
            // to Celular when it is blank.
            int i = _grid.Rows.Add(f.Id, Formatadores.CpfCnpj(f.CpfCnpj), f.RazaoSocial, f.Fantasia,
                f.Municipio, f.Uf, Formatadores.Telefone(string.IsNullOrWhiteSpace(f.Telefone) ? f.Celular : f.Telefone),
                f.Ativo ? "Sim" : "Não");
            // Inactive suppliers are shown in the muted text colour.
            if (!f.Ativo) { _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub; }
        }

        // For example, 30 results on page 3 give de = 25 and ate = min(36, 30) = 30. With no
        // results the label reads 0–0.
        int de = _total == 0 ? 0 : ((_pagina - 1) * TamanhoPagina) + 1;
        int ate = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {de}–{ate}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void PainelSelecionado()
    {
        // Does nothing when there is no current row or its Id cell is null.
        if (_grid.CurrentRow?.Cells["Id"].Value is not { } itemBruto)
        {
            return;
        }

        int id = Convert.ToInt32(itemBruto);
        // using disposes the dialog once the modal window closes; the containing form is passed as
        // its owner.
        using var painel = new FornecedorPainelDialog(id);
        painel.ShowDialog(FindForm());
    }

    private void EditarSelecionado()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value is { } itemBruto)
        {
            // The host decides how editing is shown; without a subscriber nothing happens.
            AbrirEdicao?.Invoke(Convert.ToInt32(itemBruto));
        }
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColOculta(string nome)
        => new() { Name = nome, Visible = false };
}
