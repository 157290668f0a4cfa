/*
 * Shows a paged, searchable list of services. The search text and the chosen field go to
 * ServicoRepositorio.Buscar along with the current page and a page size of 12. Recarregar then
 * refills the grid, the count label and the previous/next buttons from the returned page. _pagina
 * and _total are shared state: search actions reset _pagina to 1, the pager buttons step it, and
 * each then calls Recarregar. The view opens no editor itself; it raises AbrirNovo, or AbrirEdicao
 * with the hidden Id value, for the host to handle.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Servicos;

/// <summary>Listagem de Serviços (barra de busca, grade, paginação).</summary>
public sealed class ServicoListaView : UserControl
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private const int TamanhoPagina = 12;

    /// <summary>
    /// Campo is the key sent to the repository and Texto is the combo label; combo indexes line up
    /// with this array because the labels are added in order.
    /// </summary>
    private static readonly (string Campo, string Texto)[] Campos =
    {
        ("Todos", "Todos"), ("Codigo", "Código"), ("Nome", "Nome"), ("Grupo", "Grupo"),
    };

    private int _pagina = 1;
    /// <summary>
    /// Total matching records from the last search, used to decide whether a next page exists.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo;
    private readonly DataGridView _grid;
    private Label _lblContagem;
    private readonly Button _btnAnt, _btnProx;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public ServicoListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f) }; _txtBusca.BorderStyle = BorderStyle.FixedSingle;
        _cboCampo = UiTheme.Combo();
        _grid = new DataGridView();

        // ---- Topo: cabeçalho com cards de info
        var header = UiTheme.CabecalhoComInfo("servicos", "🛠️", "Listagem de Serviços", out _lblContagem);

        // ---- Barra de busca integrada
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.BorderStyle = BorderStyle.None; _txtBusca.PlaceholderText = "Pesquisar por...";
        // A new search starts at page 1, so a page number from the previous result set is not
        // reused.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        foreach (var c in Campos) _cboCampo.Items.Add(c.Texto);
        _cboCampo.SelectedIndex = 0;
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;   // sem o padding de altura mínima
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };

        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca); caixaBusca.Controls.Add(separador); caixaBusca.Controls.Add(_cboCampo); caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        // The text box, separator, combo and button sit at fixed x positions; only the outer box
        // width follows the bar, and it never goes below 400.
        void Layout(object? s, EventArgs e)
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, cy - 14, 1, 28);
            _cboCampo.SetBounds(560, cy - _cboCampo.Height / 2, 200, _cboCampo.Height);
            btnBuscar.SetBounds(776, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Resize += Layout;
        // Called once directly so the positions are set before any Resize happens.
        Layout(null, EventArgs.Empty);

        // ---- Rodapé
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior"); _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Next is allowed only while the current page ends below the total; for example, page 2 of
        // 12 per page with 30 records gives 24 < 30, so page 3 exists.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, _btnProx, _btnAnt));

        // ---- Grade num cartão claro com margens laterais
        var areaGrade = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column keeps each row's record key, which EditarSelecionado reads back.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Codigo", "Código", 12));
        _grid.Columns.Add(Coluna("Nome", "Nome", 40));
        _grid.Columns.Add(Coluna("Grupo", "Grupo", 20));
        _grid.Columns.Add(Coluna("Preco", "Preço de Venda", 16));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 8));
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        areaGrade.Controls.Add(_grid);

        Controls.Add(areaGrade);
        Controls.Add(barraBusca);
        Controls.Add(header);
        Controls.Add(rodape);
        // Loads page 1 as soon as the view is built.
        Recarregar();
    }

    public void Recarregar()
    {
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Campo;
        var pagina = ServicoRepositorio.Buscar(_txtBusca.Text, campo, _pagina, TamanhoPagina);
        _total = pagina.Total;
        _grid.Rows.Clear();
        foreach (var s in pagina.Itens)
        {
            // A blank Codigo falls back to the Id text; the price uses pt-BR N2, so 1234.5 shows
            // as "R$ 1.234,50".
            int i = _grid.Rows.Add(s.Id,
                string.IsNullOrWhiteSpace(s.Codigo) ? s.Id.ToString() : s.Codigo,
                s.Nome,
                s.Grupo,
                "R$ " + s.PrecoVenda.ToString("N2", PtBr),
                s.Ativo ? "Sim" : "Não");
            // Inactive services keep their row but are drawn in the muted text colour.
            if (!s.Ativo) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // With 12 per page and 30 records, page 2 shows 13–24 and page 3 shows 25–30 because fim
        // is capped by the total; 0 records shows 0–0.
        int inicio = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {inicio}–{fim}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void EditarSelecionado()
    {
        // Does nothing when there is no current row or its Id cell is null.
        if (_grid.CurrentRow?.Cells["Id"].Value is { } v) AbrirEdicao?.Invoke(Convert.ToInt32(v));
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColOculta(string nome) => new() { Name = nome, Visible = false };
}
