/*
 * Modal picker that searches the locally stored NCM table through NcmRepositorio and returns the
 * chosen code in CodigoSelecionado with DialogResult.OK. Recarregar fetches up to 300 matches for
 * the text box contents. Each row shows a code formatted by Formatar, while the row's Tag keeps
 * the Ncm record. Selecionar reads that Tag, so the caller gets the stored, unformatted code. The
 * constructor that takes a code runs the parameterless one first, which loads once with empty
 * text. It then sets the text and loads again.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>Janela de consulta da tabela NCM da Receita Federal.</summary>
public sealed class NcmBuscaDialog : Form
{
    private readonly TextBox _txt;
    private readonly DataGridView _grid;
    private readonly Label _lblInfo;
    /// <summary>
    /// Records from the last search, in grid row order.
    /// </summary>
    private List<Ncm> _dados = new();

    /// <summary>Código (8 dígitos) selecionado pelo usuário, no formato salvo no banco.</summary>
    public string? CodigoSelecionado { get; private set; }

    /// <summary>Abre já buscando pelo código informado (ex.: o NCM do produto).</summary>
    public NcmBuscaDialog(string codigoInicial) : this() { _txt.Text = codigoInicial ?? ""; Recarregar(); }

    public NcmBuscaDialog()
    {
        Text = "Pesquisar NCM — Tabela da Receita Federal";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 420);
        WindowState = FormWindowState.Maximized;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.FundoTopo };
        var barra = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo,
                                Padding = new Padding(24, 6, 24, 6) };
        _txt = new TextBox { Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.None };
        _txt.PlaceholderText = "Buscar por código ou descrição...";
        var caixa = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixa.Controls.Add(_txt);
        caixa.Controls.Add(btnBuscar);
        barra.Controls.Add(caixa);
        // Lays out the search box whenever the bar resizes. Example: bar width 1000 gives a box
        // 952 wide, a text box 802 wide at x 16, and the button at x 826. The box never gets
        // narrower than 400 and the text box never narrower than 240.
        barra.Resize += (_, _) =>
        {
            caixa.SetBounds(24, 6, Math.Max(400, barra.Width - 48), 46);
            // With the box height fixed at 46, cy is 23, and both children are centred vertically
            // around it.
            var cy = caixa.Height / 2;
            _txt.SetBounds(16, cy - _txt.Height / 2, Math.Max(240, caixa.Width - 150), _txt.Height);
            btnBuscar.SetBounds(caixa.Width - 126, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSel = UiTheme.BotaoPrimario("Selecionar");
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnSel.Click += (_, _) => Selecionar();
        // Closing through this button leaves CodigoSelecionado unset and returns Cancel.
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnSel, btnFechar));

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Código", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 84, ReadOnly = true });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selecionar(); };
        area.Controls.Add(_grid);

        _lblInfo = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 26,
            ForeColor = UiTheme.TextoSuave,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(24, 0, 0, 0)
        };

        Controls.Add(area);
        Controls.Add(_lblInfo);
        Controls.Add(barra);
        Controls.Add(topo);
        Controls.Add(rodape);

        // By default Enter selects the current row and Esc closes.
        AcceptButton = btnSel;
        CancelButton = btnFechar;
        // While the text box has focus, Enter runs the search instead. Leave restores selection as
        // the Enter action.
        _txt.Enter += (_, _) => AcceptButton = btnBuscar;
        _txt.Leave += (_, _) => AcceptButton = btnSel;

        // When the dialog opens, focus goes to the text box with any preset code selected, so
        // typing replaces it.
        Shown += (_, _) => { _txt.Focus(); _txt.SelectAll(); };

        Recarregar();
    }

    private void Recarregar()
    {
        // An empty table means the NCM data was never imported. In that case the grid is cleared
        // and instructions are shown instead of running a search.
        if (NcmRepositorio.Contar() == 0)
        {
            _grid.Rows.Clear();
            _lblInfo.Text = "Tabela NCM não importada. Vá em Auxiliares → Relação NCM e clique \"Atualizar da Receita\".";
            return;
        }
        // Results are capped at 300, and the label reports only how many are shown.
        _dados = NcmRepositorio.Buscar(_txt.Text, 300).ToList();
        _grid.Rows.Clear();
        foreach (var n in _dados)
            _grid.Rows[_grid.Rows.Add(Formatar(n.Codigo), n.Descricao)].Tag = n;
        _lblInfo.Text = $"{_dados.Count} resultado(s)   ·   duplo-clique para selecionar";
    }

    private void Selecionar()
    {
        var linha = _grid.CurrentRow;
        // If no row is current or the row has no Ncm Tag, nothing happens and the dialog stays
        // open.
        if (linha?.Tag is not Ncm ncm) return;
        // Stores the raw code from the record, not the dotted text shown in the grid.
        CodigoSelecionado = ncm.Codigo;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Formata códigos de 8 dígitos no estilo da Receita (ex.: 0101.21.00).</summary>
    private static string Formatar(string cod) => cod.Length switch
    {
        8 => $"{cod.Substring(0, 4)}.{cod.Substring(4, 2)}.{cod.Substring(6, 2)}",
        _ => cod
    };
}
