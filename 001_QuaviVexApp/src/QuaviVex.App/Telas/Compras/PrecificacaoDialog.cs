using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Compras;

/// <summary>
/// “Precificar depois”: após a entrada salva os produtos com preço zerado,
/// abre esta grade pré-preenchida com CUSTO + MARGEM (% 30 inicial, editável
/// por linha e “aplicar a todos”) e o PREÇO calculado (custo × (1 + margem)),
/// que também é editável (se o usuário mexer no preço, a margem acompanha).
/// Devolve os preços confirmados — nunca grava preço de venda em silêncio.
/// </summary>
public sealed class PrecificacaoDialog : Form
{
    /// <summary>
    /// Custo and PrecoAtual decide the starting price, ImpostoEntrada is added to cost for the "Com
    /// Imp." column, and a CustoAnterior of zero or less shows as "—" and "novo".
    /// </summary>
    public sealed record Item(int ProdutoId, string Descricao, decimal Custo,
        decimal PrecoAtual, decimal ImpostoEntrada = 0m, decimal CustoAnterior = 0m);
    /// <summary>
    /// PrecoVenda comes from either Preco or PrecoImp depending on the checkbox, while Margem
    /// always comes from the Margem column, since both prices use the same percentage.
    /// </summary>
    public sealed record Resultado(int ProdutoId, decimal PrecoVenda, decimal Margem);

    /// <summary>Margem de lucro padrão: 30%.</summary>
    private const decimal MargemPadrao = 30m;
    /// <summary>
    /// Used to format and parse every visible number, so 1234.5 shows as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly List<Item> _itens;
    private readonly DataGridView _grid;
    private readonly TextBox _txtMargemGlobal;
    private readonly CheckBox _chImpostos;
    /// <summary>
    /// True when any item has a positive entry tax; it both pre-checks and enables the tax
    /// checkbox, so with no taxes the box stays unchecked and disabled.
    /// </summary>
    private readonly bool _temImpostos;
    /// <summary>
    /// Set while code fills or recalculates cells so OnCellEndEdit ignores those changes.
    /// </summary>
    private bool _recalc;

    /// <summary>
    /// Stays empty unless Confirmar finishes, so a cancelled or closed dialog returns no prices.
    /// </summary>
    public IReadOnlyList<Resultado> Resultados { get; private set; } = [];

    public PrecificacaoDialog(IReadOnlyList<Item> itens)
    {
        // Copies the input so the dialog keeps its own list, independent of the caller's
        // collection.
        _itens = itens.ToList();
        _temImpostos = _itens.Any(i => i.ImpostoEntrada > 0);
        Text = "Precificação da entrada"; StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
        ShowInTaskbar = false; BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 980, 560, 720, 420);

