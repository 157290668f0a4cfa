/*
 * Asks for the consumer's CPF or CNPJ to print on the NFC-e, plus an optional name, and returns
 * them through Doc and Nome when DialogResult is OK. Confirmar cleans the typed text with
 * Formatadores.LimparDocumento, routes it by length to a CNPJ or CPF check, and only then fills
 * the properties. A blank field and the Sem documento button both close with OK and empty values,
 * while Cancelar returns Cancel. Callers must tell these apart by DialogResult, not by Doc.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv
{
    /// <summary>
    /// CPF/CNPJ do consumidor na NFC-e (aparece na nota).
    /// Valida o dígito verificador do documento.
    /// </summary>
    public sealed class PdvCpfNotaDialog : Form
    {
        /// <summary>
        /// Doc stays empty unless Confirmar accepts a valid document, and then holds the cleaned
        /// text from LimparDocumento.
        /// </summary>
        public string Doc { get; private set; } = "";
        public string Nome { get; private set; } = "";

        private readonly Ui.CaixaArredondada _txtDoc = new Ui.CaixaArredondada(centralizado: false);
        private readonly Ui.CaixaArredondada _txtNome = new Ui.CaixaArredondada(centralizado: false);

        public PdvCpfNotaDialog(string docAtual = "", string nomeAtual = "")
        {
            Text = "CPF / CNPJ na nota";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            BackColor = Color.White; Font = UiTheme.Base; ClientSize = new Size(440, 254);
            var ic = UiTheme.IconeApp(); if (ic != null) { Icon = ic; ShowIcon = true; }

            var info = new Label { Text = "Informe o CPF ou CNPJ do consumidor para sair na NFC-e.\nNão é necessário cadastrar o cliente.", AutoSize = false, Size = new Size(400, 40), Location = new Point(20, 16), ForeColor = UiTheme.Sub };
            Controls.Add(info);
            var lb1 = new Label { Text = "CPF / CNPJ", AutoSize = true, Location = new Point(20, 66), Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub };
            _txtDoc.SetBounds(20, 86, 400, 40);
            _txtDoc.Campo.PlaceholderText = "Digite o documento";
            // Prefilled with the values passed in, so reopening the dialog lets the operator edit
            // what was entered before.
            _txtDoc.Text = docAtual;
            var lb2 = new Label { Text = "Nome (opcional)", AutoSize = true, Location = new Point(20, 134), Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub };
            _txtNome.SetBounds(20, 154, 400, 40);
            _txtNome.Text = nomeAtual;
            Controls.Add(lb1); Controls.Add(_txtDoc); Controls.Add(lb2); Controls.Add(_txtNome);

            var btnOk = UiTheme.BotaoPrimario("Confirmar"); btnOk.MinimumSize = new Size(0, 0); btnOk.SetBounds(300, 208, 120, 36);
            var btnSem = UiTheme.BotaoSecundario("Sem documento"); btnSem.MinimumSize = new Size(0, 0); btnSem.SetBounds(150, 208, 140, 36);
            var btnCancel = UiTheme.BotaoSecundario("Cancelar"); btnCancel.MinimumSize = new Size(0, 0); btnCancel.SetBounds(20, 208, 120, 36);
            btnOk.Click += (_, _) => Confirmar();
            btnSem.Click += (_, _) => { Doc = ""; Nome = ""; DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnOk); Controls.Add(btnSem); Controls.Add(btnCancel);
            AcceptButton = btnOk; CancelButton = btnCancel;
            Shown += (_, _) => _txtDoc.Campo.Focus();
        }

        private void Confirmar()
        {
            var doc = Formatadores.LimparDocumento(_txtDoc.Text);
            // An empty document counts as "no document", not an error: the dialog closes with OK
            // and clears both properties, the same as the Sem documento button.
            if (doc.Length == 0) { Doc = ""; Nome = ""; DialogResult = DialogResult.OK; Close(); return; }
            if (!DocValido(doc))
            {
                // On an invalid document the dialog stays open with the text untouched so the
                // operator can correct it.
                System.Media.SystemSounds.Beep.Play();
                MessageBox.Show(this, "CPF/CNPJ inválido. Confira o documento.", "CPF / CNPJ na nota", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Doc = doc;
            // The name is kept only together with a valid document; it is trimmed but not
            // validated.
            Nome = _txtNome.Text.Trim();
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>CPF ou CNPJ com dígito verificador conferido.</summary>
        private static bool DocValido(string doc)
        {
            // Length alone picks the rule: 14 characters go to the CNPJ check, 11 to the CPF
            // check, and any other length is rejected.
            if (doc.Length == 14) return Formatadores.CnpjValido(doc);
            if (doc.Length == 11) return CpfValido(doc);
            return false;
        }

        private static bool CpfValido(string cpf)
        {
            // Rejects non-digits and any sequence of a single repeated digit, such as 11111111111,
            // before the check-digit arithmetic runs.
            if (cpf.Length != 11 || !cpf.All(char.IsDigit) || cpf.Distinct().Count() == 1) return false;
            // Dígito 1: pesos 10..2 sobre os 9 primeiros.
            int Soma(int ate) { int s = 0; for (int i = 0; i < ate; i++) s += (cpf[i] - '0') * (ate + 1 - i); return s; }
            // Soma(ate) weighs the first ate digits from ate+1 down to 2. A remainder below 2
            // gives 0, otherwise the digit is 11 minus the remainder. For 111444777: Soma(9)=162,
            // 162 % 11 = 8, so d1 = 3.
            int d1 = Soma(9) % 11; d1 = d1 < 2 ? 0 : 11 - d1;
            // Soma(10) uses weights 11..2 and includes the first check digit. Continuing with 3 as
            // the 10th digit: Soma(10)=204, 204 % 11 = 6, so d2 = 5, and 11144477735 is accepted.
            int d2 = Soma(10) % 11; d2 = d2 < 2 ? 0 : 11 - d2;
            return cpf[9] - '0' == d1 && cpf[10] - '0' == d2;
        }
    }
}
