/*
 * Modal WinForms dialog that lists the variations it receives, with each one's description and
 * stock balance, and lets the user pick one. Each grid row carries its variation in Tag.
 * Double-click, Enter and the Selecionar button all go through Confirmar, which stores the current
 * row's variation in Selecionada and closes with OK. Cancelar closes through the button's
 * DialogResult and leaves Selecionada null. The first row starts selected and the grid gets focus
 * once the form is shown.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Produtos;

public sealed class SelecionarVariacaoDialog : Form
{
    /// <summary>
    /// Kept as passed in; the constructor builds one grid row per item in list order.
    /// </summary>
    private readonly List<ProdutoVariacao> _variacoes;
    private readonly DataGridView _grid = new();
    public ProdutoVariacao? Selecionada { get; private set; }

    /// <summary>
    /// Balances are formatted in pt-BR, so 1234.5 with "N2" shows as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public SelecionarVariacaoDialog(string produtoNome, List<ProdutoVariacao> variacoes)
    {
        _variacoes = variacoes;

        Text = "Escolher variação";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = UiTheme.Cartao;
        Font = UiTheme.Base;
        ClientSize = new Size(460, 460);
        var ic = UiTheme.IconeApp();
        if (ic != null) { Icon = ic; ShowIcon = true; }

        var header = new Panel { Dock = DockStyle.Top, Height = 76 };
        header.Paint += (_, e) =>
        {
            using var br = new System.Drawing.Drawing2D.LinearGradientBrush(header.ClientRectangle, UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 90f);
            e.Graphics.FillRectangle(br, header.ClientRectangle);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var ft = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
            using var fs = new Font("Segoe UI", 9.5f);
            using var bs = new SolidBrush(Color.FromArgb(223, 227, 255));
            e.Graphics.DrawString("Escolher variação", ft, Brushes.White, 22f, 16f);
            // Long product names are cut to 52 characters so the subtitle fits the header.
            e.Graphics.DrawString(Truncar(produtoNome, 52), fs, bs, 23f, 46f);
        };

        var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Cartao, Padding = new Padding(20, 12, 20, 8) };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.ReadOnly = true; _grid.MultiSelect = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Variação", FillWeight = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saldo", HeaderText = "Estoque", FillWeight = 40,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });

        foreach (var v in _variacoes)
        {
            var rowIdx = _grid.Rows.Add(v.Descricao, v.Saldo.ToString("N2", PtBr));
            _grid.Rows[rowIdx].Tag = v;
            // A zero or negative balance is painted red, but the row can still be selected.
            if (v.Saldo <= 0) _grid.Rows[rowIdx].Cells["Saldo"].Style.ForeColor = UiTheme.Vermelho;
        }
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Confirmar(); };
        // The key is marked handled and suppressed so the grid does not also act on Enter itself.
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Confirmar(); e.Handled = e.SuppressKeyPress = true; } };
        body.Controls.Add(_grid);

        var btnOk = new BotaoArredondado { Text = "Selecionar", Raio = 12, Width = 150, Height = 40, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10f), ForeColor = Color.White, BackColor = UiTheme.Acento };
        btnOk.Click += (_, _) => Confirmar();
        var btnCancel = new BotaoArredondado { Text = "Cancelar", Raio = 12, Width = 120, Height = 40, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 9.75f), ForeColor = UiTheme.Texto, BackColor = UiTheme.Cartao, CorBorda = UiTheme.BordaForte, DialogResult = DialogResult.Cancel };

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Fundo };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        rodape.Resize += (_, _) => EnquadrarBotoes();
        // Right-aligns the buttons: OK sits 20 px from the footer's right edge and Cancel 8 px to
        // its left. At width 460 that puts OK at x 290 and Cancel at x 162.
        void EnquadrarBotoes()
        {
            btnOk.Location = new Point(rodape.Width - 20 - btnOk.Width, 10);
            btnCancel.Location = new Point(btnOk.Left - 8 - btnCancel.Width, 10);
        }
        // Called once here so the buttons have positions before any resize event fires.
        EnquadrarBotoes();
        rodape.Controls.Add(btnOk); rodape.Controls.Add(btnCancel);

        // Body is added first so it takes the Fill space left after the footer and header dock.
        Controls.Add(body); Controls.Add(rodape); Controls.Add(header);
        AcceptButton = btnOk; CancelButton = btnCancel;
        // Seleciona a primeira linha
        if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
        Shown += (_, _) => _grid.Focus();
        UiTheme.Blindar(this);
    }

    private void Confirmar()
    {
        // With no current row, such as an empty list, nothing happens and the dialog stays open.
        if (_grid.CurrentRow?.Tag is not ProdutoVariacao sel) return;
        Selecionada = sel;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Cuts to max characters and adds an ellipsis, so a 60-character name becomes 52 characters
    /// plus "…".
    /// </summary>
    private static string Truncar(string s, int max) => s.Length > max ? s[..max] + "…" : s;
}
