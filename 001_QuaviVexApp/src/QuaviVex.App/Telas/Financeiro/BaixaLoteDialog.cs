/*
 * Asks the user to confirm settling a batch of titles at full balance, collecting the settlement
 * date, the payment kind and, for non-cash kinds, a destination bank account. The constructor
 * builds the layout and loads the accounts from ContaBancariaRepositorio.Listar(true) into a list
 * that mirrors the account combo item by item. It then calls AtualizarDestino to show either the
 * account field or its warning. Data, Especie and ContaBancariaId are set only when the confirm
 * button is clicked, so the caller should read them only after DialogResult.OK.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Confirmação da baixa em lote de títulos: data, espécie e o destino do dinheiro (conta bancária ou Caixa).</summary>
public sealed class BaixaLoteDialog : Form
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Stays 0 unless the account combo is visible with a valid selection, so it is 0 for cash,
    /// when no accounts exist, or after cancel.
    /// </summary>
    public int ContaBancariaId { get; private set; }
    /// <summary>
    /// Trimmed date text exactly as typed, prefilled with today in dd/MM/yyyy; it is not parsed
    /// here.
    /// </summary>
    public string Data { get; private set; } = "";
    public string Especie { get; private set; } = "";

    private readonly CaixaArredondada _txtData = new(false);
    private readonly ComboArredondado _cboEspecie = new();
    private readonly ComboArredondado _cboConta = new();
    private readonly Label _lblConta = UiTheme.RotuloCampo("Conta bancária (destino)");
    private readonly Label _lblAvisoConta = new()
    {
        AutoSize = true, Font = UiTheme.Rotulo, ForeColor = UiTheme.Laranja, BackColor = Color.Transparent,
        Text = "Sem contas bancárias — irá para o Caixa.",
    };
    /// <summary>
    /// Kept in the same order as the _cboConta items, so a combo index picks the matching account
    /// directly.
    /// </summary>
    private readonly List<Core.Models.ContaBancaria> _contas = new();

    public BaixaLoteDialog(bool receber, int quantidade, decimal total)
    {
        Text = receber ? "Receber em Lote" : "Pagar em Lote";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 480, 380, 420, 360);

        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(0, 18, 0, 8) };
        host.Controls.Add(new Label
        {
            Text = $"{quantidade} título(s) selecionado(s)",
            AutoSize = true,
            Font = UiTheme.Base,
            ForeColor = UiTheme.Sub,
            Location = new Point(24, 2),
            BackColor = Color.Transparent,
        });
        // The total uses pt-BR grouping, e.g. 1234.5 shows as "1.234,50".
        host.Controls.Add(new Label
        {
            Text = (receber ? "Total a receber:  R$ " : "Total a pagar:  R$ ") + total.ToString("N2", PtBr),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
            ForeColor = UiTheme.Primaria,
            Location = new Point(24, 24),
            BackColor = Color.Transparent,
        });
        Campo(host, "Data", _txtData, 0, 66, 210);
        _txtData.Text = DateTime.Now.ToString("dd/MM/yyyy");
        _cboEspecie.Items.AddRange(new object[] { "Dinheiro", "PIX", "Cartão Débito", "Cartão Crédito", "Boleto", "Transferência", "Cheque" });
        _cboEspecie.SelectedIndex = 0;
        Campo(host, "Espécie", _cboEspecie, 0, 126, 416);

        // Destino do dinheiro: o Caixa ("Dinheiro") ou uma conta bancária.
        _contas.AddRange(ContaBancariaRepositorio.Listar(true));
        foreach (var c in _contas) _cboConta.Items.Add(c.Rotulo);
        if (_contas.Count > 0) _cboConta.SelectedIndex = 0;
        _lblConta.Location = new Point(24, 176);
        _cboConta.SetBounds(24, 194, 416, 34);
        // Placed almost on top of the combo; AtualizarDestino never makes both visible at once.
        _lblAvisoConta.Location = new Point(24, 198);
        host.Controls.Add(_lblConta);
        host.Controls.Add(_cboConta);
        host.Controls.Add(_lblAvisoConta);
        _cboEspecie.Combo.SelectedIndexChanged += (_, _) => AtualizarDestino();

        var obs = new Label
        {
            Text = "Cada título será baixado pelo saldo integral. Para desconto/juros, baixe um a um.",
            AutoSize = false,
            Size = new Size(416, 34),
            Location = new Point(24, 240),
            Font = UiTheme.Base,
            ForeColor = UiTheme.Sub,
            BackColor = Color.Transparent,
        };
        host.Controls.Add(obs);
        Controls.Add(host);
        // Sets the initial visibility for the preselected "Dinheiro". SelectedIndex was assigned
        // before the change handler was attached, so no change event ran for it.
        AtualizarDestino();

        // Added after the fill panel because WinForms docks the last-added control first, so the
        // footer claims the bottom strip before host fills the rest.
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnOk = UiTheme.BotaoPrimario(receber ? "Receber todos" : "Pagar todos", UiTheme.Acento);
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnOk.Click += (_, _) =>
        {
            Data = _txtData.Text.Trim();
            Especie = _cboEspecie.SelectedItem?.ToString() ?? "";
            // The bounds check covers an empty combo. A hidden combo means no account is chosen,
            // so the id falls back to 0.
            ContaBancariaId = _cboConta.Visible && _cboConta.SelectedIndex >= 0 && _cboConta.SelectedIndex < _contas.Count
                ? _contas[_cboConta.SelectedIndex].Id : 0;
            DialogResult = DialogResult.OK;
            Close();
        };
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancelar));
        Controls.Add(rodape);
        AcceptButton = btnOk;
        CancelButton = btnCancelar;
    }

    /// <summary>Mostra a conta bancária somente quando a espécie não é Dinheiro (dinheiro → Caixa).</summary>
    private void AtualizarDestino()
    {
        var e = (_cboEspecie.SelectedItem?.ToString() ?? "").ToLowerInvariant();
        // An empty selection counts as cash. Example: "PIX" with two accounts shows the label and
        // the combo; "PIX" with none shows only the warning; "Dinheiro" hides all three.
        var dinheiro = e.Length == 0 || e.Contains("dinheiro");
        bool temContas = _contas.Count > 0;
        _lblConta.Visible = !dinheiro && temContas;
        _cboConta.Visible = !dinheiro && temContas;
        _lblAvisoConta.Visible = !dinheiro && !temContas;
    }

    /// <summary>
    /// Puts the caption at (x+24, y) and the control 18 px below it with the given size; e.g. the
    /// date field at y 66 gets its box at y 84, 210 wide.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x + 24, y);
        ctrl.Location = new Point(x + 24, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}
