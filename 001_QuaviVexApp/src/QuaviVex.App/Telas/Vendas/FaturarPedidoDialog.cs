/*
 * Builds the payment schedule for an order being invoiced. Each grid row holds a payment method,
 * an optional due date and an amount as pt-BR text, and the caller reads Pagamentos after the
 * dialog returns OK. Amounts are read from the grid by Dec and totalled by Soma. AtualizarSoma
 * shows the gap to the order total after every cell edit, added or removed row and generated plan.
 * GerarParcelas replaces all rows with monthly boleto instalments, and Confirmar rebuilds
 * Pagamentos from the rows and closes only when their sum equals the total exactly.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>
/// Pagamentos do pedido no faturamento direto: linhas meio/vencimento/valor (sem vencimento = à vista),
/// com gerador de parcelas. Só confirma quando a soma bate com o total do pedido.
/// </summary>
public sealed class FaturarPedidoDialog : CartaoForm
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Set once in the constructor; it is the reference for the status label and for the final
    /// check.
    /// </summary>
    private readonly decimal _total;
    private readonly DataGridView _grid = new();
    private readonly CaixaArredondada _txtParc = new(), _txtVenc = new();
    private readonly Label _lblSoma = new() { AutoSize = true, Font = UiTheme.Negrito };

    /// <summary>
    /// Rebuilt on every Confirmar attempt, so read it only after the dialog returned OK.
    /// </summary>
    public List<VendaPagamento> Pagamentos { get; } = new();

    public FaturarPedidoDialog(decimal total) : base("Faturar pedido", 640, 500, 560, 440)
    {
        _total = total;
        var topo = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = UiTheme.Fundo };
        topo.Controls.Add(new Label { Text = "Total do pedido: R$ " + total.ToString("N2", PtBr), AutoSize = true, Font = UiTheme.Negrito, Location = new Point(24, 10) });
        _lblSoma.Location = new Point(300, 10);
        var btnLinha = UiTheme.BotaoSecundario("+ Linha"); btnLinha.SetBounds(24, 48, 96, 38);
        var btnRemover = UiTheme.BotaoSecundario("Remover"); btnRemover.SetBounds(128, 48, 104, 38);
        _txtParc.SetBounds(248, 48, 70, 38); _txtParc.Text = "1";
        _txtVenc.SetBounds(326, 48, 120, 38); _txtVenc.Text = DateTime.Today.AddDays(30).ToString("dd/MM/yyyy");
        var btnGerar = UiTheme.BotaoSecundario("Gerar parcelas"); btnGerar.SetBounds(454, 48, 150, 38);
        topo.Controls.AddRange(new Control[] { _lblSoma, btnLinha, btnRemover, _txtParc, _txtVenc, btnGerar,
            new Label { Text = "Nº parc.", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(248, 32) },
            new Label { Text = "1º vencimento", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(326, 32) } });
        // The new row is pre-filled with the amount still missing, never below zero: with a total
        // of 100 and rows summing 70 it gets "30,00", and with rows already over the total it gets
        // "0,00".
        btnLinha.Click += (_, _) => { _grid.Rows.Add("Dinheiro", "", Math.Max(0, _total - Soma()).ToString("N2", PtBr)); AtualizarSoma(); };
        // Does nothing when there is no current row.
        btnRemover.Click += (_, _) => { if (_grid.CurrentRow is { IsNewRow: false } r) _grid.Rows.Remove(r); AtualizarSoma(); };
        btnGerar.Click += (_, _) => GerarParcelas();

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // EditOnEnter opens the cell editor as soon as a cell gets focus, so a single click edits
        // an amount or opens the method combo.
        _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // Cancelling DataError suppresses the grid's default error dialog when a cell value does
        // not fit its column, such as combo text that is not in the list.
        _grid.DataError += (_, e) => e.Cancel = true;
        var colMeio = new DataGridViewComboBoxColumn { Name = "Meio", HeaderText = "Meio", FillWeight = 36, FlatStyle = FlatStyle.Flat };
        colMeio.Items.AddRange(MeioPagamentoNfe.Rotulos.Cast<object>().ToArray());
        _grid.Columns.Add(colMeio);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Vencimento", HeaderText = "Vencimento (dd/MM/aaaa)", FillWeight = 32 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valor", HeaderText = "Valor (R$)", FillWeight = 32,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.CellEndEdit += (_, _) => AtualizarSoma();
        // Starts with one cash row for the whole total, so the simplest case can be confirmed at
        // once.
        _grid.Rows.Add("Dinheiro", "", total.ToString("N2", PtBr));
        corpo.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        var ok = UiTheme.BotaoPrimario("Faturar", UiTheme.Acento);
        var cancelar = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) => Confirmar();
        cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
        Controls.Add(corpo); Controls.Add(rodape); Controls.Add(topo); Controls.Add(Cabecalho);
        CancelButton = cancelar;
        // Sets the status label for the first row before the dialog is shown.
        AtualizarSoma();
    }

    /// <summary>
    /// Removes "R$" and parses with pt-BR rules. A null, empty or unparseable cell counts as 0.
    /// </summary>
    private static decimal Dec(object? v)
        => decimal.TryParse(v?.ToString()?.Replace("R$", "").Trim(), NumberStyles.Any, PtBr, out var d) ? d : 0;

    /// <summary>
    /// Adds every row, including blank or zero rows. Negative amounts lower the sum.
    /// </summary>
    private decimal Soma() => _grid.Rows.Cast<DataGridViewRow>().Sum(r => Dec(r.Cells["Valor"].Value));

    private void AtualizarSoma()
    {
        var dif = _total - Soma();
        // A positive difference shows "Falta" and a negative one "Sobra", with the absolute value:
        // a total of 100 and rows summing 120 give "Sobra: R$ 20,00".
        _lblSoma.Text = dif == 0 ? "✔ Pagamentos conferem" : (dif > 0 ? "Falta" : "Sobra") + ": R$ " + Math.Abs(dif).ToString("N2", PtBr);
        _lblSoma.ForeColor = dif == 0 ? UiTheme.Verde : UiTheme.Vermelho;
    }

    private void GerarParcelas()
    {
        // Non-numeric text and counts below 1 both give a single instalment.
        int n = int.TryParse(_txtParc.Text.Trim(), out var q) ? Math.Max(1, q) : 1;
        // An invalid date falls back to today plus 30 days, the same default the field starts
        // with.
        if (!DateTime.TryParseExact(_txtVenc.Text.Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var venc))
            venc = DateTime.Today.AddDays(30);
        // Example: a total of 100 in 3 instalments gives a parcela of 33,33.
        decimal parcela = Math.Round(_total / n, 2), acum = 0;
        _grid.EndEdit(); _grid.CurrentCell = null;   // a célula em edição não sobrescreve as linhas novas
        _grid.Rows.Clear();
        for (int i = 0; i < n; i++)
        {
            // The last row absorbs the rounding: acum is still 66,66 when it is computed, so it
            // gets 100 − 66,66 = 33,34.
            var v = i == n - 1 ? _total - acum : parcela;
            acum += parcela;
            // Due dates advance one month per instalment from the first date. AddMonths moves a
            // day that a month lacks to that month's last day, so 31/01 becomes 28/02 or 29/02.
            _grid.Rows.Add("Boleto", venc.AddMonths(i).ToString("dd/MM/yyyy"), v.ToString("N2", PtBr));
        }
        _grid.RefreshEdit();   // a célula que o grid pôs em edição ao incluir as linhas mostra (e grava) o meio dela
        AtualizarSoma();
    }

    private void Confirmar()
    {
        // Commits the value still being typed, so it is read below.
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        Pagamentos.Clear();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            var valor = Dec(r.Cells["Valor"].Value);
            var venc = r.Cells["Vencimento"].Value?.ToString()?.Trim() ?? "";
            // Rows of zero or less are skipped before the method and date checks, so blank rows
            // cause no warning.
            if (valor <= 0) continue;
            var meio = r.Cells["Meio"].Value?.ToString() ?? "";
            if (meio.Length == 0) { AvisoDialog.Atencao(this, "Faturar pedido", "Escolha o meio de pagamento de cada linha."); return; }
            // An empty due date is accepted. Any other text must match dd/MM/yyyy exactly.
            if (venc.Length > 0 && !DateTime.TryParseExact(venc, "dd/MM/yyyy", PtBr, DateTimeStyles.None, out _))
            { AvisoDialog.Atencao(this, "Faturar pedido", "Vencimento inválido: " + venc + ". Use dd/MM/aaaa."); return; }
            // Ordem numbers only the rows that are kept, from 1 upward.
            Pagamentos.Add(new VendaPagamento { Ordem = Pagamentos.Count + 1, Meio = meio, Vencimento = venc, Valor = valor });
        }
        // The decimal comparison is exact, so a difference of one cent keeps the dialog open.
        if (Pagamentos.Sum(p => p.Valor) != _total)
        {
            AvisoDialog.Atencao(this, "Faturar pedido", "A soma dos pagamentos (R$ " + Pagamentos.Sum(p => p.Valor).ToString("N2", PtBr)
                + ") tem que ser igual ao total do pedido (R$ " + _total.ToString("N2", PtBr) + ").");
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
