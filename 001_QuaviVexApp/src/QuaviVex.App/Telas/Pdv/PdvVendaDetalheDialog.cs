/*
 * Builds a read-only modal dialog for one sale, with a header of sale data, a grid of product
 * items, a footer with payments and the total, and action buttons. Items and payments are read
 * once from VendaRepositorio when the dialog is built. The payment list feeds both the footer text
 * and the receipt preview. Whether a note with model "55" is passed decides the print button:
 * DANFE for model 55, otherwise the receipt, built from the note or from the sale alone.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using VendaModel = QuaviVex.Core.Models.Venda;

namespace QuaviVex.App.Telas.Pdv;

public sealed class PdvVendaDetalheDialog : Form
{
    /// <summary>
    /// Shared pt-BR culture so every number uses comma decimals and dot grouping, e.g. 1234.5 with
    /// "N2" becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public PdvVendaDetalheDialog(VendaModel venda, NotaFiscal? nota = null)
    {
        Text = $"Venda Nº {venda.Numero}";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        Icon? icon = UiTheme.IconeApp();
        if (icon != null) { Icon = icon; ShowIcon = true; }

        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(620, 560);

        // Itens da venda (só produtos)
        var itens = VendaRepositorio.Itens(venda.Id).Where(i => i.TipoItem == "P").ToList();
        // Loaded once here so the footer text and the receipt button's click handler use the same
        // payment list.
        var pagamentos = VendaRepositorio.Pagamentos(venda.Id);

        // ── Topo ──
        var topo = new Panel
        {
            Dock = DockStyle.Top, Height = 84, BackColor = UiTheme.Fundo,
            Padding = new Padding(18, 10, 18, 6)
        };
        // The seller segment is left out when the name is null, empty or whitespace, so the second
        // line then shows only the customer.
        topo.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, AutoSize = false, Font = UiTheme.Base, ForeColor = UiTheme.Texto,
            Text = $"Número: {venda.Numero}      Data: {venda.Data}\n" +
                   $"Cliente: {venda.ClienteNome}" +
                   (string.IsNullOrWhiteSpace(venda.VendedorNome) ? "" : $"      Vendedor: {venda.VendedorNome}") +
                   $"\nSituação: {venda.Status}"
        });

        // ── Grade de itens ──
        var grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(grid);
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 50, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qtd", FillWeight = 14, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unit", FillWeight = 18, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", FillWeight = 18, ReadOnly = true });
        // Quantity uses "0.##", which drops trailing zeros: 2.50 shows as "2,5" and 3 as "3";
        // money columns always keep two decimals.
        foreach (var i in itens)
            grid.Rows.Add(i.Descricao, i.Quantidade.ToString("0.##", PtBr),
                i.ValorUnitario.ToString("N2", PtBr), i.ValorTotal.ToString("N2", PtBr));

        // ── Totais / pagamento ──
        var bot = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = UiTheme.Fundo, Padding = new Padding(18, 6, 18, 6) };
        // With no payments the join gives an empty string, which the label below shows as "-".
        string pag = string.Join("   ·   ", pagamentos.Select(p => $"{p.Meio}: R$ {p.Valor.ToString("N2", PtBr)}"));
        var lblPag = new Label
        {
            Dock = DockStyle.Top, Height = 40, AutoSize = false, ForeColor = UiTheme.Sub, Font = UiTheme.Base,
            Text = "Pagamento:  " + (pag.Length == 0 ? "-" : pag)
        };
        var lblTotal = new Label
        {
            Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = UiTheme.Verde,
            Text = "Total:  R$ " + venda.ValorTotal.ToString("N2", PtBr)
        };
        // Docking is laid out from the last-added control backwards, so lblPag, added after this
        // label, takes the top 40 pixels and the total fills what remains.
        bot.Controls.Add(lblTotal);
        bot.Controls.Add(lblPag);

        // ── Rodapé ──
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var fechar = UiTheme.BotaoSecundario("Fechar");
        fechar.Click += (_, _) => Close();
        // True only when a note is given and its model is exactly "55"; no note or any other model
        // counts as false.
        bool fiscal55 = nota != null && nota.Modelo == "55";
        var btnCupom = UiTheme.BotaoPrimario("Ver Cupom", UiTheme.Primaria);
        btnCupom.Size = new Size(150, 40);
        btnCupom.Visible = !fiscal55;
        btnCupom.Click += (_, _) =>
        {
            try
            {
                // A note prints its own receipt; without one, ImprimirDnf builds it from the sale
                // and its number. Both calls force a preview, and errors become a warning instead
                // of closing the dialog.
                if (nota != null) CupomNfcePrinter.Imprimir(nota, venda, pagamentos, 0m, forcarPreview: true);
                else CupomNfcePrinter.ImprimirDnf(venda, pagamentos, 0m, venda.Numero, forcarPreview: true);
            }
            catch (Exception ex) { MessageBox.Show(this, "Erro ao gerar o cupom:\n" + ex.Message, "PDV", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        var btnDanfe = UiTheme.BotaoPrimario("DANFE", UiTheme.Primaria);
        btnDanfe.Size = new Size(150, 40);
        btnDanfe.Visible = fiscal55;
        btnDanfe.Click += (_, _) =>
        {
            // The null check guards the call, though the button is only visible when fiscal55
            // already required a non-null note.
            try { if (nota != null) DanfePdf.GerarEAbrir(nota, venda); }
            catch (Exception ex) { MessageBox.Show(this, "Erro ao gerar a DANFE:\n" + ex.Message, "DANFE", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        // Both print buttons are always added; their Visible flags, set from fiscal55, leave
        // exactly one shown.
        rodape.Controls.Add(UiTheme.BarraDireita(fechar, btnCupom, btnDanfe));

        var meio = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 2, 18, 2), BackColor = UiTheme.Fundo };
        meio.Controls.Add(grid);

        // Added in reverse of docking order: topo, added last, claims the top first, then rodape
        // and bot stack at the bottom, and meio fills the rest.
        Controls.Add(meio);
        Controls.Add(bot);
        Controls.Add(rodape);
        Controls.Add(topo);
        // Escape triggers the Fechar button, which closes the dialog.
        CancelButton = fechar;
        PdvModal.Cabecalho(this, $"Venda Nº {venda.Numero}", "🧾", UiTheme.Primaria);
    }
}
