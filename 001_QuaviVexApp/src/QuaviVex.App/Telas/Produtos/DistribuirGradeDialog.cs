/*
 * A modal dialog that splits one entry quantity across a product's grid variations, with one
 * editable quantity cell per variation row. The constructor builds the header, the grid, a
 * running-sum bar and the footer buttons, then refreshes the sum once so the label shows the
 * starting zeros. Cell edits, the equal-split button and confirmation all read cell text through
 * Qtd, which turns anything unparsable into zero. Confirmar rebuilds Resultado from the positive
 * quantities and closes with DialogResult.OK, so callers should read Resultado only after an OK
 * result.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>
/// Distribui a quantidade de uma entrada de produto entre as VARIAÇÕES da grade.
/// </summary>
public sealed class DistribuirGradeDialog : Form
{
    /// <summary>
    /// Its count bounds the row loop in Confirmar, but each result's id and description come from
    /// the row's Tag rather than from this list's order.
    /// </summary>
    private readonly List<ProdutoVariacao> _variacoes;
    /// <summary>
    /// The exact total the rows are expected to sum to; it is compared with the sum using plain
    /// decimal equality.
    /// </summary>
    private readonly decimal _alvo;
    public List<(int VariacaoId, string Descricao, decimal Qtd)> Resultado { get; } = new();

    private readonly DataGridView _grid = new();
    private readonly Label _lblSoma = new();
    /// <summary>
    /// With the pt-BR culture, comma is the decimal separator and period the thousands separator;
    /// it is used both to format and to parse quantities.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public DistribuirGradeDialog(string produtoNome, List<ProdutoVariacao> variacoes, decimal quantidadeTotal)
    {
        _variacoes = variacoes;
        _alvo = quantidadeTotal;
        Text = "Distribuir na grade";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = UiTheme.Cartao;
        Font = UiTheme.Base;
        ClientSize = new Size(520, 560);
        var ico = UiTheme.IconeApp();
        if (ico != null) { Icon = ico; ShowIcon = true; }

        // Cabeçalho
        var header = new Panel { Dock = DockStyle.Top, Height = 76 };
        // The fonts and brushes are created and disposed on every paint, so the handler holds no
        // long-lived GDI objects.
        header.Paint += (_, e) =>
        {
            using var g = new System.Drawing.Drawing2D.LinearGradientBrush(
                header.ClientRectangle, UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 90f);
            e.Graphics.FillRectangle(g, header.ClientRectangle);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var t = new Font("Segoe UI Semibold", 14, FontStyle.Bold);
            using var s = new Font("Segoe UI", 9.5f);
            using var sub = new SolidBrush(Color.FromArgb(223, 227, 255));
            e.Graphics.DrawString("Distribuir entrada na grade", t, Brushes.White, 22, 16);
            e.Graphics.DrawString(Truncar(produtoNome, 56), s, sub, 23, 46);
        };

        // Conteúdo
        var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Cartao, Padding = new Padding(20, 12, 20, 8) };

        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Variação", FillWeight = 52, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saldo", HeaderText = "Estoque", FillWeight = 24, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qtd", HeaderText = "Qtd. entrada", FillWeight = 24, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = Color.FromArgb(255, 252, 235) } });
        foreach (var v in _variacoes)
        {
            // The initial text "0,000" parses to zero under PtBr, so a new dialog starts with a
            // distributed total of zero.
            var i = _grid.Rows.Add(v.Descricao, v.Saldo.ToString("N2", PtBr), "0,000");
            _grid.Rows[i].Tag = v;
            // Variations with zero or negative stock get their stock cell shown in red.
            if (v.Saldo <= 0) _grid.Rows[i].Cells["Saldo"].Style.ForeColor = UiTheme.Vermelho;
            _grid.Rows[i].Cells["Qtd"].Style.BackColor = Color.FromArgb(255, 252, 235); // célula editável
        }
        // The sum refreshes only when an edit is committed, not on each keystroke.
        _grid.CellEndEdit += (_, _) => AtualizarSoma();
        _grid.EditingControlShowing += (_, e) =>
        {
            // The editing TextBox can be reused across cells, so the handler is removed before it
            // is added to keep it attached only once.
            if (e.Control is TextBox tb) { tb.KeyPress -= SoNumero; tb.KeyPress += SoNumero; }
        };
        content.Controls.Add(_grid);

        // Linha de soma
        var somaBar = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = UiTheme.Cartao };
        _lblSoma.Dock = DockStyle.Fill;
        _lblSoma.TextAlign = ContentAlignment.MiddleLeft;
        _lblSoma.Font = new Font("Segoe UI Semibold", 10);
        _lblSoma.Padding = new Padding(2, 0, 0, 0);
        somaBar.Controls.Add(_lblSoma);
        content.Controls.Add(somaBar);

        // Rodapé
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Fundo };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnOk = new BotaoArredondado { Text = "Confirmar", Raio = 12, Width = 150, Height = 40, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10F), ForeColor = Color.White, BackColor = UiTheme.Acento };
        btnOk.Click += (_, _) => Confirmar();
        var btnDivide = new BotaoArredondado { Text = "Dividir igual", Raio = 12, Width = 120, Height = 40, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.75F), ForeColor = UiTheme.Texto, BackColor = UiTheme.Cartao, CorBorda = UiTheme.BordaForte };
        btnDivide.Click += (_, _) => DividirIgual();
        var btnCancel = new BotaoArredondado { Text = "Cancelar", Raio = 12, Width = 110, Height = 40, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.75F), ForeColor = UiTheme.Texto, BackColor = UiTheme.Cartao, CorBorda = UiTheme.BordaForte, DialogResult = DialogResult.Cancel };
        rodape.Resize += (_, _) => RealinhaBotoes(rodape, btnCancel, btnDivide, btnOk);
        // This is called once here so the buttons have positions before any Resize event fires.
        RealinhaBotoes(rodape, btnCancel, btnDivide, btnOk);
        rodape.Controls.Add(btnOk);
        rodape.Controls.Add(btnCancel);
        rodape.Controls.Add(btnDivide);

        Controls.Add(content);
        Controls.Add(rodape);
        Controls.Add(header);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        AtualizarSoma();
        UiTheme.Blindar(this);
    }

    private static void RealinhaBotoes(Panel rodape, Control btnCancel, Control btnDivide, Control btnOk)
    {
        // OK sits 20 px from the right edge, Cancel sits 8 px to its left, and "Dividir igual" is
        // pinned 20 px from the left.
        btnOk.Location = new Point(rodape.Width - 20 - btnOk.Width, 10);
        btnCancel.Location = new Point(btnOk.Left - 8 - btnCancel.Width, 10);
        btnDivide.Location = new Point(20, 10);
    }

    /// <summary>Aceita só números — quantidades são decimais com separador.</summary>
    private static void SoNumero(object? sender, KeyPressEventArgs e)
    {
        // The filter blocks only single keys, so text such as "1,2,3" can still be typed; Qtd then
        // reads it as zero.
        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.')
            e.Handled = true;
    }

    /// <summary>
    /// Qtd turns '.' into ',' before parsing, so "2.5" becomes "2,5" and reads as 2.5. Without
    /// this, pt-BR with NumberStyles.Number would treat the period as a thousands separator and
    /// read 25. An empty or null cell reads as zero.
    /// </summary>
    private decimal Qtd(DataGridViewRow r)
        => decimal.TryParse((r.Cells["Qtd"].Value?.ToString() ?? "").Replace('.', ','),
            System.Globalization.NumberStyles.Number, PtBr, out var v) ? v : 0;

    private void AtualizarSoma()
    {
        decimal soma = 0;
        foreach (DataGridViewRow r in _grid.Rows) if (!r.IsNewRow) soma += Qtd(r);
        _lblSoma.Text = $"Distribuído: {soma.ToString("N3", PtBr)}  de  {_alvo.ToString("N3", PtBr)}";
        // The label is green when the sum equals the target, red when it is over, and muted when
        // it is under.
        _lblSoma.ForeColor = soma == _alvo ? UiTheme.Verde : soma > _alvo ? UiTheme.Vermelho : UiTheme.Sub;
    }

    /// <summary>Divide a quantidade da linha igualmente, no passo de 0,001.</summary>
    private void DividirIgual()
    {
        int n = _variacoes.Count;
        if (n == 0 || _alvo <= 0) return;
        // Each share is rounded down to three decimals. For example, with a target of 10 over 3
        // rows, 10/3*1000 = 3333.33, which floors to 3333 and gives 3.333.
        decimal cada = Math.Floor(_alvo / n * 1000) / 1000;
        decimal acumulado = 0;
        // The row count equals n because there is one row per variation and AllowUserToAddRows is
        // false.
        for (int i = 0; i < _grid.Rows.Count; i++)
        {
            // The last row takes the remainder: 10 − 6.666 = 3.334, so the rows sum exactly to the
            // target. Rounding down keeps that remainder from going negative.
            decimal q = i == _grid.Rows.Count - 1 ? _alvo - acumulado : cada;
            acumulado += q;
            _grid.Rows[i].Cells["Qtd"].Value = q.ToString("F3", PtBr);
        }
        AtualizarSoma();
    }

    private void Confirmar()
    {
        // Committing the pending edit first makes a value still being typed visible to Qtd.
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        Resultado.Clear();
        decimal soma = 0;
        for (int i = 0; i < _variacoes.Count; i++)
        {
            decimal q = Qtd(_grid.Rows[i]);
            // Rows whose quantity is zero, negative or unparsable are left out of Resultado.
            if (q <= 0 || _grid.Rows[i].Tag is not ProdutoVariacao v) continue;
            Resultado.Add((v.Id, v.Descricao, q));
            soma += q;
        }
        if (Resultado.Count == 0)
        {
            MessageBox.Show(this, "Informe a quantidade em ao menos uma variação.", "Grade",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A mismatch only asks for confirmation. Answering No returns with Resultado already
        // filled but the dialog still open.
        if (soma != _alvo)
        {
            // Não bloqueia: pede confirmação ao usuário.
            var ok = MessageBox.Show(this,
                $"O total distribuído ({soma.ToString("N3", PtBr)}) é diferente da quantidade da linha ({_alvo.ToString("N3", PtBr)}).\n\n" +
                "O estoque entrará conforme o que você distribuiu. Continuar assim mesmo?",
                "Conferir quantidade", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;
        }
        // Setting DialogResult on a modal form already ends ShowDialog with OK.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Names longer than max are cut to max characters plus an ellipsis, so the result can be up to
    /// max + 1 characters.
    /// </summary>
    private static string Truncar(string s, int max) => s.Length > max ? s[..max] + "…" : s;
}
