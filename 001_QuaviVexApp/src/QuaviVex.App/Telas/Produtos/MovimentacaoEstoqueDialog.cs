/*
 * Records a manual stock movement (entry, exit or adjustment to a new balance) for a product or
 * one of its variations. The dialog reads the type, the quantity or new balance, the unit cost and
 * the reason. It then calls the static Movimentar, which validates the values, writes through
 * MovimentacaoEstoqueRepositorio and returns the balance read afterwards. That balance becomes
 * NovoSaldo. Combo item indexes and the Tipos array share order, so index 0, 1 and 2 map to E, S
 * and A.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Movimentação manual de estoque (Entrada, Saída ou Ajuste) de um produto ou de uma variação da grade.</summary>
public sealed class MovimentacaoEstoqueDialog : CartaoForm
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Must stay in the same order as the type combo items, because the selected index is used
    /// directly as an index into this array.
    /// </summary>
    private static readonly string[] Tipos = { "E", "S", "A" };
    /// <summary>
    /// A variacaoId of 0 targets the product itself. Movimentar uses the variation methods only
    /// when it is greater than 0.
    /// </summary>
    private readonly int _produtoId, _variacaoId;
    private readonly ComboBox _cboTipo = UiTheme.Combo();
    private readonly Label _lblQtd = UiTheme.RotuloCampo("Quantidade");
    private readonly CaixaArredondada _txtQtd = new(), _txtCusto = new(), _txtMotivo = new();

    /// <summary>Saldo do produto (ou da variação) depois da movimentação.</summary>
    public decimal NovoSaldo { get; private set; }

    public MovimentacaoEstoqueDialog(int produtoId, string nome, decimal saldoAtual, string unidade, string tipoInicial, int variacaoId = 0)
        : base("Movimentar estoque", 560, 400, 460, 360)
    {
        // NovoSaldo starts at the current balance, so a cancelled dialog reports it unchanged.
        _produtoId = produtoId; _variacaoId = variacaoId; NovoSaldo = saldoAtual;
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        corpo.Controls.Add(new Label { Text = $"{nome}\nSaldo atual: {saldoAtual.ToString("N2", PtBr)} {unidade}", AutoSize = true, Location = new Point(22, 10), ForeColor = UiTheme.Sub });
        var lblTipo = UiTheme.RotuloCampo("Tipo"); lblTipo.Location = new Point(22, 56);
        _cboTipo.Items.AddRange(new object[] { "Entrada", "Saída", "Ajuste (novo saldo)" });
        _cboTipo.SetBounds(22, 78, 220, 36);
        // Example: "s" becomes "S", which gives index 1 (Saída). A null or unknown type gives
        // IndexOf -1, which Math.Max turns into 0 (Entrada).
        _cboTipo.SelectedIndex = Math.Max(0, Array.IndexOf(Tipos, (tipoInicial ?? "E").ToUpperInvariant()));
        _lblQtd.Location = new Point(258, 56); _txtQtd.SetBounds(258, 76, 140, 36);
        var lblCusto = UiTheme.RotuloCampo("Custo unitário"); lblCusto.Location = new Point(414, 56); _txtCusto.SetBounds(414, 76, 120, 36);
        var lblMotivo = UiTheme.RotuloCampo("Motivo"); lblMotivo.Location = new Point(22, 124); _txtMotivo.SetBounds(22, 144, 512, 36);
        // Cost only applies to entries. For an adjustment the typed number is the target balance,
        // so the label changes.
        _cboTipo.SelectedIndexChanged += (_, _) => { _txtCusto.Enabled = _cboTipo.SelectedIndex == 0; _lblQtd.Text = _cboTipo.SelectedIndex == 2 ? "Novo saldo" : "Quantidade"; };
        // Applies the same state once for the initial selection, which was set before this handler
        // was attached.
        _txtCusto.Enabled = _cboTipo.SelectedIndex == 0; _lblQtd.Text = _cboTipo.SelectedIndex == 2 ? "Novo saldo" : "Quantidade";
        corpo.Controls.AddRange(new Control[] { lblTipo, _cboTipo, _lblQtd, _txtQtd, lblCusto, _txtCusto, lblMotivo, _txtMotivo });

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bOk = UiTheme.BotaoPrimario("Confirmar");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar");
        bOk.Click += (_, _) => Confirmar();
        bCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        barra.Controls.Add(UiTheme.BarraDireita(bOk, bCancelar));
        Controls.Add(corpo); Controls.Add(Cabecalho); Controls.Add(barra);
        AcceptButton = bOk; CancelButton = bCancelar;
    }

    private void Confirmar()
    {
        // Parsed in pt-BR, e.g. "1.234,5" → 1234.5.
        if (!decimal.TryParse(_txtQtd.Text.Trim(), NumberStyles.Number, PtBr, out var qtd))
        { MessageBox.Show(this, "Informe a quantidade.", "Estoque", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // An unreadable or empty cost leaves 0. The cost is only passed on for entries.
        decimal.TryParse(_txtCusto.Text.Trim(), NumberStyles.Number, PtBr, out var custo);
        // Only the InvalidOperationException raised by the validation in Movimentar is shown here.
        // The dialog stays open for a new attempt.
        try { NovoSaldo = Movimentar(_produtoId, _variacaoId, Tipos[_cboTipo.SelectedIndex], qtd, custo, _txtMotivo.Text.Trim()); }
        catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Estoque", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        DialogResult = DialogResult.OK; Close();
    }

    /// <summary>Grava a movimentação (E/S: quantidade; A: novo saldo) e devolve o saldo resultante.</summary>
    public static decimal Movimentar(int produtoId, int variacaoId, string tipo, decimal quantidade, decimal custo, string motivo)
    {
        // An adjustment may set the balance to zero. Entries and exits need a quantity above zero.
        if (tipo == "A" ? quantidade < 0 : quantidade <= 0)
            throw new InvalidOperationException(tipo == "A" ? "O novo saldo não pode ser negativo." : "Informe uma quantidade maior que zero.");
        // An empty reason gets a default text for its type.
        if (motivo.Length == 0) motivo = tipo == "E" ? "Entrada manual" : tipo == "S" ? "Saída manual" : "Ajuste manual";
        if (variacaoId > 0)
        {
            if (tipo == "E") MovimentacaoEstoqueRepositorio.EntradaVariacao(produtoId, variacaoId, quantidade, motivo, custo);
            else if (tipo == "S") MovimentacaoEstoqueRepositorio.SaidaVariacao(produtoId, variacaoId, quantidade, motivo);
            else MovimentacaoEstoqueRepositorio.AjustarVariacao(produtoId, variacaoId, quantidade, motivo);
            // Returns the balance read after the write, not one computed here.
            return MovimentacaoEstoqueRepositorio.SaldoAtualVariacao(variacaoId);
        }
        if (tipo == "E") MovimentacaoEstoqueRepositorio.Entrada(produtoId, quantidade, motivo, custo);
        else if (tipo == "S") MovimentacaoEstoqueRepositorio.Saida(produtoId, quantidade, motivo);
        else MovimentacaoEstoqueRepositorio.Ajustar(produtoId, quantidade, motivo);
        return MovimentacaoEstoqueRepositorio.SaldoAtual(produtoId);
    }
}
