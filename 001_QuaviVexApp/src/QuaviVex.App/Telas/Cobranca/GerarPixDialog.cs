/*
 * Modal form that collects the receiving account, a positive amount and a payer name for a new Pix
 * charge. Items are added to the account combo in list order, so its selected index maps straight
 * back into _contas. Confirmar validates the amount, sets Resultado and closes with OK. Cancelling
 * leaves Resultado null.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Cobranca;

/// <summary>Dialogo de "Gerar Pix": escolhe a conta (chave Pix), o valor e o pagador. Retorna os dados no submit.</summary>
public sealed class GerarPixDialog : Form
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly List<ContaBancaria> _contas;

    private readonly ComboArredondado _cboConta = new();
    private readonly CaixaArredondada _txtValor = new(false), _txtPagador = new(false);

    /// <summary>(conta, valor, pagador) preenchidos ao confirmar; null se cancelar.</summary>
    public (ContaBancaria conta, decimal valor, string pagador)? Resultado { get; private set; }

    public GerarPixDialog(List<ContaBancaria> contas)
    {
        _contas = contas;
        Text = "Gerar Pix";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        // The layout below uses fixed coordinates inside a scrolling panel. Fields 456 px wide
        // plus the 24 px left offset fit within the preferred width of 520.
        UiTheme.TornarResponsivo(this, preferido: 520, minW: 340, prefH: 460, minH: 320);

        var corpo = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(0, 18, 0, 8) };
        foreach (var c in contas) _cboConta.Items.Add(c.Rotulo);
        // This throws if the list is empty, so the caller must pass at least one account.
        _cboConta.SelectedIndex = 0;
        Campo(corpo, "Conta de recebimento (chave Pix)", _cboConta, 0, 6, 456);
        // Fields sit 64 px apart, which is the 18 px label offset plus the 40 px control height
        // plus a 6 px gap.
        Campo(corpo, "Valor (R$)", _txtValor, 0, 70, 200);
        _txtValor.Text = "0,00";
        Campo(corpo, "Pagador (nome do cliente)", _txtPagador, 0, 134, 456);
        Controls.Add(corpo);

        var acoes = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        acoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bOk = UiTheme.BotaoPrimario("Gerar QR Pix", null);
        var bCancel = UiTheme.BotaoSecundario("Cancelar");
        bOk.Click += (_, _) => Confirmar();
        bCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        acoes.Controls.Add(UiTheme.BarraDireita(bOk, bCancel));
        Controls.Add(acoes);

        AcceptButton = bOk;
        CancelButton = bCancel;
    }

    private void Confirmar()
    {
        // With pt-BR and NumberStyles.Any, "1.234,50" parses as 1234.50 and a currency symbol is
        // accepted. The initial "0,00" fails the greater-than-zero check, as does unparseable
        // text.
        if (!decimal.TryParse(_txtValor.Text, System.Globalization.NumberStyles.Any, PtBr, out var valor) || valor <= 0)
        { MessageBox.Show(this, "Informe um valor maior que zero.", "Gerar Pix", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Math.Max maps an unselected combo (-1) to the first account.
        var conta = _contas[Math.Max(0, _cboConta.SelectedIndex)];
        // Resultado is set before DialogResult, so a caller that sees OK always finds a value. The
        // payer name is trimmed and may be empty.
        Resultado = (conta, valor, _txtPagador.Text.Trim());
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Places the label at the given point plus a 24 px left margin and the control 18 px below it.
    /// x and y are relative to the host panel.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lb = UiTheme.RotuloCampo(rotulo);
        lb.Location = new Point(x + 24, y);
        ctrl.Location = new Point(x + 24, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lb);
        host.Controls.Add(ctrl);
    }
}
