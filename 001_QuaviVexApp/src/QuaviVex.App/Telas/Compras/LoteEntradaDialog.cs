/*
 * Modal dialog that shows the product name and asks for lot number, expiry and manufacture date,
 * prefilled with the values passed in. Callers read the trimmed values through the three
 * properties after a DialogResult of OK. Confirmar refuses an empty lot number with a warning. The
 * two dates are free text that nothing here validates.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Compras;

/// <summary>Pergunta nº do lote, validade e fabricação na entrada de mercadoria.</summary>
public sealed class LoteEntradaDialog : Form
{
    /// <summary>
    /// Trimmed on every read, so whitespace-only input counts as empty in Confirmar.
    /// </summary>
    public string LoteNumero => _numero.Text.Trim();
    public string LoteFabricacao => _fabricacao.Text.Trim();
    public string LoteValidade => _validade.Text.Trim();

    private readonly CaixaArredondada _numero = new(false);
    private readonly CaixaArredondada _fabricacao = new(false);
    private readonly CaixaArredondada _validade = new(false);

    public LoteEntradaDialog(string produto, string numero, string fabricacao, string validade)
    {
        Text = "Lote / Validade"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        var icon = UiTheme.IconeApp();
        if (icon is not null) { Icon = icon; ShowIcon = true; }

        var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "🏷️", "Lote / Validade"));

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // AutoEllipsis cuts long product names to fit the fixed 420-pixel label.
        var lbl = new Label { Text = produto, AutoSize = false, Size = new Size(420, 34), Location = new Point(24, 6), Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, AutoEllipsis = true };
        corpo.Controls.Add(lbl);

        Campo("Nº do lote", 24, 48, 200); _numero.SetBounds(24, 66, 200, 34); _numero.Text = numero; corpo.Controls.Add(_numero);
        Campo("Validade", 240, 48, 100); _validade.SetBounds(240, 66, 100, 34); _validade.Campo.PlaceholderText = "dd/mm/aaaa"; _validade.Text = validade; corpo.Controls.Add(_validade);
        Campo("Fabricação (opcional)", 24, 108, 200); _fabricacao.SetBounds(24, 126, 200, 34); _fabricacao.Campo.PlaceholderText = "dd/mm/aaaa"; _fabricacao.Text = fabricacao; corpo.Controls.Add(_fabricacao);

        // The last field ends at y 160 (126 + 34), which fits in the body left between the
        // 50-pixel header and the 58-pixel footer.
        ClientSize = new Size(468, 250);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var ok = UiTheme.BotaoPrimario("Confirmar", UiTheme.Acento); var cancelar = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) => Confirmar();
        // Sets Cancel explicitly, so the caller can tell this apart from a confirmed lot.
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));

        // The Fill panel is added first so that docking places the header and footer at their
        // edges before the body takes the remaining space.
        Controls.Add(corpo); Controls.Add(header); Controls.Add(rodape);
        // Enter runs Confirmar through the OK button and Escape closes with Cancel.
        AcceptButton = ok; CancelButton = cancelar;
        UiTheme.Blindar(this);

        // Adds a 16-pixel-high label to the body at the given position and width, placed just
        // above its input box.
        void Campo(string t, int x, int y, int w)
        {
            var rotulo = UiTheme.RotuloCampo(t); rotulo.SetBounds(x, y, w, 16);
            corpo.Controls.Add(rotulo);
        }
    }

    private void Confirmar()
    {
        // Returning leaves the dialog open so the user can fill in the lot; only this field is
        // required.
        if (LoteNumero.Length == 0) { MessageBox.Show(this, "Informe o número do lote.", "Lote", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        DialogResult = DialogResult.OK; Close();
    }
}
