/*
 * A WinForms user control that builds a list of products and their label counts, then sends it to
 * a PDF generator or a thermal-printer dialog. Typing in the search box queries the product
 * repository and fills a floating suggestion list, with `_matches` kept in the same order so that
 * one index picks the same product in both. Enter or the Add button resolves the typed text to one
 * product (exact reference, then the selected suggestion, then the first search result) and adds a
 * grid row or increments that row's quantity. On output, each row is reloaded from the repository
 * by its hidden Id and repeated by its quantity. The footer options then set the columns, a preset
 * or custom size, and whether price and barcode are shown.
 */
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;
using static QuaviVex.App.Ui.EtiquetaPdf;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>
/// Geração de etiquetas de produto em PDF ou na impressora térmica.
/// Busca com sugestão + Enter, adição à lista com quantidade, e geração num clique.
/// O operador escolhe o produto, a quantidade e as opções.
/// </summary>
public sealed class EtiquetasView : UserControl
{
    // --- controles ---------------------------------------------------------
    private readonly CaixaArredondada _busca = new CaixaArredondada();
    private readonly ListBox _sug = new();
    /// <summary>
    /// Parallel to `_sug.Items`: entry i here is the product shown at index i there, so both are
    /// cleared and refilled together in AtualizarSugestoes.
    /// </summary>
    private readonly List<Produto> _matches = new();

    private readonly DataGridView _grid = new();
    private readonly ComboArredondado _colunas = new();
    private readonly ComboArredondado _tamanho = new();
    private readonly CaixaArredondada _txtLargCm = new();
    private readonly CaixaArredondada _txtAltCm = new();
    private readonly CheckBox _chkPreco = UiTheme.Checkbox("Mostrar preço");
    private readonly CheckBox _chkBarras = UiTheme.Checkbox("Mostrar código de barras");

    /// <summary>
    /// Used only for the "N2" price text, so 1234.5 shows as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // Tamanhos: altura em mm (0 = automático) + multiplicador de fonte.
    private static readonly (string Nome, float Alt, float Fonte)[] Tamanhos =
    {
        ("Automático", 0, 1f),
        ("Pequena (frasco pequeno)", 22, 0.75f),
        ("Média", 32, 1f),
        ("Grande", 45, 1.2f),
    };
    /// <summary>
    /// Appended after the Tamanhos entries, so its combo index equals Tamanhos.Length. The code
    /// detects it by comparing text, never by index.
    /// </summary>
    private const string ItemPersonalizado = "Personalizado (cm)";