        var topo = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("precos", "💲", "Precificação — preço de venda dos produtos da nota"));
        var barra = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTheme.Fundo };
        var lbl = UiTheme.RotuloCampo("Margem (%) para todos:"); lbl.SetBounds(24, 12, 150, 20);
        _txtMargemGlobal = new TextBox { Text = MargemPadrao.ToString("N2", PtBr), TextAlign = HorizontalAlignment.Right };
        _txtMargemGlobal.SetBounds(176, 9, 70, 24);
        var btnTodos = UiTheme.BotaoSecundario("Aplicar a todos"); btnTodos.MinimumSize = new Size(0, 0); btnTodos.SetBounds(254, 4, 150, 34);
        btnTodos.Click += (_, _) => AplicarATodos();
        _chImpostos = UiTheme.Checkbox("Preço final com os impostos da entrada (IPI/ST)");
        _chImpostos.SetBounds(420, 10, 380, 24); _chImpostos.Checked = _temImpostos; _chImpostos.Enabled = _temImpostos;
        _chImpostos.CheckedChanged += (_, _) => AtualizarDestaqueImpostos();
        barra.Controls.AddRange(new Control[] { lbl, _txtMargemGlobal, btnTodos, _chImpostos });

        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.ReadOnly = false;
        // Hidden columns carry the product id and the raw entry tax, the latter in invariant text
        // so ImpEnt can parse it back exactly.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProdutoId", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ImpEnt", Visible = false });
        _grid.Columns.Add(Col("Descricao", "Produto", 34, true));
        _grid.Columns.Add(ColNum("CustoAnt", "Custo ant. (R$)", 11, true));
        _grid.Columns.Add(ColNum("Custo", "Custo (R$)", 11, true));
        _grid.Columns.Add(ColNum("Delta", "Variação", 9, true));
        _grid.Columns.Add(ColNum("Imposto", "Imp. entrada (R$)", 11, true));
        // Only Margem and Preco are created editable; every other column is read-only and muted by
        // ColNum.
        _grid.Columns.Add(ColNum("Margem", "Margem (%)", 10, false));
        _grid.Columns.Add(ColNum("Preco", "Preço (R$)", 11, false));
        _grid.Columns.Add(ColNum("PrecoImp", "Com Imp. (R$)", 11, true));
        _grid.CellEndEdit += OnCellEndEdit;
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        corpo.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var ok = UiTheme.BotaoPrimario("Confirmar preços", UiTheme.Acento); var cancelar = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) => Confirmar();
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
        // The Fill panel is added first and the edge panels after, so WinForms docks rodape, topo
        // and barra before corpo takes the remaining space, with topo above barra.
        Controls.Add(corpo); Controls.Add(barra); Controls.Add(topo); Controls.Add(rodape);
        CancelButton = cancelar;
        Preencher();
        AtualizarDestaqueImpostos();
    }

    private void Preencher()
    {
        _recalc = true;
        _grid.Rows.Clear();
        foreach (var it in _itens)
        {
            // An existing price above cost is kept, otherwise the default margin is applied. With
            // cost 10 and PrecoAtual 12 the row shows 12,00 and margin 20,00; with PrecoAtual 0 it
            // shows 13,00 and margin 30,00.
            var preco = it.PrecoAtual > it.Custo && it.PrecoAtual > 0
                ? it.PrecoAtual : PrecoDe(it.Custo, MargemPadrao);
            var margem = MargemDe(it.Custo, preco);
            var (delta, cor) = DeltaCusto(it.CustoAnterior, it.Custo);
            // Values are passed in the same order as the columns were added, hidden ones first.
            var ri = _grid.Rows.Add(it.ProdutoId, it.ImpostoEntrada.ToString(CultureInfo.InvariantCulture),
                it.Descricao, it.CustoAnterior > 0 ? it.CustoAnterior.ToString("N2", PtBr) : "—",
                it.Custo.ToString("N2", PtBr), delta,
                it.ImpostoEntrada > 0 ? it.ImpostoEntrada.ToString("N2", PtBr) : "—",
                margem.ToString("N2", PtBr), preco.ToString("N2", PtBr),
                ComImp(it.Custo, it.ImpostoEntrada, margem).ToString("N2", PtBr));
            _grid.Rows[ri].Cells["Delta"].Style.ForeColor = cor;
            _grid.Rows[ri].Cells["Delta"].Style.Font = new Font(_grid.Font, FontStyle.Bold);
        }
        _recalc = false;
    }

    private void AplicarATodos()
    {
        // Text that does not parse becomes 0 through Dec, which sets every price equal to its
        // cost.
        var margem = Dec(_txtMargemGlobal.Text);
        _recalc = true;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            var custo = Dec(row.Cells["Custo"].Value);
            var impEnt = ImpEnt(row);
            row.Cells["Margem"].Value = margem.ToString("N2", PtBr);
            row.Cells["Preco"].Value = PrecoDe(custo, margem).ToString("N2", PtBr);
            row.Cells["PrecoImp"].Value = ComImp(custo, impEnt, margem).ToString("N2", PtBr);
        }
        _recalc = false;
    }

    private void OnCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        // Skips edits made by code and any event without a data row.
        if (_recalc || e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        var custo = Dec(row.Cells["Custo"].Value);
        var impEnt = ImpEnt(row);
        _recalc = true;
        var col = _grid.Columns[e.ColumnIndex].Name;
        // The edited column drives the other one. With cost 10, typing price 15 gives margin
        // 50,00, and typing margin 20 gives price 12,00. With cost 0, MargemDe yields 0.
        if (col == "Margem")
            row.Cells["Preco"].Value = PrecoDe(custo, Dec(row.Cells["Margem"].Value)).ToString("N2", PtBr);
        else if (col == "Preco")
            row.Cells["Margem"].Value = MargemDe(custo, Dec(row.Cells["Preco"].Value)).ToString("N2", PtBr);
        // Coluna com imposto (custo + imposto entrada, mesma margem).
        row.Cells["PrecoImp"].Value = ComImp(custo, impEnt,
            Dec(row.Cells["Margem"].Value)).ToString("N2", PtBr);
        _recalc = false;
    }

    private void AtualizarDestaqueImpostos()
    {
        var col = _grid.Columns["PrecoImp"];
        // Only changes the look of the column; the actual choice of price is made in Confirmar.
        col.DefaultCellStyle.ForeColor = _chImpostos.Checked ? UiTheme.Acento : UiTheme.Sub;
        col.HeaderText = _chImpostos.Checked ? "Com Imp. (R$) ✓" : "Com Imp. (R$)";
        _grid.Invalidate();
    }

    private void Confirmar()
    {
        // Commits a cell still in edit, so its CellEndEdit recalculation runs before the rows are
        // read.
        _grid.EndEdit();
        var res = new List<Resultado>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            // Rows without a positive product id are skipped silently and produce no result.
            var pid = int.TryParse(row.Cells["ProdutoId"].Value?.ToString(), out var v) ? v : 0;
            if (pid <= 0) continue;
            // Only the Preco text is validated. One failure aborts the whole confirmation, focuses
            // that cell and leaves Resultados unchanged.
            if (!decimal.TryParse(row.Cells["Preco"].Value?.ToString(), NumberStyles.Any, PtBr, out _))
            {
                MessageBox.Show(this, $"Preço inválido para “{row.Cells["Descricao"].Value}”.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _grid.CurrentCell = row.Cells["Preco"];
                return;
            }
            // Com imposto marcado, o preço final é o da coluna “Com imp.”
            var preco = _chImpostos.Checked ? Dec(row.Cells["PrecoImp"].Value) : Dec(row.Cells["Preco"].Value);
            res.Add(new Resultado(pid, preco, Dec(row.Cells["Margem"].Value)));
        }
        Resultados = res;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Preço = custo × (1 + margem%), arredondado em 2 casas.</summary>
    private static decimal PrecoDe(decimal custo, decimal margem)
    {
        // A negative margin is clamped to 0, so margin -5 on cost 10 gives 10,00. A price typed
        // below cost can still produce a negative margin through MargemDe.
        if (margem < 0) margem = 0;
        // Math.Round on decimal rounds half to even, so 10.125 becomes 10.12.
        return Math.Round(custo * (1 + margem / 100m), 2);
    }

    /// <summary>Preço referência com imposto na entrada: custo + reforma, mesma margem.</summary>
    private static decimal ComImp(decimal custo, decimal impostoEntrada, decimal margem)
        => PrecoDe(custo + Math.Max(0m, impostoEntrada), margem);

    /// <summary>Margem = (preço − custo) ÷ custo × 100, arredondada em 2 casas.</summary>
    private static decimal MargemDe(decimal custo, decimal preco)
        => custo > 0 ? Math.Round((preco - custo) / custo * 100m, 2) : 0m;

    // ------------------------------------------------------------- helpers UI

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso, bool ro)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = ro };

    /// <summary>
    /// Read-only numeric columns are greyed, which visually separates them from the two editable
    /// ones.
    /// </summary>
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo, int peso, bool ro)
    {
        var c = Col(nome, titulo, peso, ro);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        if (ro) c.DefaultCellStyle.ForeColor = UiTheme.Sub;
        return c;
    }

    /// <summary>
    /// Variação de CUSTO desta entrada vs a anterior: a delta explica margem
    /// cheia que “desaparece” (custo subiu). Verde = caiu, vermelho = subiu.
    /// </summary>
    private static (string texto, Color cor) DeltaCusto(decimal anterior, decimal novo)
    {
        // A previous cost of zero or less has no base for a percentage and is shown as "novo".
        if (anterior <= 0) return ("novo", UiTheme.Sub);
        // Changes within ±0.05% show "=". For example, 10 to 11 gives "▲ 10,0%" in red, and 10 to
        // 9 gives "▼ 10,0%" in green.
        var pct = (novo - anterior) / anterior * 100m;
        if (pct > 0.05m) return ($"▲ {pct.ToString("N1", PtBr)}%", UiTheme.Vermelho);
        if (pct < -0.05m) return ($"▼ {Math.Abs(pct).ToString("N1", PtBr)}%", UiTheme.Verde);
        return ("=", UiTheme.Sub);
    }

    /// <summary>
    /// Reads the hidden tax with invariant culture, matching how Preencher wrote it, and falls back
    /// to 0.
    /// </summary>
    private static decimal ImpEnt(DataGridViewRow r)
        => decimal.TryParse(r.Cells["ImpEnt"].Value?.ToString(), System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// NumberStyles.Any accepts thousand separators and a currency symbol in pt-BR text. Null or
    /// unparseable values become 0 rather than throwing.
    /// </summary>
    private static decimal Dec(object? v)
        => decimal.TryParse(v?.ToString(), System.Globalization.NumberStyles.Any, PtBr, out var d) ? d : 0m;
}
