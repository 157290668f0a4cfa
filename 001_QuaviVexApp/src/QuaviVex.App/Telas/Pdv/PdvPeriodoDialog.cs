/*
 * Collects a start and end date for the PDV sales summary and exposes them in De and Ate once the
 * dialog returns OK. Both fields start as today's date in text form. Confirmar parses them
 * strictly as dd/MM/yyyy with the pt-BR culture before closing. De and Ate are only meaningful
 * after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv
{
    /// <summary>Período (dd/mm/aaaa) para imprimir o resumo das vendas do PDV. Confirma para poder ler os campos.</summary>
    public sealed class PdvPeriodoDialog : Form
    {
        public DateTime De { get; private set; }
        public DateTime Ate { get; private set; }

        private readonly CaixaArredondada _txtDe = new CaixaArredondada(centralizado: false);
        private readonly CaixaArredondada _txtAte = new CaixaArredondada(centralizado: false);

        public PdvPeriodoDialog()
        {
            Text = "Vendas do Período";
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Fundo; Font = UiTheme.Base;
            UiTheme.TornarResponsivo(this, 440, 260, 400, 250);

            var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 8), BackColor = UiTheme.Fundo };
            // Both boxes default to today, so confirming without edits selects a single-day
            // period.
            var hoje = DateTime.Today;
            var lDe = UiTheme.RotuloCampo("De (dd/mm/aaaa)"); lDe.Location = new Point(0, 6);
            _txtDe.SetBounds(0, 26, 170, 40); _txtDe.Text = hoje.ToString("dd/MM/yyyy");
            var lAte = UiTheme.RotuloCampo("Até (dd/mm/aaaa)"); lAte.Location = new Point(190, 6);
            _txtAte.SetBounds(190, 26, 170, 40); _txtAte.Text = hoje.ToString("dd/MM/yyyy");
            var info = new Label { Text = "Imprime o resumo das vendas do PDV no intervalo (por dia, quantidade e total).", AutoSize = false, Size = new Size(360, 40), ForeColor = UiTheme.Sub, Location = new Point(0, 80) };
            host.Controls.AddRange(new Control[] { lDe, _txtDe, lAte, _txtAte, info });

            var acoes = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White }; acoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnOk = UiTheme.BotaoPrimario("Gerar / Imprimir", UiTheme.Acento); btnOk.Width = 190;
            var btnCancel = UiTheme.BotaoSecundario("Cancelar");
            btnOk.Click += (_, _) => Confirmar();
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            acoes.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancel));
            Controls.Add(host); Controls.Add(acoes);
            CancelButton = btnCancel; AcceptButton = btnOk;
        }

        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        private void Confirmar()
        {
            // Exact parsing rejects any text that does not match the dd/MM/yyyy pattern or is not
            // a real calendar date. If either field fails, a warning is shown and the dialog stays
            // open.
            if (!DateTime.TryParseExact(_txtDe.Text.Trim(), "dd/MM/yyyy", PtBr, System.Globalization.DateTimeStyles.None, out var d1)
                || !DateTime.TryParseExact(_txtAte.Text.Trim(), "dd/MM/yyyy", PtBr, System.Globalization.DateTimeStyles.None, out var d2))
            {
                MessageBox.Show(this, "Informe datas válidas no formato dd/mm/aaaa.", "Vendas do Período", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Dates typed in reverse order are swapped instead of rejected, so De is never after
            // Ate.
            if (d2 < d1) (d1, d2) = (d2, d1);
            // The parsed values carry no time of day, so Ate is midnight at the start of the last
            // day.
            De = d1; Ate = d2;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
