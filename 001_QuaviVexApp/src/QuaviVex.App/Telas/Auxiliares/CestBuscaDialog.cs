/*
 * Modal lookup over the CEST table. Typing and pressing Enter, or clicking Buscar, runs
 * Recarregar, which queries the repository for at most 300 matches and stores each Cest in its
 * row's Tag. Double-clicking a row or clicking Selecionar copies that row's code into
 * CodigoSelecionado and closes with OK. Fechar or Esc closes with Cancel. When the table holds no
 * rows, the grid stays empty and an instruction to import it is shown instead.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>Janela de consulta da tabela CEST (irmã da <see cref="NcmBuscaDialog"/>).</summary>
public sealed class CestBuscaDialog : CartaoForm
{
    private readonly CaixaArredondada _txt = UiTheme.Entrada(null, "Buscar por código ou descrição...");
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly Label _lblInfo = new() { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextoSuave, Padding = new Padding(22, 0, 0, 0) };
    /// <summary>
    /// The results of the latest search, replaced on every Recarregar.
    /// </summary>
    private List<Cest> _dados = new();

    /// <summary>Código (7 dígitos) selecionado pelo usuário, no formato salvo no banco.</summary>
    public string CodigoSelecionado { get; private set; } = "";

    public CestBuscaDialog(string codigoInicial) : base("Pesquisar CEST", 860, 560, 600, 400)
    {
        var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(22, 10, 22, 8) };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.Dock = DockStyle.Right; _txt.Dock = DockStyle.Fill;
        btnBuscar.Click += (_, _) => Recarregar();
        // SuppressKeyPress stops Enter from reaching the text box as a key press after it has
        // triggered the search.
        _txt.Campo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Recarregar(); } };
        barra.Controls.Add(_txt); barra.Controls.Add(btnBuscar);

        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CEST", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 84, ReadOnly = true });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selecionar(); };
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(22, 4, 22, 4) };
        area.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSel = UiTheme.BotaoPrimario("Selecionar");
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnSel.Click += (_, _) => Selecionar();
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnSel, btnFechar));

        Controls.Add(area); Controls.Add(_lblInfo); Controls.Add(barra); Controls.Add(Cabecalho); Controls.Add(rodape);
        CancelButton = btnFechar;
        // Pre-fills the search with the caller's code, so the first Recarregar below already
        // filters by it. A null code becomes an empty string.
        _txt.Text = codigoInicial ?? "";
        // Focus is set once the form is shown, because focusing before it is visible has no
        // effect.
        Shown += (_, _) => _txt.Focus();
        Recarregar();
    }

    private void Recarregar()
    {
        _grid.Rows.Clear();
        // An empty table short-circuits the search and shows the import instruction in the info
        // label.
        if (CestRepositorio.Contar() == 0)
        {
            _lblInfo.Text = "Tabela CEST não importada. Vá em Auxiliares → Relação CEST e clique \"Reimportar tabela CEST\".";
            return;
        }
        // Results are capped at 300, so the count shown never exceeds that.
        _dados = CestRepositorio.Buscar(_txt.Text, 300).ToList();
        // The Cest object goes into the row's Tag, and Selecionar reads the code from there rather
        // than from the cell text.
        foreach (var c in _dados) _grid.Rows[_grid.Rows.Add(c.Codigo, c.Descricao)].Tag = c;
        _lblInfo.Text = $"{_dados.Count} resultado(s)   ·   duplo-clique para selecionar";
    }

    private void Selecionar()
    {
        // With no current row, nothing happens and the dialog stays open.
        if (_grid.CurrentRow?.Tag is not Cest c) return;
        CodigoSelecionado = c.Codigo;
        DialogResult = DialogResult.OK;
        Close();
    }
}
