/*
 * Two modal WinForms dialogs for the finance screens, both built from UiTheme helpers and both
 * formatting money with the pt-BR culture. GerarFolhaDialog shows a title and an amount and lets
 * the user pick a due date, which starts at today. Clicking Gerar stores that date as text in
 * Vencimento and closes with OK, so the caller reads Vencimento after ShowDialog returns OK.
 * ProducaoLancamentosDialog lists one collaborator's production entries in a read-only grid. Its
 * footer shows how many entries there are and the sum of their totals.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro
{
    /// <summary>
    /// Modal: gerar o pagamento de uma folha — mostra o valor e informa o vencimento do título a pagar.
    /// </summary>
    public sealed class GerarFolhaDialog : Form
    {
        /// <summary>
        /// The pt-BR culture makes N2 use dots for thousands and a comma for decimals, so 1234.5
        /// becomes "1.234,50".
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
        private readonly DateTimePicker _dtVenc = new() { Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 11F) };

        /// <summary>
        /// This stays empty until Gerar is clicked, so it is still "" after Cancelar or closing the
        /// window; callers should check for DialogResult.OK before using it.
        /// </summary>
        public string Vencimento { get; private set; } = "";

        public GerarFolhaDialog(string titulo, decimal valor)
        {
            Text = "Gerar pagamento"; AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(470, 300); BackColor = UiTheme.Fundo; Font = UiTheme.Base;

            // This is the width of the full-width labels: 470 - 56 = 414. With X = 28, that leaves
            // a 28 px margin on each side.
            int w = ClientSize.Width - 56;

            var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
            conteudo.Controls.Add(new Label
            {
                Text = "💵  Gerar pagamento", AutoSize = false, Location = new Point(28, 24), Size = new Size(w, 28),
                Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold), ForeColor = UiTheme.Texto
            });
            conteudo.Controls.Add(new Label
            {
                Text = titulo, AutoSize = false, Location = new Point(28, 58), Size = new Size(w, 22),
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold), ForeColor = UiTheme.Acento, AutoEllipsis = true
            });
            conteudo.Controls.Add(new Label { Text = "Valor a pagar", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new Point(28, 98) });
            conteudo.Controls.Add(new Label { Text = $"R$ {valor.ToString("N2", PtBr)}", AutoSize = true, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = UiTheme.Verde, Location = new Point(28, 116) });
            conteudo.Controls.Add(new Label { Text = "Vencimento do título a pagar", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new Point(28, 166) });
            // The picker starts at today's date without a time, so the date returned is today
            // unless the user changes it.
            _dtVenc.Value = DateTime.Today; _dtVenc.SetBounds(28, 188, 190, 30);
            conteudo.Controls.Add(_dtVenc);
            Controls.Add(conteudo);

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnGerar = UiTheme.BotaoPrimario("Gerar", UiTheme.Acento);
            var btnCancel = UiTheme.BotaoSecundario("Cancelar");
            // The custom pattern is applied with the current culture, so "/" becomes that
            // culture's date separator. Setting DialogResult before Close is what tells the caller
            // the dialog ended with OK.
            btnGerar.Click += (_, _) => { Vencimento = _dtVenc.Value.ToString("dd/MM/yyyy"); DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            rodape.Controls.Add(UiTheme.BarraDireita(btnGerar, btnCancel));
            Controls.Add(rodape);

            // Enter runs Gerar and Esc runs Cancelar, through the same handlers as the mouse
            // clicks.
            AcceptButton = btnGerar; CancelButton = btnCancel;
        }
    }

    /// <summary>Modal: lançamentos de produção de um colaborador no período (somente leitura).</summary>
    public sealed class ProducaoLancamentosDialog : Form
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        public ProducaoLancamentosDialog(string colaborador, IReadOnlyList<ProducaoColaborador> lancs)
        {
            Text = "Lançamentos de produção"; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(700, 480); BackColor = UiTheme.Fundo; Font = UiTheme.Base;
            // The window icon is set only when IconeApp returns one; otherwise the form keeps its
            // default icon settings.
            var ico = UiTheme.IconeApp(); if (ico != null) { Icon = ico; ShowIcon = true; }

            // Cabeçalho com emoji e título.
            var cab = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(20, 12, 20, 0) };
            cab.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🧩", "Produção · " + colaborador));

            var wrap = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 4, 20, 6) };
            var grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstilizarGrade(grid);
            // The FillWeight values 20+40+13+12+15 add up to 100, so each one is the column's
            // percentage of the grid width.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", FillWeight = 20, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Produto", FillWeight = 40, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qtd", HeaderText = "Qtd", FillWeight = 13, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "R$/un", FillWeight = 12, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", FillWeight = 15, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            // Each entry becomes one row. Data goes in unchanged, Quantidade has no decimals (N0),
            // and the unit price and total get two decimals (N2) with an "R$ " prefix.
            foreach (var l in lancs)
                grid.Rows.Add(l.Data, l.ProdutoNome, l.Quantidade.ToString("N0", PtBr), "R$ " + l.ValorUnit.ToString("N2", PtBr), "R$ " + l.ValorTotal.ToString("N2", PtBr));
            wrap.Controls.Add(grid);

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var lblTotal = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(20, 20) };
            // The count and the sum cover the whole list passed in. An empty list gives "0
            // lançamento(s) · Total: R$ 0,00".
            lblTotal.Text = $"{lancs.Count} lançamento(s)    ·    Total: R$ {lancs.Sum(l => l.ValorTotal).ToString("N2", PtBr)}";
            var btnFechar = UiTheme.BotaoSecundario("Fechar");
            btnFechar.Click += (_, _) => Close();
            rodape.Controls.Add(UiTheme.BarraDireita(btnFechar));
            rodape.Controls.Add(lblTotal);
            Controls.Add(wrap);
            Controls.Add(cab);
            Controls.Add(rodape);

            // Fechar serves as both the accept and the cancel button, so Enter and Esc both close
            // this read-only dialog.
            CancelButton = btnFechar; AcceptButton = btnFechar;
            UiTheme.Blindar(this);
        }
    }
}
