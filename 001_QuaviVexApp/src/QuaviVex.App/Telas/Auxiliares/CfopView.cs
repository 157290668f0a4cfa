/*
 * Shows the CFOP list as a searchable grid paged 14 rows at a time. _pagina (1-based) and _total
 * are the shared paging state. Search actions reset _pagina to 1, and the footer buttons step it
 * forward or back. Every path then calls Recarregar, which fetches only that page from
 * CfopRepositorio, stores the returned total, and derives from it the range label and which
 * buttons are enabled.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>Consulta da relação de CFOPs.</summary>
public sealed class CfopView : UserControl
{
    /// <summary>
    /// Rows per page. The same value drives the query, the next-page test and the range label.
    /// </summary>
    private const int TamanhoPagina = 14;

    private int _pagina = 1;
    /// <summary>
    /// Total matches for the current search, as last reported by the repository. It decides whether
    /// a further page exists.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly DataGridView _grid;
    private Label _lblContagem = null!;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;

    public CfopView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.None };
        _grid = new DataGridView();
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = UiTheme.CabecalhoComInfo("auxiliares", "🧩", "Relação de CFOP", out _lblContagem);

        // Barra de busca com campo arredondado + botão Buscar dentro do campo
        var barraBusca = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6)
        };
        var caixaBusca = new PainelArredondado
        {
            Height = 46,
            Raio = 10,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White
        };
        _txtBusca.PlaceholderText = "Pesquisar por código ou descrição...";
        // A new search restarts at page 1, because the old page number may lie past the end of the
        // new result set.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);

        void Reposicionar()
        {
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixaBusca.Height / 2;
            // The box never goes below 400 wide and the text box never below 200. The button's
            // right edge sits 20 pixels inside the box. For a bar 700 wide the box is 652, the
            // text box is 492 and the button starts at x 522.
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, Math.Max(200, caixaBusca.Width - 160), _txtBusca.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 130, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Resize += (_, _) => Reposicionar();
        Reposicionar();

        // Paginação no rodapé
        var barraRodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barraRodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Advances only while the rows up to this page are fewer than the total. With 30 matches,
        // page 2 reaches row 28, so page 3 opens. On page 3, 42 ≥ 30 stops it.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };
        barraRodape.Controls.Add(UiTheme.BarraDireita(_btnProx, _btnAnt));

        // Área central com DataGridView
        var centro = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 70, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tipo", HeaderText = "Tipo", FillWeight = 16, ReadOnly = true });
        centro.Controls.Add(_grid);

        // Ordem: preenchimento primeiro, bordas por último.
        Controls.Add(centro);
        Controls.Add(barraBusca);
        // Added after the search bar so that it docks first and sits above the bar at the top.
        Controls.Add(header);
        Controls.Add(barraRodape);

        Recarregar();
    }

    private void Recarregar()
    {
        var pag = CfopRepositorio.Buscar(_txtBusca.Text, _pagina, TamanhoPagina);
        _total = pag.Total;

        _grid.Rows.Clear();
        foreach (var c in pag.Itens)
            _grid.Rows.Add(c.Codigo, c.Descricao, c.Tipo);

        // Derives a 1-based inclusive range. For a total of 30 on page 3, inicio is 29 and fim is
        // 30. An empty result gives 0–0 rather than 1–0.
        int inicio = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} CFOP(s)   ·   {inicio}–{fim}";
        // The button states mirror the click guards, so a direction with no further page cannot be
        // clicked.
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }
}
