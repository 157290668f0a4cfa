/*
 * Lets the operator pick the card operator or terminal and, for credit only, the number of
 * installments, and shows the applicable fee before confirming. The constructor fills the combo
 * from the given list and hides the installments field unless the mode is "CREDITO". It wires both
 * inputs to AtualizarTaxa so the fee line updates on every change. AtualizarTaxa and Confirmar
 * both read installments through ParcelasAtual, so the fee shown and the Parcelas returned follow
 * the same rules. The results come back in Operadora and Parcelas.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Pdv
{
    /// <summary>Escolhe a operadora/máquina do cartão e (crédito) a qtde de parcelas — a operadora define a taxa.</summary>
    public sealed class PdvOperadoraDialog : Form
    {
        private readonly string _modalidade;
        /// <summary>
        /// The amount charged on the card, used only to compute the fee and the net value shown.
        /// </summary>
        private readonly decimal _valor;
        private readonly ComboArredondado _cboOperadora = new ComboArredondado();
        private readonly CaixaArredondada _txtParcelas = new CaixaArredondada(centralizado: false);
        private readonly Label _lblParcelas = UiTheme.RotuloCampo("Parcelas");
        private readonly Label _lblTaxa = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Laranja, BackColor = Color.Transparent };

        public string Operadora { get; private set; } = "";
        public int Parcelas { get; private set; } = 1;

        public PdvOperadoraDialog(string modalidade, decimal valor, IReadOnlyList<string> operadoras)
        {
            _modalidade = modalidade; _valor = valor;
            Text = "Operadora do Cartão";
            BackColor = UiTheme.Fundo; Font = UiTheme.Base;
            UiTheme.TornarResponsivo(this, 460, 320, 420, 300);

            var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(0, 18, 0, 8) };
            _cboOperadora.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var o in operadoras) _cboOperadora.Items.Add(o);
            // With an empty list nothing is selected, so AtualizarTaxa and Confirmar see an empty
            // operator name.
            if (operadoras.Count > 0) _cboOperadora.SelectedIndex = 0;
            Campo(host, "Operadora / Máquina", _cboOperadora, 0, 6, 396);

            _lblParcelas.Location = new Point(24, 70);
            _txtParcelas.SetBounds(24, 88, 150, 40); _txtParcelas.Text = "1";
            host.Controls.Add(_lblParcelas);
            host.Controls.Add(_txtParcelas);

            _lblTaxa.Location = new Point(24, 150);
            host.Controls.Add(_lblTaxa);
            Controls.Add(host);

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnOk = UiTheme.BotaoPrimario("Confirmar", UiTheme.Acento);
            var btnCancel = UiTheme.BotaoSecundario("Cancelar");
            btnOk.Click += (_, _) => Confirmar();
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            rodape.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancel));
            Controls.Add(rodape);
            AcceptButton = btnOk; CancelButton = btnCancel;

            bool credito = modalidade == "CREDITO";
            // Any mode other than the exact string "CREDITO" hides the installments field and
            // always yields one installment.
            _lblParcelas.Visible = _txtParcelas.Visible = credito;
            _cboOperadora.Combo.SelectedIndexChanged += (_, _) => AtualizarTaxa();
            _txtParcelas.Campo.TextChanged += (_, _) => AtualizarTaxa();
            // Called once explicitly because the first SelectedIndex was set before the handler
            // was attached, so no update fired then.
            AtualizarTaxa();
            Shown += (_, _) => { if (credito) { _txtParcelas.Campo.Focus(); _txtParcelas.Campo.SelectAll(); } else _cboOperadora.Combo.Focus(); };
        }

        private int ParcelasAtual()
        {
            // Non-credit modes ignore the text box entirely.
            if (_modalidade != "CREDITO") return 1;
            // Blank, non-numeric, zero or negative input falls back to 1. For example, "abc" or
            // "0" gives 1, and "3" gives 3.
            return int.TryParse(_txtParcelas.Text, out var n) && n > 0 ? n : 1;
        }

        private void AtualizarTaxa()
        {
            var op = _cboOperadora.SelectedItem?.ToString() ?? "";
            var t = TaxaRecebimentoRepositorio.Aplicavel(op, _modalidade, ParcelasAtual());
            // A null lookup means no fee row matches this operator, mode and installment count.
            // The label then turns red and shows no fee or net value.
            if (t == null) { _lblTaxa.ForeColor = UiTheme.Vermelho; _lblTaxa.Text = "Sem taxa cadastrada para essa faixa de parcelas."; return; }
            decimal taxa = t.Calcular(_valor);
            _lblTaxa.ForeColor = UiTheme.Laranja;
            // The percentage uses "0.####" in pt-BR, so 2.5 prints as 2,5 without trailing zeros.
            // The fixed part appears only when it is above zero. Líquido is the amount minus the
            // computed fee, so a fee of 2,50 on 100,00 shows 97,50.
            _lblTaxa.Text = $"Taxa {op} ({t.Percentual.ToString("0.####", PtBr)}%" +
                            (t.TaxaFixa > 0 ? " + R$ " + t.TaxaFixa.ToString("N2", PtBr) : "") + "): R$ " + taxa.ToString("N2", PtBr) +
                            "   ·   Líquido: R$ " + (_valor - taxa).ToString("N2", PtBr);
        }

        private void Confirmar()
        {
            // Confirming does not require a fee row; it returns whichever operator is selected and
            // the installment count from ParcelasAtual.
            Operadora = _cboOperadora.SelectedItem?.ToString() ?? "";
            Parcelas = ParcelasAtual();
            DialogResult = DialogResult.OK; Close();
        }

        private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
        {
            // Places the label 24 pixels in from x and the control 18 pixels below it, at the
            // given width and a default height of 40.
            var lb = UiTheme.RotuloCampo(rotulo); lb.Location = new Point(x + 24, y);
            ctrl.Location = new Point(x + 24, y + 18); ctrl.Size = new Size(w, h);
            host.Controls.Add(lb); host.Controls.Add(ctrl);
        }

        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    }
}