    public EtiquetasView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        top.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "🏷️", "Etiquetas de Produto"));

        // —— Adicionar produto ——
        var barra = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        var rAdd = UiTheme.RotuloCampo("Código de barras / código / nome — Enter para adicionar");
        rAdd.Location = new Point(24, 2);
        _busca.SetBounds(24, 22, 460, 34);
        _busca.Campo.PlaceholderText = "Bipe o produto ou comece a digitar o nome/código…";
        // Every text change reruns the repository search.
        _busca.Campo.TextChanged += (_, _) => AtualizarSugestoes();
        _busca.Campo.KeyDown += BuscaKeyDown;
        var btnAdd = UiTheme.BotaoPrimario("Adicionar", UiTheme.Acento);
        btnAdd.SetBounds(494, 22, 130, 34);
        btnAdd.Click += (_, _) => Adicionar();
        barra.Controls.Add(rAdd);
        barra.Controls.Add(_busca);
        barra.Controls.Add(btnAdd);

        // Lista suspensa de sugestões (flutua sobre o conteúdo)
        _sug.Visible = false;
        _sug.BorderStyle = BorderStyle.FixedSingle;
        _sug.Font = UiTheme.Base;
        // With IntegralHeight off, the list keeps the exact height set in PosicionarSugestoes
        // instead of snapping to whole rows.
        _sug.IntegralHeight = false;
        _sug.ItemHeight = 26;
        _sug.BackColor = Color.White;
        // A click with nothing selected leaves SelectedIndex at -1, which
        // AdicionarSelecionadoDaLista ignores.
        _sug.Click += (_, _) => AdicionarSelecionadoDaLista();
        _sug.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; AdicionarSelecionadoDaLista(); }
            else if (e.KeyCode == Keys.Escape) { EsconderSugestoes(); _busca.Campo.Focus(); }
        };
        // Hides the list whenever focus leaves it, so it never lingers over the grid.
        _sug.Leave += (_, _) => EsconderSugestoes();

        // —— Lista de etiquetas ——
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        // The hidden Id is the key for spotting duplicates in AdicionarProduto and for reloading
        // the product in ColetarEtiquetas.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Produto", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", Width = 160, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Preco", HeaderText = "Preço", Width = 130, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        // Qtd is the only column left editable; its edits are checked by ValidarQtd.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qtd", HeaderText = "Qtd. etiquetas", Width = 140, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = Color.FromArgb(248, 250, 252) } });
        _grid.CellValidating += ValidarQtd;
        _grid.Enter += (_, _) => EsconderSugestoes();

        var areaQtd = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(24, 4, 24, 10) };
        areaQtd.Controls.Add(_grid);

        // —— Rodapé de opções ——
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 120, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        var rColunas = UiTheme.RotuloCampo("Colunas por folha");
        rColunas.Location = new Point(24, 12);
        _colunas.SetBounds(24, 32, 140, 34);
        _colunas.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _colunas.Items.AddRange(new object[] { "2 colunas", "3 colunas", "4 colunas", "5 colunas" });
        // Index 1 is "3 colunas"; Gerar turns an index into a count by adding 2.
        _colunas.SelectedIndex = 1;

        var rTamanho = UiTheme.RotuloCampo("Tamanho da etiqueta");
        rTamanho.Location = new Point(176, 12);
        _tamanho.SetBounds(176, 32, 200, 34);
        _tamanho.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var t in Tamanhos) _tamanho.Items.Add(t.Nome);
        _tamanho.Items.Add(ItemPersonalizado);
        _tamanho.SelectedIndex = 0;

        _lblCm = UiTheme.RotuloCampo("Largura × Altura (cm)");
        _lblCm.Location = new Point(388, 12);
        _txtLargCm.SetBounds(388, 32, 66, 34);
        _txtLargCm.Campo.PlaceholderText = "larg";
        _txtAltCm.SetBounds(462, 32, 66, 34);
        _txtAltCm.Campo.PlaceholderText = "alt";
        // The custom width and height fields start hidden and appear only when the custom size is
        // picked.
        _lblCm.Visible = _txtLargCm.Visible = _txtAltCm.Visible = false;
        _tamanho.Combo.SelectedIndexChanged += (_, _) =>
        {
            var pers = _tamanho.SelectedItem?.ToString() == ItemPersonalizado;
            _lblCm.Visible = _txtLargCm.Visible = _txtAltCm.Visible = pers;
            _colunas.Enabled = !pers;     // em tamanho fixo, o nº de colunas é o que cabe na folha
        };
        _chkPreco.SetBounds(560, 20, 160, 22);
        _chkPreco.Checked = true;
        _chkBarras.SetBounds(560, 44, 240, 22);
        _chkBarras.Checked = true;

        var btnTermica = UiTheme.BotaoPrimario("Imprimir térmica", UiTheme.Acento);
        btnTermica.SetBounds(0, 0, 180, 36);
        var btnGerar = UiTheme.BotaoSecundario("Gerar PDF (A4)");
        btnGerar.SetBounds(0, 0, 170, 36);
        var btnFolha = UiTheme.BotaoSecundario("Folha pré-cortada…");
        btnFolha.SetBounds(0, 0, 190, 36);
        var btnRemover = UiTheme.BotaoSecundario("Remover");
        btnRemover.SetBounds(0, 0, 120, 36);
        var btnLimpar = UiTheme.BotaoSecundario("Limpar");
        btnLimpar.SetBounds(0, 0, 110, 36);
        btnTermica.Click += (_, _) => ImprimirTermica();
        btnGerar.Click += (_, _) => Gerar();
        btnFolha.Click += (_, _) =>
        {
            // Receives ColetarEtiquetas directly, so the empty-list and 2000-label checks in
            // MontarLista do not run on this path.
            using var dlg = new FolhaEtiquetaDialog(ColetarEtiquetas(), _chkPreco.Checked, _chkBarras.Checked);
            dlg.ShowDialog(FindForm());
        };
        btnRemover.Click += (_, _) =>
        {
            // The grid's placeholder new row, or no current row at all, has nothing to remove.
            if (_grid.CurrentRow == null || _grid.CurrentRow.IsNewRow) return;
            var nome = _grid.CurrentRow.Cells["Produto"].Value?.ToString() ?? "este item";
            if (MessageBox.Show(FindForm(), $"Remover \"{nome}\" da lista?", "Etiquetas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                _grid.Rows.Remove(_grid.CurrentRow);
        };
        btnLimpar.Click += (_, _) =>
        {
            if (_grid.Rows.Count == 0) return;
            // Button2 makes "No" the default, so pressing Enter on the prompt keeps the list.
            if (MessageBox.Show(FindForm(), "Limpar toda a lista de etiquetas?", "Etiquetas", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                _grid.Rows.Clear();
        };
        var areaBotoes = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.White };
        areaBotoes.Controls.Add(UiTheme.BarraDireita(btnTermica, btnGerar, btnFolha, btnRemover, btnLimpar));

        rodape.Controls.AddRange(new Control[] { rColunas, _colunas, rTamanho, _tamanho, _lblCm, _txtLargCm, _txtAltCm, _chkPreco, _chkBarras });
        rodape.Controls.Add(areaBotoes);

        // Docking follows reverse z-order, so `top` (added last) docks first at the top, then
        // `barra` below it, `rodape` at the bottom, and `areaQtd` fills what remains.
        Controls.Add(areaQtd);
        Controls.Add(rodape);
        Controls.Add(barra);
        Controls.Add(top);
        // Added undocked and brought to the front, so it can float over the grid at the position
        // set by PosicionarSugestoes.
        Controls.Add(_sug);   // por cima de tudo, pra flutuar sobre a grade
        _sug.BringToFront();
    }

    // —— Busca com sugestão ——

    private Label _lblCm = null!;

    /// <summary>
    /// Fetches matches for the trimmed text, rebuilds both `_matches` and `_sug`, and shows the
    /// list only when something came back.
    /// </summary>
    private void AtualizarSugestoes()
    {
        var t = _busca.Text.Trim();
        // Blank or whitespace-only text just hides the list, without querying.
        if (t.Length < 1) { EsconderSugestoes(); return; }
        _matches.Clear();
        _sug.Items.Clear();
        try
        {
            foreach (var p in QuaviVex.Core.Data.ProdutoRepositorio.Buscar(t, "Todos", 1, 8).Itens)
            {
                _matches.Add(p);
                // Shows the barcode when there is one, and otherwise the internal code;
                // AdicionarProduto and ColetarEtiquetas use the same fallback.
                var cod = string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.Codigo : p.CodigoBarras;
                _sug.Items.Add($"{p.Nome}   ·   {cod}   ·   R$ {p.PrecoVenda.ToString("N2", PtBr)}");
            }
        }
        catch { /* sugestão é opcional */ }
        if (_sug.Items.Count == 0) { EsconderSugestoes(); return; }
        PosicionarSugestoes();
        _sug.Visible = true;
        _sug.BringToFront();
    }

    private void PosicionarSugestoes()
    {
        // `_busca` sits inside the `barra` panel while `_sug` is a direct child of this view. The
        // point is therefore taken to screen coordinates from the parent and back into this
        // control's coordinates.
        var loc = _busca.Parent!.PointToScreen(new Point(_busca.Left, _busca.Bottom + 2));
        _sug.Location = PointToClient(loc);
        _sug.Width = _busca.Width;
        // Shows at most 8 rows before scrolling, plus 4 px for the border; for example, 3 items
        // give 3 × 26 + 4 = 82 px.
        _sug.Height = Math.Min(_sug.Items.Count, 8) * _sug.ItemHeight + 4;
    }

    private void EsconderSugestoes() => _sug.Visible = false;

    /// <summary>
    /// Down moves focus into the list with the first item selected; from there, Enter or Escape is
    /// handled by `_sug.KeyDown`.
    /// </summary>
    private void BuscaKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Down && _sug.Visible && _sug.Items.Count > 0)
        {
            // Permite navegar até a 1ª sugestão e adicioná-la
            e.Handled = e.SuppressKeyPress = true;
            _sug.SelectedIndex = 0;
            _sug.Focus();
        }
        else if (e.KeyCode == Keys.Enter)
        {
            // Marking the key handled and suppressed keeps Enter from reaching the text box after
            // the add.
            e.Handled = e.SuppressKeyPress = true;
            Adicionar();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            EsconderSugestoes();
        }
    }

    private void AdicionarSelecionadoDaLista()
    {
        var i = _sug.SelectedIndex;
        // The bounds check covers the -1 "nothing selected" case.
        if (i >= 0 && i < _matches.Count) AdicionarProduto(_matches[i]);
    }

    /// <summary>Adiciona a partir do que está no campo: código de barras/código exato, ou a 1ª sugestão/resultado da busca.</summary>
    private void Adicionar()
    {
        var texto = _busca.Text.Trim();
        if (texto.Length == 0) return;

        // 1) Bipe: código de barras ou código exato
        var p = QuaviVex.Core.Data.ProdutoRepositorio.ObterPorReferencia(texto, texto);

        // 2) Ou uma sugestão aberta: pega a selecionada
        if (p is null && _sug.Visible && _sug.SelectedIndex >= 0 && _sug.SelectedIndex < _matches.Count)
            p = _matches[_sug.SelectedIndex];

        // 3) Ou o 1º resultado da busca
        p ??= QuaviVex.Core.Data.ProdutoRepositorio.Buscar(texto, "Todos", 1, 1).Itens.FirstOrDefault();

        // When nothing is found, the text stays in the box, selected and focused, so the next scan
        // or keystroke replaces it.
        if (p is null)
        {
            MessageBox.Show(FindForm(), "Produto não encontrado.", "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _busca.Campo.SelectAll();
            _busca.Campo.Focus();
            return;
        }
        AdicionarProduto(p);
    }

    /// <summary>
    /// Adds one label's worth of a product: an existing row for the same Id gets its quantity
    /// raised by 1, and otherwise a new row starts at 1. Either way, the search box is then
    /// cleared.
    /// </summary>
    private void AdicionarProduto(Produto p)
    {
        // Se já está na lista, soma 1 na quantidade em vez de duplicar a linha.
        foreach (DataGridViewRow r in _grid.Rows)
        {
            var id = r.Cells["Id"].Value;
            if (id != null && Convert.ToInt32(id) == p.Id)
            {
                // An unreadable quantity counts as 0, so the row ends up with 1; a row showing 3
                // becomes 4.
                int q = int.TryParse(r.Cells["Qtd"].Value?.ToString(), out var v) ? v : 0;
                r.Cells["Qtd"].Value = q + 1;
                LimparBusca();
                return;
            }
        }
        var cod = string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.Codigo : p.CodigoBarras;
        // Values follow the column order Id, Produto, Codigo, Preco, Qtd. The price text is for
        // display only, because output reloads the product.
        _grid.Rows.Add(p.Id, p.Nome, cod, "R$ " + p.PrecoVenda.ToString("N2", PtBr), 1);
        LimparBusca();
    }

    private void LimparBusca()
    {
        EsconderSugestoes();
        _busca.Text = "";
        _busca.Campo.Focus();
    }

    /// <summary>
    /// Only the Qtd column is checked. Text that is not a whole number of at least 1, such as "0",
    /// "-2" or "abc", cancels the edit and keeps the cell in edit mode.
    /// </summary>
    private void ValidarQtd(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (_grid.Columns[e.ColumnIndex].Name != "Qtd") return;
        if (!int.TryParse((e.FormattedValue ?? "").ToString(), out var n) || n < 1)
        {
            e.Cancel = true;
            MessageBox.Show(FindForm(), "Quantidade inválida (mínimo 1).", "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // Lista de etiquetas a partir da grade (cada produto repetido N vezes).
    private List<Etiqueta> ColetarEtiquetas()
    {
        var itens = new List<Etiqueta>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            // Reloading by Id means labels use the product's current name, code and price rather
            // than the grid text; products the repository no longer returns are skipped.
            var prod = QuaviVex.Core.Data.ProdutoRepositorio.Obter(Convert.ToInt32(r.Cells["Id"].Value));
            if (prod is null) continue;
            // The quantity is forced to at least 1, so a row with Qtd 3 yields three identical
            // Etiqueta entries.
            int qtd = int.TryParse(r.Cells["Qtd"].Value?.ToString(), out var q) ? Math.Max(1, q) : 1;
            for (int i = 0; i < qtd; i++)
                itens.Add(new Etiqueta(prod.Nome, prod.Codigo, string.IsNullOrWhiteSpace(prod.CodigoBarras) ? prod.Codigo : prod.CodigoBarras, prod.PrecoVenda));
        }
        return itens;
    }

    // Monta e valida a lista de etiquetas da grade; null se vazia ou grande demais.
    private List<Etiqueta>? MontarLista()
    {
        var itens = ColetarEtiquetas();
        if (itens.Count == 0)
        {
            MessageBox.Show(FindForm(), "Adicione ao menos um produto à lista.", "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        // The limit counts total labels across all rows, so 5 rows of 500 each (2500) are refused.
        if (itens.Count > 2000)
        {
            MessageBox.Show(FindForm(), $"São {itens.Count} etiquetas — muito grande. Reduza as quantidades.", "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        return itens;
    }

    private void Gerar()
    {
        var itens = MontarLista();
        if (itens == null) return;

        // Combo indexes 0..3 map to 2..5 columns; this value is also computed and passed when the
        // combo is disabled for a custom size.
        int colunas = _colunas.SelectedIndex + 2;          // 2..5

        // Altura da etiqueta (mm) e multiplicador de fonte.
        float altura, fonte;
        float maxLarg = 0f;                                 // 0 = automático
        if (_tamanho.SelectedItem?.ToString() == ItemPersonalizado)
        {
            var l = Dec(_txtLargCm.Text);
            var a = Dec(_txtAltCm.Text);
            // Unparsable input comes back from Dec as 0, so it is refused here along with any size
            // under 1 cm.
            if (l < 1 || a < 1)
            {
                MessageBox.Show(FindForm(), "Informe a largura e a altura em centímetros (ex.: 5 x 3).", "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // For 5 × 3 cm this gives a width of 50 mm, a height of 30 mm and a font factor of 3 /
            // 3.2 = 0.9375. A 1 cm height clamps the factor up to 0.6, and 6 cm clamps it down to
            // 1.4.
            maxLarg = l * 10f;                              // cm → mm
            altura = a * 10f;
            fonte = Math.Clamp(a / 3.2f, 0.6f, 1.4f);       // fonte proporcional à altura
        }
        else
        {
            // Math.Max guards against a -1 selection; presets leave maxLarg at 0, and "Automático"
            // also sends a height of 0.
            var t = Tamanhos[Math.Max(0, _tamanho.SelectedIndex)];
            altura = t.Alt;
            fonte = t.Fonte;
        }

        // The finally block restores the cursor after success or failure; any exception is shown
        // as a warning instead of propagating.
        Cursor = Cursors.WaitCursor;
        try { GerarEAbrir(itens, colunas, _chkPreco.Checked, _chkBarras.Checked, altura, fonte, maxLarg); }
        catch (Exception ex) { MessageBox.Show(FindForm(), "Falha ao gerar as etiquetas:\n\n" + ex.Message, "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { Cursor = Cursors.Default; }
    }

    // Aceita "5", "5,5" ou "5.5" em centímetros.
    private static float Dec(string? s)
    {
        // Commas become dots so that the invariant culture reads "5,5" as 5.5; anything unparsable
        // returns 0.
        s = (s ?? "").Trim().Replace(',', '.');
        return float.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
    }

    private void ImprimirTermica()
    {
        // The thermal dialog gets the validated list but none of the footer's size, column, price
        // or barcode options.
        var itens = MontarLista();
        if (itens == null) return;
        using var dlg = new EtiquetaTermicaDialog(itens);
        dlg.ShowDialog(FindForm());
    }
}
