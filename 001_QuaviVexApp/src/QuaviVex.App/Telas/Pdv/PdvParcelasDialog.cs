/*
 * Splits a deferred-payment total into equal installments from a count, a first due date and an
 * interval in days, and lists them live. Any edit in the three boxes reruns Calcular through
 * Previa. Confirmar runs it once more and copies the result into Parcelas, which stays empty
 * unless the dialog is confirmed. Invalid input falls back to defaults instead of blocking
 * confirmation, and due dates are kept as dd/MM/yyyy strings.
 */
using System.Drawing;
using System.Globalization;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Diálogo de parcelas (A Prazo), no padrão do PDV. Gera N parcelas iguais com vencimentos, a partir da
/// quantidade de parcelas / primeiro vencimento / intervalo.
/// Resultado em <c>Parcelas</c> como (valor, vencimento dd/MM/yyyy).
/// </summary>
public sealed class PdvParcelasDialog : Form
{
    /// <summary>
    /// Written only by Confirmar, which clears it before filling it.
    /// </summary>
    public List<(decimal Valor, string Venc)> Parcelas { get; } = new();

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The amount to split. By construction of Calcular, the installments always sum to it exactly.
    /// </summary>
    private readonly decimal _total;
    private readonly CaixaArredondada _txtParcelas = new(false);
    private readonly CaixaArredondada _txtVenc = new(false);
    private readonly CaixaArredondada _txtIntervalo = new(false);
    private readonly Label _lblPrev = new() { AutoSize = false, Dock = DockStyle.Fill, ForeColor = UiTheme.Sub, Font = UiTheme.Base };

    public PdvParcelasDialog(string forma, decimal total)
    {
        _total = total;
        Text = "A Prazo — " + forma;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, largura: 460, altura: 360, minW: 420, minH: 340);

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 8), BackColor = UiTheme.Fundo };
        corpo.Controls.Add(new Label { Text = "Valor a prazo: R$ " + total.ToString("N2", PtBr), AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, 2) });

        Campo(corpo, "Parcelas", _txtParcelas, 0, 40, 110);
        _txtParcelas.Text = "1";
        Campo(corpo, "1º vencimento", _txtVenc, 126, 40, 150);
        // The default first due date is today plus 30 days, the same fallback Calcular uses for an
        // unreadable date.
        _txtVenc.Text = DateTime.Today.AddDays(30).ToString("dd/MM/yyyy");
        Campo(corpo, "Intervalo (dias)", _txtIntervalo, 292, 40, 120);
        _txtIntervalo.Text = "30";

        var prev = new PainelArredondado { Location = new Point(0, 108), Size = new Size(404, 128), Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White, Padding = new Padding(12, 8, 12, 8), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        prev.Controls.Add(_lblPrev);
        corpo.Controls.Add(prev);
        Controls.Add(corpo);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnOk = UiTheme.BotaoPrimario("Confirmar", UiTheme.Acento);
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnOk.Size = new Size(160, 40);
        btnOk.Click += (_, _) => Confirmar();
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancelar));
        Controls.Add(rodape);

        AcceptButton = btnOk;
        CancelButton = btnCancelar;

        // All three boxes share one preview handler. Their default texts were set before this
        // wiring, hence the explicit Previa call at the end.
        foreach (var c in new[] { _txtParcelas, _txtVenc, _txtIntervalo })
            c.Campo.TextChanged += (_, _) => Previa();

        PdvModal.Cabecalho(this, "Pagamento a Prazo", "🗓️", UiTheme.Laranja);
        Shown += (_, _) => { _txtParcelas.Campo.Focus(); _txtParcelas.Campo.SelectAll(); };
        Previa();
    }

    /// <summary>Divide o total em N parcelas iguais (resíduo de arredondamento na última).</summary>
    private List<(decimal Valor, string Venc)> Calcular()
    {
        // A zero, negative or non-numeric count becomes 1.
        var n = int.TryParse(_txtParcelas.Text, out var p) && p > 0 ? p : 1;
        // A zero, negative or non-numeric interval becomes 30 days.
        var intervalo = int.TryParse(_txtIntervalo.Text, out var d) && d > 0 ? d : 30;
        // The date must match dd/MM/yyyy exactly after trimming. Any other text falls back to
        // today plus 30 days.
        var venc0 = DateTime.TryParseExact(_txtVenc.Text.Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var v) ? v : DateTime.Today.AddDays(30);
        var lista = new List<(decimal, string)>();
        // The per-installment value is rounded to cents. Example: total 100.00 with n = 3 gives
        // 33.33.
        var valor = Math.Round(_total / n, 2);
        for (var i = 0; i < n; i++)
        {
            // The last installment absorbs the rounding residue: 100.00 − 33.33 × 2 = 33.34. It
            // can also be smaller than the others: total 10.00 with n = 6 gives 1.67 each and a
            // last installment of 1.65.
            var valorParc = i == n - 1 ? _total - valor * (n - 1) : valor;
            // Installment i falls due intervalo × i days after the first, so the offsets are 0, 30
            // and 60 for three installments at 30 days.
            lista.Add((valorParc, venc0.AddDays(intervalo * i).ToString("dd/MM/yyyy")));
        }
        return lista;
    }

    private void Previa()
    {
        var l = Calcular();
        // Builds one line per installment, numbered 1 to Count, in a label sized for a few lines.
        _lblPrev.Text = string.Join("\n", l.Select((p, i) => $"Parcela {i + 1}/{l.Count}:  R$ {p.Valor.ToString("N2", PtBr)}  —  venc. {p.Venc}"));
    }

    private void Confirmar()
    {
        Parcelas.Clear();
        Parcelas.AddRange(Calcular());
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
