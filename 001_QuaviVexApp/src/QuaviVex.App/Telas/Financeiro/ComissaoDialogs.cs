/*
 * A modal dialog that lists, read-only, the sales behind one seller's commission. It has a header
 * with the seller's name, a grid with one row per sale and a footer with the sale count and summed
 * base. The base of each sale is product value minus discount, computed the same way in the rows
 * and the footer. Closing is the only action.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Vendas que compõem a comissão de um vendedor no período, venda a venda
/// (Base = valor dos produtos − desconto).
/// </summary>
public sealed class ComissaoVendasDialog : Form
{
    /// <summary>
    /// Cached culture so amounts always use pt-BR separators, whatever the machine's culture; for
    /// example 1234.5 formats as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// An empty list gives an empty grid and a footer reading "0 venda(s)" with base R$ 0,00, since
    /// Sum over no items returns 0.
    /// </summary>
    public ComissaoVendasDialog(string vendedor, IReadOnlyList<Venda> vendas)
    {
        Text = "Vendas do período";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(680, 480);
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        if (UiTheme.IconeApp() is { } icone) { Icon = icone; ShowIcon = true; }

        var cabeca = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(20, 12, 20, 0) };
        cabeca.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🧾", "Vendas · " + vendedor));

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 4, 20, 6) };
        var grade = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(grade);
        grade.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grade.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Nº", FillWeight = 10, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", FillWeight = 16, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", FillWeight = 40, ReadOnly = true });
        grade.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Base", HeaderText = "Base (mercadoria)", FillWeight = 17, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        grade.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Total", HeaderText = "Total", FillWeight = 17, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        // Each row's base is computed here, not read from the sale; for example ValorProdutos 500
        // and DescontoValor 50 show as "R$ 450,00", while ValorTotal is shown unchanged.
        foreach (var v in vendas)
            grade.Rows.Add(v.Numero, v.Data, v.ClienteNome,
                "R$ " + (v.ValorProdutos - v.DescontoValor).ToString("N2", PtBr),
                "R$ " + v.ValorTotal.ToString("N2", PtBr));
        corpo.Controls.Add(grade);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var resumo = new Label
        {
            AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(20, 20),
            Text = $"{vendas.Count} venda(s)    ·    Base total: R$ {vendas.Sum(v => v.ValorProdutos - v.DescontoValor).ToString("N2", PtBr)}",
        };
        var fechar = UiTheme.BotaoSecundario("Fechar");
        fechar.Click += (_, _) => Close();
        rodape.Controls.Add(UiTheme.BarraDireita(fechar));
        rodape.Controls.Add(resumo);

        // The body is added first so it is docked last and fills the space left after the header
        // and footer take theirs.
        Controls.Add(corpo); Controls.Add(cabeca); Controls.Add(rodape);
        // Setting both properties to the same button makes Esc and Enter each close the dialog.
        CancelButton = fechar; AcceptButton = fechar;
        UiTheme.Blindar(this);
    }
}
