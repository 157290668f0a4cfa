/*
 * Builds the shared shell for the composition dialogs and three dialogs that derive from it. The
 * base form sets up a header, a fill body (Corpo) and a footer with Confirm and Cancel. Confirm
 * calls the subclass's Validar and closes with OK only when it returns true, so callers read the
 * public results after ShowDialog returns OK. ProduzirMaisDialog asks for one quantity and a
 * collaborator. ProduzirLoteDialog turns an editable grid of compositions into Linhas.
 * SelecionarComponentesDialog searches products and keeps the typed quantities in a dictionary
 * across searches, then publishes them as Resultado.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Composicao;

/// <summary>Base comum dos diálogos da composição: cabeçalho, corpo e rodapé Confirmar/Cancelar.</summary>
public abstract class ComposicaoDialogBase : Form
{
    /// <summary>
    /// The pt-BR culture is used both to format numbers (N2/N3) and to parse them back in Dec, so
    /// comma decimals such as "2,500" round-trip.
    /// </summary>
    protected static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Corpo is the only Fill-docked area; subclasses put their own fields and grids in it.
    /// </summary>
    protected readonly Panel Corpo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };

    protected ComposicaoDialogBase(string titulo, int largura, int altura)
    {
        Text = titulo; MinimizeBox = false; ShowInTaskbar = false; BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        // The minimum size is capped at 460×260, or at the requested size when that is smaller.
        UiTheme.TornarResponsivo(this, largura, altura, Math.Min(largura, 460), Math.Min(altura, 260));
        var topo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "🧩", titulo));
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var ok = UiTheme.BotaoPrimario("Confirmar", UiTheme.Acento); var cancelar = UiTheme.BotaoSecundario("Cancelar");
        // On false the dialog stays open; every override here shows Aviso before returning false.
        ok.Click += (_, _) => { if (Validar()) { DialogResult = DialogResult.OK; Close(); } };
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
        // Corpo is added before topo and rodape so that, under WinForms docking order, the header
        // and footer claim their edges first and Corpo fills what is left.
        Controls.Add(Corpo); Controls.Add(topo); Controls.Add(rodape);
        // Escape clicks Cancelar, which closes the dialog with DialogResult.Cancel.
        CancelButton = cancelar;
    }

    /// <summary>Confere o que foi digitado; false = mostra o aviso e não fecha.</summary>
    protected abstract bool Validar();

    protected void Aviso(string texto) => MessageBox.Show(this, texto, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Text that fails to parse, including null and empty, becomes 0, and callers treat 0 as "not
    /// informed". NumberStyles.Any also accepts thousands separators, so "1.234,5" parses to
    /// 1234.5.
    /// </summary>
    protected static decimal Dec(object? v) => decimal.TryParse(v?.ToString(), NumberStyles.Any, PtBr, out var d) ? d : 0m;

    /// <summary>Combo de colaboradores ativos; o primeiro item é <paramref name="primeiro"/> (id <paramref name="idPrimeiro"/>).</summary>
    protected static ComboBox ComboColaboradores(List<int> ids, int selecionar, string primeiro = "— sem colaborador —", int idPrimeiro = 0)
    {
        // Items and the caller's ids list grow in step, so combo index i maps to ids[i]. When
        // selecionar is not in the list, IndexOf gives -1 and Math.Max falls back to the first
        // item.
        var cbo = UiTheme.Combo();
        cbo.Items.Add(primeiro); ids.Add(idPrimeiro);
        foreach (var c in ColaboradorRepositorio.Listar(true)) { cbo.Items.Add(c.Nome); ids.Add(c.Id); }
        cbo.SelectedIndex = Math.Max(0, ids.IndexOf(selecionar));
        return cbo;
    }
}

/// <summary>"Produzir mais": quantos a mais produzir e quem produziu.</summary>
public sealed class ProduzirMaisDialog : ComposicaoDialogBase
{
    private readonly TextBox _txtQtd;
    private readonly ComboBox _cboColab;
    private readonly List<int> _colabIds = new();

    /// <summary>
    /// The quantity is reparsed from the text on each read, so invalid text reads as 0.
    /// </summary>
    public decimal Quantidade => Dec(_txtQtd.Text);
    /// <summary>
    /// The selected index is mapped through _colabIds. The first entry carries id 0, and 0 is also
    /// returned when nothing is selected.
    /// </summary>
    public int ColaboradorId => _cboColab.SelectedIndex >= 0 ? _colabIds[_cboColab.SelectedIndex] : 0;

    public ProduzirMaisDialog(string produtoNome, decimal quantidade, int colaboradorId) : base("Produzir mais", 480, 300)
    {
        var lbl = new Label { Text = produtoNome, AutoEllipsis = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Bounds = new Rectangle(24, 8, 420, 24) };
        var rq = UiTheme.RotuloCampo("Quantidade a produzir"); rq.SetBounds(24, 42, 200, 18);
        // A quantity of 0 or less is shown as 1. Values use three decimals, so 2 becomes "2,000".
        _txtQtd = new TextBox { Text = (quantidade > 0 ? quantidade : 1m).ToString("N3", PtBr), TextAlign = HorizontalAlignment.Right, Bounds = new Rectangle(24, 62, 160, 26) };
        var rc = UiTheme.RotuloCampo("Produzido por"); rc.SetBounds(24, 98, 200, 18);
        _cboColab = ComboColaboradores(_colabIds, colaboradorId);
        _cboColab.SetBounds(24, 118, 300, 28);
        Corpo.Controls.AddRange(new Control[] { lbl, rq, _txtQtd, rc, _cboColab });
    }

    protected override bool Validar()
    {
        // A check for ≤ 0 also rejects unparseable text, because Dec turns that into 0.
        if (Quantidade <= 0) { Aviso("Informe uma quantidade maior que zero."); return false; }
        return true;
    }
}

/// <summary>"Produzir em lote": várias composições de uma vez, cada uma com a sua quantidade.</summary>
public sealed class ProduzirLoteDialog : ComposicaoDialogBase
{
    /// <summary>
    /// One batch line: the composition id, its name, the quantity to produce and the resolved
    /// collaborator.
    /// </summary>
    public sealed record LinhaLote(int MontagemId, string ProdutoNome, decimal Quantidade, int ColaboradorId);

    /// <summary>
    /// Linhas is cleared and rebuilt on every Validar, so it only holds data after a successful
    /// Confirm.
    /// </summary>
    public List<LinhaLote> Linhas { get; } = new();

    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _cboColab;
    private readonly List<int> _colabIds = new();
    /// <summary>
    /// Maps each loaded composition id to its own collaborator. This is used when the combo stays
    /// on the "each composition's" entry.
    /// </summary>
    private readonly Dictionary<int, int> _colabDaMontagem = new();

    public ProduzirLoteDialog() : base("Produzir em lote", 760, 520)
    {
        var barra = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTheme.Fundo };
        var rc = UiTheme.RotuloCampo("Produzido por"); rc.SetBounds(0, 12, 100, 18);
        // The first entry uses id -1. Passing -1 as selecionar finds that entry, so it starts
        // selected.
        _cboColab = ComboColaboradores(_colabIds, -1, "— o de cada composição —", -1);
        _cboColab.SetBounds(104, 8, 300, 28);
        barra.Controls.AddRange(new Control[] { rc, _cboColab });

        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Composição", FillWeight = 50, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produzido", HeaderText = "Já produzido", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qtd", HeaderText = "Produzir agora", FillWeight = 20 });
        // Each composition becomes a row that keeps its id in the hidden Id column and starts with
        // an empty "Produzir agora" cell.
        foreach (var m in MontagemRepositorio.Buscar("", "Todos", 1, 500).Itens)
        {
            _grid.Rows.Add(m.Id, m.ProdutoCodigo, m.ProdutoNome, m.Quantidade.ToString("N3", PtBr), "");
            _colabDaMontagem[m.Id] = m.ColaboradorId;
        }
        Corpo.Controls.Add(_grid);
        Corpo.Controls.Add(barra);
    }

    protected override bool Validar()
    {
        // EndEdit commits a cell still being typed in, so its value is read below.
        _grid.EndEdit();
        Linhas.Clear();
        // A colab of -1 means "per row". Any other value overrides every line's collaborator.
        int colab = _colabIds[Math.Max(0, _cboColab.SelectedIndex)];
        foreach (DataGridViewRow r in _grid.Rows)
        {
            decimal qtd = Dec(r.Cells["Qtd"].Value);
            // One negative quantity rejects the whole batch. Empty, zero or unparseable cells are
            // skipped.
            if (qtd < 0) { Aviso("A quantidade não pode ser negativa."); return false; }
            if (qtd == 0) continue;
            int id = Convert.ToInt32(r.Cells["Id"].Value);
            // _colabDaMontagem was filled for every row in the constructor, so this lookup finds
            // each id present in the grid.
            Linhas.Add(new LinhaLote(id, r.Cells["Produto"].Value?.ToString() ?? "", qtd, colab >= 0 ? colab : _colabDaMontagem[id]));
        }
        // Confirm needs at least one row with a positive quantity.
        if (Linhas.Count == 0) { Aviso("Informe a quantidade a produzir de ao menos uma composição."); return false; }
        return true;
    }
}

/// <summary>Escolhe vários componentes (produtos) e a quantidade de cada um para a composição.</summary>
public sealed class SelecionarComponentesDialog : ComposicaoDialogBase
{
    /// <summary>
    /// Chosen products with their quantities; filled only by a successful Validar.
    /// </summary>
    public List<(Produto Produto, decimal Quantidade)> Resultado { get; } = new();

    /// <summary>
    /// Computes the value shown in the cost column; the caller decides which cost it is, and origem
    /// names it in the header.
    /// </summary>
    private readonly Func<Produto, decimal> _custoDe;
    private readonly TextBox _txtBusca = new() { Font = new Font("Segoe UI", 11f) };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Choices keyed by product id. They survive Recarregar, so quantities typed before a new
    /// search are kept even when the product drops out of the grid.
    /// </summary>
    private readonly Dictionary<int, (Produto Produto, decimal Quantidade)> _escolhidos = new();
    /// <summary>
    /// Products in the current grid by id, so Guardar can recover the Produto object for an edited
    /// row.
    /// </summary>
    private readonly Dictionary<int, Produto> _visiveis = new();

    public SelecionarComponentesDialog(Func<Produto, decimal> custoDe, string origem) : base("Selecionar componentes", 820, 560)
    {
        _custoDe = custoDe;
        var barra = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTheme.Fundo };
        _txtBusca.SetBounds(0, 8, 420, 28);
        _txtBusca.PlaceholderText = "Pesquisar produto e tecle Enter...";
        // Enter runs the search, and SuppressKeyPress stops the key from being processed further
        // by the text box.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Recarregar(); e.SuppressKeyPress = true; } };
        var btn = UiTheme.BotaoPrimario("Buscar"); btn.MinimumSize = new Size(0, 0); btn.SetBounds(430, 5, 110, 34);
        btn.Click += (_, _) => Recarregar();
        barra.Controls.AddRange(new Control[] { _txtBusca, btn });

        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Produto", FillWeight = 46, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Estoque", HeaderText = "Estoque", FillWeight = 12, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Custo", HeaderText = origem + " (R$)", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qtd", HeaderText = "Quantidade", FillWeight = 14 });
        // Each finished cell edit immediately updates _escolhidos for that row.
        _grid.CellEndEdit += (_, e) => Guardar(_grid.Rows[e.RowIndex]);
        Corpo.Controls.Add(_grid);
        Corpo.Controls.Add(barra);
        Recarregar();
    }

    private void Recarregar()
    {
        // EndEdit runs before the rows are cleared, so a pending edit raises CellEndEdit and is
        // saved rather than lost.
        _grid.EndEdit();
        _grid.Rows.Clear(); _visiveis.Clear();
        // Products flagged Composicao are filtered out of the list.
        foreach (var p in ProdutoRepositorio.Buscar(_txtBusca.Text, "Todos", 1, 100, somenteAtivos: true).Itens.Where(p => !p.Composicao))
        {
            _visiveis[p.Id] = p;
            // A product chosen in an earlier search shows its saved quantity again.
            decimal qtd = _escolhidos.TryGetValue(p.Id, out var e) ? e.Quantidade : 0m;
            // When the code is blank, the id is shown in the Código column.
            _grid.Rows.Add(p.Id, string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo, p.Nome,
                p.Saldo.ToString("N2", PtBr), _custoDe(p).ToString("N2", PtBr), qtd > 0 ? qtd.ToString("N3", PtBr) : "");
        }
    }

    private void Guardar(DataGridViewRow r)
    {
        int id = Convert.ToInt32(r.Cells["Id"].Value);
        decimal qtd = Dec(r.Cells["Qtd"].Value);
        // A positive quantity stores or replaces the choice. Zero, empty or invalid text removes
        // it. The row came from the current load, so _visiveis has its id.
        if (qtd > 0) _escolhidos[id] = (_visiveis[id], qtd); else _escolhidos.Remove(id);
    }

    protected override bool Validar()
    {
        _grid.EndEdit();
        // Visible rows are saved again. Choices made in earlier searches that are no longer
        // visible stay as they were.
        foreach (DataGridViewRow r in _grid.Rows) Guardar(r);
        if (_escolhidos.Count == 0) { Aviso("Informe a quantidade de ao menos um componente."); return false; }
        Resultado.Clear();
        Resultado.AddRange(_escolhidos.Values);
        return true;
    }
}
