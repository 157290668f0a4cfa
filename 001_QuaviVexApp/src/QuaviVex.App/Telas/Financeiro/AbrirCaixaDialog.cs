/*
 * Modal dialog that asks for the operator's name and the cash in the drawer when a cash session is
 * opened. The operator field starts with `Sessao.Usuario`, and the amount starts with
 * `AberturaConferida.ValorSugerido()` formatted in pt-BR. When the user confirms, `Confirmar`
 * parses the amount and fills `Valor` and `Operador`, then closes with OK. The caller should read
 * those properties only after an OK result. On Cancel, `Valor` stays 0 and `Operador` stays empty.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;

namespace QuaviVex.App.Telas.Financeiro
{
    /// <summary>
    /// Abertura de caixa: pede o que tem na gaveta (fundo de troco) e quem está operando.
    /// Rodapé com as ações, Esc/Enter.
    /// </summary>
    public sealed class AbrirCaixaDialog : Form
    {
        /// <summary>
        /// Focus and selection go through the inner `Campo` control of each box, while reading and
        /// writing go through `Text`.
        /// </summary>
        private readonly CaixaArredondada _txtOperador = new(false);
        private readonly CaixaArredondada _txtValor = new(false);

        /// <summary>Valor informado (fundo de troco).</summary>
        public decimal Valor { get; private set; }

        /// <summary>Nome do operador informado.</summary>
        public string Operador { get; private set; } = "";

        public AbrirCaixaDialog()
        {
            Text = "Abrir Caixa";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            Size = new Size(420, 290);
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;

            var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 18, 24, 8) };
            Campo(host, "Operador", _txtOperador, 0, 6, 360);
            _txtOperador.Text = Sessao.Usuario;
            Campo(host, "Dinheiro na gaveta / fundo de troco (R$)", _txtValor, 0, 66, 200);
            // Formatted with "N2" in pt-BR: 1234.5 becomes "1.234,50", which `Confirmar` parses
            // back with the same culture.
            _txtValor.Text = AberturaConferida.ValorSugerido().ToString("N2", PtBr);
            _txtValor.Campo.TextAlign = HorizontalAlignment.Right;
            host.Controls.Add(new Label { Text = AberturaConferida.Dica(), AutoSize = false, Location = new Point(0, 124), Size = new Size(360, 40), ForeColor = UiTheme.Sub });

            Controls.Add(host);

            var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnOk = UiTheme.BotaoPrimario("Abrir Caixa", UiTheme.Acento);
            var btnCan = UiTheme.BotaoSecundario("Cancelar");
            btnOk.Click += (_, _) => Confirmar();
            btnCan.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            barra.Controls.Add(UiTheme.BarraDireita(btnOk, btnCan));
            Controls.Add(barra);
            AcceptButton = btnOk;
            CancelButton = btnCan;

            // Focusing and selecting the amount on `Shown` lets the user type over the suggested
            // value right away.
            Shown += (_, _) => { _txtValor.Campo.Focus(); _txtValor.Campo.SelectAll(); };
            UiTheme.Blindar(this);
        }

        /// <summary>Parseia o valor, guarda operador e fecha o diálogo com OK.</summary>
        private void Confirmar()
        {
            // With `NumberStyles.Any` and pt-BR, both "1.234,50" and "R$ 1.234,50" parse to
            // 1234.50. On failure the dialog stays open and the amount is selected again.
            if (!decimal.TryParse(_txtValor.Text, NumberStyles.Any, PtBr, out var v))
            {
                MessageBox.Show(this, "Valor inválido.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtValor.Campo.Focus();
                _txtValor.Campo.SelectAll();
                return;
            }
            Valor = v;
            // The trimmed name is stored as is. An empty name is accepted.
            Operador = _txtOperador.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// This one culture is used both to format the suggested amount and to parse the typed
        /// amount, so the two always agree on separators.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>Rótulo + caixa arredondada posicionados num painel.</summary>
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
}
