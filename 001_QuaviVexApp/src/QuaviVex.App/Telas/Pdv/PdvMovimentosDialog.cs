/*
 * Builds a read-only dialog listing the cash withdrawals (sangrias) and top-ups (suprimentos) of
 * one till session, read once in the constructor from CaixaSessaoRepositorio. The same loop that
 * fills the grid also sums each kind. A bottom bar shows both totals, or only a notice when the
 * user lacks the PDV "Visualizar Totais" permission, plus a Fechar button.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Pdv;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Sangrias e suprimentos da sessão do caixa.</summary>
public sealed class PdvMovimentosDialog : Form
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public PdvMovimentosDialog(int sessaoId)
    {
        Text = "Sangrias e Suprimentos"; AutoScaleMode = AutoScaleMode.Dpi; BackColor = UiTheme.Fundo;
        Font = UiTheme.Base; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        var ico = UiTheme.IconeApp(); if (ico != null) { Icon = ico; ShowIcon = true; }
        MinimizeBox = MaximizeBox = false; ClientSize = new Size(660, 524);

        var grade = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(grade);
        grade.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Data", FillWeight = 24, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo", FillWeight = 18, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Espécie", FillWeight = 20, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valor", FillWeight = 16, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Observação", FillWeight = 42, ReadOnly = true });
        // Only movements whose Origem is exactly "SANGRIA" or "SUPRIMENTO" are kept. Any other
        // origin in the session is left out of both the grid and the totals.
        var movs = CaixaSessaoRepositorio.Movimentos(sessaoId)
            .Where(m => m.Origem is "SANGRIA" or "SUPRIMENTO").ToList();
        decimal suprTot = 0, sangTot = 0;
        foreach (MovimentoCaixa m in movs)
        {
            // After the filter, every row that is not a SUPRIMENTO is a SANGRIA, so it is added to
            // sangTot.
            bool entrada = m.Origem == "SUPRIMENTO";
            if (entrada) suprTot += m.Valor; else sangTot += m.Valor;
            int r = grade.Rows.Add(m.Data, entrada ? "Suprimento" : "Sangria", m.Especie,
                (entrada ? "+ R$ " : "− R$ ") + m.Valor.ToString("N2", PtBr), m.Descricao);
            // Column 3 is Valor: green for a top-up, red for a withdrawal, matching the + or −
            // sign in the text.
            grade.Rows[r].Cells[3].Style.ForeColor = entrada ? UiTheme.Verde : UiTheme.Vermelho;
        }

        var pn = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.White };
        pn.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        // The totals are always computed, but they only appear when the permission check passes.
        pn.Controls.Add(new Label
        {
            Text = Permissoes.Pdv("Visualizar Totais")
                ? $"Suprimentos: R$ {suprTot.ToString("N2", PtBr)}    ·    Sangrias: R$ {sangTot.ToString("N2", PtBr)}"
                : "Totais ocultos (sem permissão para visualizar)",
            AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(16, 18)
        });
        var fechar = UiTheme.BotaoSecundario("Fechar"); fechar.Click += (_, _) => Close();
        pn.Controls.Add(UiTheme.BarraDireita(fechar));

        var conteudo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 4), BackColor = UiTheme.Fundo };
        conteudo.Controls.Add(grade);
        Controls.Add(conteudo);
        // Docking runs from the last-added control back to the first, so pn takes the bottom strip
        // before conteudo fills what is left.
        Controls.Add(pn);
        // Escape triggers the same Close as clicking Fechar.
        CancelButton = fechar;
        PdvModal.Cabecalho(this, "Sangrias e Suprimentos", "💵", UiTheme.Primaria);
    }
}
