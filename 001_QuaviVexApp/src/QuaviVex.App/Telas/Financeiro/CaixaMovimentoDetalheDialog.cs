/*
 * Shows a read-only breakdown of one cash movement. The constructor looks up the linked title when
 * TituloId is positive, and also the sale when that title's origin is one EhVenda accepts; these
 * two lookups decide which sections appear. A top panel lists the movement fields and, if a title
 * was found, its person, reference, due date and amounts, each row written by the local linha
 * helper. Below it sits either a grid of the sale's items or a note saying why there is none, then
 * a footer with one close button.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Detalhe de um movimento do Caixa: data, tipo, espécie/origem de inclusão (venda/recebimento),
/// valor e — para um recebimento de duplicata — o título de origem (cliente, vencimento, valor) e os itens da venda.</summary>
public sealed class CaixaMovimentoDetalheDialog : Form
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public CaixaMovimentoDetalheDialog(MovimentoCaixa mov)
    {
        Text = "Detalhe do movimento de caixa";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        if (UiTheme.IconeApp() is { } ic) { Icon = ic; ShowIcon = true; }
        ClientSize = new Size(600, 640);

        // No lookup for TituloId 0 or below; titulo then stays null and the movement is shown as
        // standalone.
        var titulo = mov.TituloId > 0 ? TituloRepositorio.Obter(mov.TituloId) : null;
        Venda? venda = null;
        if (titulo is not null && titulo.OrigemId > 0 && EhVenda(titulo.OrigemTipo))
            venda = VendaRepositorio.Obter(titulo.OrigemId);

        // Case-insensitive match; a null or any other Tipo is shown as "Saída" in red.
        bool entrada = mov.Tipo?.ToUpperInvariant() == "ENTRADA";

        var info = new Panel { Dock = DockStyle.Top, BackColor = UiTheme.Fundo, Padding = new Padding(20, 14, 20, 6) };
        int y = 14;
        // Writes a caption at x 0 and its value at x 190 on the current y, then moves y down by
        // 26. Because it captures y, the order of calls sets the order of the rows.
        void linha(string rotulo, string valor, Color? cor = null, bool forte = false)
        {
            info.Controls.Add(new Label { Text = rotulo, AutoSize = true, Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub, Location = new Point(0, y) });
            info.Controls.Add(new Label
            {
                Text = valor,
                AutoSize = true,
                Font = forte ? new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold) : UiTheme.Base,
                ForeColor = cor ?? UiTheme.Texto,
                Location = new Point(190, y),
            });
            y += 26;
        }

        linha("Data", mov.Data);
        linha("Tipo", entrada ? "Entrada" : "Saída", entrada ? UiTheme.Verde : UiTheme.Vermelho, forte: true);
        linha("Origem", CaixaView.RotuloOrigem(mov.Origem));
        linha("Espécie", string.IsNullOrWhiteSpace(mov.Especie) ? "—" : mov.Especie);
        // The minus sign is prefixed only for display; Valor is formatted as stored.
        linha("Valor", (entrada ? "R$ " : "– R$ ") + mov.Valor.ToString("N2", PtBr), entrada ? UiTheme.Verde : UiTheme.Vermelho, forte: true);
        linha("Descrição", mov.Descricao);

        if (titulo is not null)
        {
            y += 6;
            info.Controls.Add(new Label { Text = "Título que originou o recebimento", AutoSize = true, Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), ForeColor = UiTheme.Primaria, Location = new Point(0, y) });
            y += 26;
            linha("Cliente / Pessoa", string.IsNullOrWhiteSpace(titulo.PessoaNome) ? "—" : titulo.PessoaNome);
            // With a sale found, the reference names the sale kind and its number; otherwise it
            // falls back to the title type.
            var doc = venda is not null ? $"{TipoVenda.Singular(titulo.OrigemTipo)} nº {venda.Numero}" : TipoTitulo.Singular(titulo.Tipo);
            linha("Referente a", $"{doc}   ·   parcela {titulo.Parcela}");
            linha("Vencimento", string.IsNullOrWhiteSpace(titulo.Vencimento) ? "—" : titulo.Vencimento);
            string ajuste = "";
            // Adjustments appear only when positive, e.g. a Desconto of 5 appends "   (desc. R$
            // 5,00)".
            if (titulo.Desconto > 0) ajuste += $"   (desc. R$ {titulo.Desconto.ToString("N2", PtBr)})";
            if (titulo.Acrescimo > 0) ajuste += $"   (juros/multa R$ {titulo.Acrescimo.ToString("N2", PtBr)})";
            linha("Valor do título", $"R$ {titulo.Valor.ToString("N2", PtBr)}   ·   pago R$ {titulo.ValorPago.ToString("N2", PtBr)}{ajuste}");
        }
        // The panel is docked to the top without auto-sizing, so its height comes from y. Six rows
        // give 14 + 6×26 = 170 and a height of 182; with a title, 6 + 26 + 4×26 more gives y 306
        // and a height of 318.
        info.Height = y + 12;

        Panel host;

        if (venda is not null)
        {
            // Keeps only items whose TipoItem is "P"; all others are left out of the grid.
            var itens = VendaRepositorio.Itens(venda.Id).Where(i => i.TipoItem == "P").ToList();
            host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 4, 20, 8), BackColor = UiTheme.Fundo };
            var lblItens = new Label { Dock = DockStyle.Top, Height = 24, Text = "Itens da venda", Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), ForeColor = UiTheme.Texto };
            var grade = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstilizarGrade(grade);
            grade.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grade.ReadOnly = true;
            grade.AllowUserToAddRows = false;
            grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 50 });
            grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qtd", FillWeight = 14 });
            grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unit", FillWeight = 18 });
            grade.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", FillWeight = 18 });
            // Quantity uses "0.##", so 3 shows as "3" and 2.5 as "2,5".
            foreach (var it in itens)
                grade.Rows.Add(it.Descricao, it.Quantidade.ToString("0.##", PtBr),
                               it.ValorUnitario.ToString("N2", PtBr), it.ValorTotal.ToString("N2", PtBr));
            host.Controls.Add(grade);
            // Added after the fill grid so the label docks to the top first and the grid takes the
            // remaining space.
            host.Controls.Add(lblItens);
        }
        else
        {
            host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 8), BackColor = UiTheme.Fundo };
            host.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                ForeColor = UiTheme.Sub,
                Font = UiTheme.Base,
                Text = titulo is null
                    ? "Movimento avulso (sem título vinculado)."
                    : "Recebimento de título sem venda vinculada (lançamento manual / avulso).",
            });
        }

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnFechar = UiTheme.BotaoPrimario("Fechar");
        btnFechar.Click += (_, _) => Close();
        rodape.Controls.Add(UiTheme.BarraDireita(btnFechar));

        // The fill panel is added first and the footer last. Docking starts from the last-added
        // control, so the footer and then the info panel take their strips before host fills what
        // is left.
        Controls.Add(host);
        Controls.Add(info);
        Controls.Add(rodape);
        // Enter and Esc both close the dialog through the same button.
        CancelButton = btnFechar;
        AcceptButton = btnFechar;
    }

    /// <summary>
    /// Exact, case-sensitive match on origin codes; any other value, null included, returns false,
    /// so no sale is loaded.
    /// </summary>
    private static bool EhVenda(string origemTipo) => origemTipo is
        "FATURAMENTO" or "PDV" or "PEDIDO" or "PRE_VENDA" or "ORCAMENTO" or "NOTA_SERVICO" or "ORDEM_SERVICO";
}
