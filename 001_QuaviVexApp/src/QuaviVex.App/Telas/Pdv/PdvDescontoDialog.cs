/*
 * Collects a sale discount either as a fixed amount in reais or as a percentage of the subtotal,
 * and shows a live preview of the discount and the resulting total. Each change of type or value
 * runs Calcular through Previa, so the preview and the confirmed value come from the same
 * computation. Confirmar stores the result in DescontoReais. Cancelling or closing the window
 * leaves it at zero.
 */
using System.Drawing;
using System.Globalization;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Diálogo de desconto, no padrão do PDV, com tipo (R$ ou %) + valor + preview do total.
/// </summary>
public sealed class PdvDescontoDialog : Form
{
    /// <summary>Desconto calculado em reais (depois do parse e clamp ao subtotal).</summary>
    public decimal DescontoReais { get; private set; }

    /// <summary>
    /// The pt-BR culture both formats amounts (comma decimals, period thousands) and parses the
    /// typed value, so the pre-filled text reads back correctly in Calcular.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Converts percentages to reais, caps the discount, and is the base of the previewed total.
    /// </summary>
    private readonly decimal _subtotal;
    private readonly ComboArredondado _cboTipo = new();
    private readonly CaixaArredondada _txtValor = new(false);
    private readonly Label _lblPrev = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        ForeColor = UiTheme.Texto,
        Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft,
    };

    /// <param name="subtotal">Subtotal da venda, em reais.</param>
    /// <param name="descontoAtual">Desconto anterior (pra pré-popular).</param>
    public PdvDescontoDialog(decimal subtotal, decimal descontoAtual, string titulo = "Desconto na venda")
    {
        _subtotal = subtotal;
        Text = "Desconto";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, largura: 460, altura: 320, minW: 420, minH: 300);

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 8), BackColor = UiTheme.Fundo };
        corpo.Controls.Add(new Label
        {
            Text = "Subtotal:  R$ " + subtotal.ToString("N2", PtBr),
            AutoSize = true,
            Font = UiTheme.Negrito,
            ForeColor = UiTheme.Texto,
            Location = new Point(0, 2),
        });
        Campo(corpo, "Tipo", _cboTipo, 0, 40, 100);
        _cboTipo.Items.AddRange(new object[] { "R$", "%" });
        // Index 0 is R$ and index 1 is %. Calcular tests SelectedIndex == 1, so the order of these
        // items matters.
        _cboTipo.SelectedIndex = 0;
        Campo(corpo, "Desconto", _txtValor, 116, 40, 180, 38);
        _txtValor.Campo.Font = new Font("Segoe UI", 13f);
        // The previous discount is always pre-filled as reais, because the type starts at R$. Zero
        // or a negative value leaves the box empty, which Calcular reads as zero.
        _txtValor.Text = descontoAtual > 0 ? descontoAtual.ToString("N2", PtBr) : "";

        var prev = new PainelArredondado
        {
            Location = new Point(0, 108),
            Size = new Size(404, 58),
            Raio = 10,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White,
            Padding = new Padding(14, 6, 14, 6),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        prev.Controls.Add(_lblPrev);
        corpo.Controls.Add(prev);
        Controls.Add(corpo);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnOk = UiTheme.BotaoPrimario("Aplicar Desconto", UiTheme.Acento);
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnOk.Size = new Size(190, 40);
        btnOk.Click += (_, _) => Confirmar();
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancelar));
        Controls.Add(rodape);

        AcceptButton = btnOk;
        CancelButton = btnCancelar;

        _cboTipo.Combo.SelectedIndexChanged += (_, _) => Previa();
        _txtValor.Campo.TextChanged += (_, _) => Previa();
        PdvModal.Cabecalho(this, titulo, "🏷️", UiTheme.Laranja);
        // Focusing and selecting after Shown means the first keystroke replaces the pre-filled
        // value.
        Shown += (_, _) => { _txtValor.Campo.Focus(); _txtValor.Campo.SelectAll(); };
        // The text was set before the TextChanged handler was attached, so the first preview must
        // be drawn explicitly.
        Previa();
    }

    /// <summary>Calcula desconto em reais: %, clamp ao subtotal e zero mínimo.</summary>
    private decimal Calcular()
    {
        // Text that does not parse counts as zero. NumberStyles.Any also accepts thousands
        // separators and a currency symbol; for example, "1.234,50" reads as 1234.50.
        var bruto = decimal.TryParse(_txtValor.Text, NumberStyles.Any, PtBr, out var v) ? v : 0m;
        // Percentage example: subtotal 80.00 and "12,5" gives 80 × 12.5 / 100 = 10.00, rounded to
        // two decimals.
        var reais = _cboTipo.SelectedIndex == 1
            ? Math.Round(_subtotal * bruto / 100m, 2)
            : bruto;
        // Clamps the result to [0, subtotal]. A negative value becomes 0, and with subtotal 50 a
        // discount of 70 becomes 50, so the previewed total never drops below zero.
        return Math.Min(Math.Max(0m, reais), _subtotal);
    }

    private void Previa()
    {
        var desconto = Calcular();
        _lblPrev.Text = "Desconto: R$ " + desconto.ToString("N2", PtBr)
                      + "     →     Total: R$ " + (_subtotal - desconto).ToString("N2", PtBr);
    }

    private void Confirmar()
    {
        // Recomputes instead of reading the preview label, so the stored value matches the current
        // inputs.
        DescontoReais = Calcular();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Insere rótulo + controle na posição indicada.</summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}
