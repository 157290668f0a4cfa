/*
 * Modal form that records the settlement of a receivable or payable title: amount, discount,
 * interest/penalty, date, payment type, destination bank account and the card or boleto operator
 * fee. The constructor lays out controls at fixed positions on a scrolling panel, pre-fills the
 * amounts, and for overdue receivables suggests penalty plus daily interest from the general
 * configuration. A change of payment type rebuilds the operator list in AtualizarDestino, which
 * ends in AtualizarTaxa. Amount edits refresh the gross total and the fee. Taxa and Operadora are
 * live state rewritten by AtualizarTaxa, and Confirmar copies the fields into the public
 * properties, closing with OK only when the amount is positive.
 */
using System.Drawing;
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using UI = QuaviVex.App.Ui;
using WinControl = System.Windows.Forms.Control;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Diálogo padrão de baixa (receber/pagar): valor, desconto, juros/multa, data,
/// espécie, conta de destino e as taxas da operadora (cartão/boleto).</summary>
public sealed class BaixaDialog : Form
{
    readonly bool _receber;
    readonly UI.CaixaArredondada _txtValor = new(false), _txtDesconto = new(false),
        _txtJuros = new(false), _txtData = new(false);
    readonly ComboArredondado _cboEspecie = new(), _cboConta = new();
    readonly Label _lblConta = UI.UiTheme.RotuloCampo("Conta bancária (destino)"),
        _lblAvisoConta = new() { AutoSize = true, Font = UI.UiTheme.Rotulo, ForeColor = UI.UiTheme.Laranja, BackColor = Color.Transparent,
            Text = "Sem contas bancárias — irá para o Caixa. Cadastre em Financeiro › Contas Bancárias." };
    /// <summary>
    /// Same order as the items of _cboConta, so combo index i is _contas[i]; AtualizarTaxa and
    /// Confirmar rely on that pairing.
    /// </summary>
    readonly List<ContaBancaria> _contas = new();
    readonly ComboArredondado _cboOperadora = new();
    readonly Label _lblOperadora = UI.UiTheme.RotuloCampo("Operadora");
    readonly UI.CaixaArredondada _txtParcelas = new(false);
    readonly Label _lblParcelas = UI.UiTheme.RotuloCampo("Parcelas");
    readonly Label _lblTaxa = new() { AutoSize = true, Font = UI.UiTheme.Rotulo, ForeColor = UI.UiTheme.Laranja, BackColor = Color.Transparent };
    readonly Label _lblLiquido = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold), ForeColor = UI.UiTheme.Primaria, BackColor = Color.Transparent };

    /// <summary>
    /// Used for every parse and format of money, so 1234.5 shows as "1.234,50" and that text parses
    /// back to 1234.5.
    /// </summary>
    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Valor through ContaBancariaId are filled only by Confirmar; callers read them after a
    /// DialogResult.OK.
    /// </summary>
    public decimal Valor { get; private set; }
    public decimal Desconto { get; private set; }
    public decimal Acrescimo { get; private set; }
    public string Data { get; private set; } = "";
    public string Especie { get; private set; } = "";
    public int ContaBancariaId { get; private set; }
    /// <summary>
    /// Taxa and Operadora are recomputed on each AtualizarTaxa call, and Confirmar clears them when
    /// no bank account was chosen.
    /// </summary>
    public decimal Taxa { get; private set; }
    public string Operadora { get; private set; } = "";

    /// <summary>
    /// saldo pre-fills Valor; vencimento in dd/MM/yyyy drives the overdue suggestion;
    /// especieInicial preselects a payment type; correcao only changes the title and disables the
    /// suggestion.
    /// </summary>
    public BaixaDialog(bool receber, decimal saldo, string? vencimento = null, string? especieInicial = null,
        bool correcao = false, decimal descontoInicial = 0, decimal jurosInicial = 0)
    {
        _receber = receber;
        Text = correcao ? "Corrigir Pagamento" : (receber ? "Receber Título" : "Pagar Título");
        BackColor = UI.UiTheme.Fundo;
        Font = UI.UiTheme.Base;
        UI.UiTheme.TornarResponsivo(this, 500, 586, 440, 500);

        // Layout vertical:
        //   campos → destino / operadora → Total a receber → barra
        var c = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UI.UiTheme.Fundo, Padding = new Padding(0, 18, 0, 8) };
        Campo(c, "Valor (R$)", _txtValor, 0, 6, 210);
        _txtValor.Text = saldo.ToString("N2", PtBr);
        Campo(c, "Data", _txtData, 226, 6, 210);
        // The date stays free text: Confirmar only trims it and does not validate it.
        _txtData.Text = DateTime.Now.ToString("dd/MM/yyyy");
        Campo(c, "Desconto (R$)", _txtDesconto, 0, 66, 210);
        _txtDesconto.Text = descontoInicial.ToString("N2", PtBr);
        Campo(c, "Juros / Multa (R$)", _txtJuros, 226, 66, 210);
        _txtJuros.Text = jurosInicial.ToString("N2", PtBr);

        // Multa + juro de mora ao dia a partir do vencimento.
        // Não se aplica a correção de pagamento (valor já registrado).
        if (!correcao && receber && DateTime.TryParseExact((vencimento ?? "").Trim(), "dd/MM/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var venc) && venc.Date < DateTime.Today)
        {
            var cfg = ConfiguracaoGeralRepositorio.Atual();
            // Whole days late feed a monthly rate prorated over 30 days. Example: saldo 1000,
            // MultaAtraso 2, JurosMoraMensal 1, 15 days late gives multa 20 + juros 1000 × 1% ×
            // 15/30 = 5, suggestion 25,00.
            int diasAtraso = (DateTime.Today - venc.Date).Days;
            decimal multa = saldo * cfg.MultaAtraso / 100m;
            decimal jurosMora = saldo * cfg.JurosMoraMensal / 100m * (diasAtraso / 30m);
            decimal sugestao = Math.Round(multa + jurosMora, 2);
            // With both configured rates at zero the suggestion is 0, and the field keeps
            // jurosInicial with no warning label.
            if (sugestao > 0)
            {
                _txtJuros.Text = sugestao.ToString("N2", PtBr);
                c.Controls.Add(new Label { Text = $"{diasAtraso} dia(s) em atraso — juros/multa calculados (edite se precisar)",
                    AutoSize = true, Font = UI.UiTheme.Rotulo, ForeColor = UI.UiTheme.Laranja, Location = new Point(230, 102), BackColor = Color.Transparent });
            }
        }

        _cboEspecie.Items.AddRange(new object[] { "Dinheiro", "PIX", "Cartão Débito", "Cartão Crédito", "Boleto", "Transferência", "Cheque" });
        // Defaults to Dinheiro; an especieInicial that matches no item leaves it there.
        _cboEspecie.SelectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(especieInicial))
        {
            // Reabre na espécie que o título JÁ está quitado (cartão/boleto importado do Traz):
            // as Operadoras de taxa e as parcelas reaparecem conforme a modalidade certa.
            int iEsp = _cboEspecie.Items.Cast<object>().ToList().FindIndex(o => string.Equals(o?.ToString(), especieInicial.Trim(), StringComparison.OrdinalIgnoreCase));
            if (iEsp >= 0)
                _cboEspecie.SelectedIndex = iEsp;
        }
        Campo(c, "Espécie", _cboEspecie, 0, 126, 436);

        // Labels are added in list order to keep the index pairing with _contas; with no accounts
        // nothing is selected.
        _contas.AddRange(ContaBancariaRepositorio.Listar(true));
        foreach (var ctaDest in _contas)
            _cboConta.Items.Add(ctaDest.Rotulo);
        if (_contas.Count > 0) _cboConta.SelectedIndex = 0;
        _lblConta.Location = new Point(24, 186);
        _cboConta.SetBounds(24, 204, 436, 34);
        // The warning sits over the combo's area; AtualizarDestino shows at most one of them,
        // never both.
        _lblAvisoConta.Location = new Point(24, 208);
        c.Controls.Add(_lblConta); c.Controls.Add(_cboConta); c.Controls.Add(_lblAvisoConta);

        _cboOperadora.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _lblOperadora.Location = new Point(24, 250);
        _cboOperadora.SetBounds(24, 268, 300, 34);
        _lblParcelas.Location = new Point(340, 250);
        _txtParcelas.SetBounds(340, 268, 120, 34);
        // IntOr1 treats empty, non-numeric, zero or negative installments as 1.
        _txtParcelas.Text = "1";
        _lblTaxa.Location = new Point(24, 312);
        c.Controls.Add(_lblOperadora); c.Controls.Add(_cboOperadora); c.Controls.Add(_lblParcelas); c.Controls.Add(_txtParcelas);
        c.Controls.Add(_lblTaxa);

        var lblTotal = new Label { Text = receber ? "Total a receber:" : "Total a pagar:", AutoSize = true,
            Font = UI.UiTheme.Base, ForeColor = UI.UiTheme.Sub, Location = new Point(24, 344), BackColor = Color.Transparent };
        _lblLiquido.Location = new Point(24, 364);
        c.Controls.Add(lblTotal); c.Controls.Add(_lblLiquido);
        Controls.Add(c);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UI.UiTheme.Borda });
        var btnOk = UI.UiTheme.BotaoPrimario(receber ? "Receber" : "Pagar", UI.UiTheme.Acento);
        var btnCancel = UI.UiTheme.BotaoSecundario("Cancelar");
        btnOk.Click += (_, _) => Confirmar();
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UI.UiTheme.BarraDireita(btnOk, btnCancel));
        Controls.Add(rodape);
        // Escape cancels through CancelButton; there is no AcceptButton, so Enter is handled by
        // the key handlers below.
        CancelButton = btnCancel;

        // ENTER avança pelos campos visíveis, na ordem de tela; no último confirma.
        var wrapsEnter = new WinControl[] { _txtValor, _txtDesconto, _txtJuros, _cboEspecie, _cboConta, _cboOperadora, _txtParcelas };
        var focosEnter = new WinControl[] { _txtValor.Campo, _txtDesconto.Campo, _txtJuros.Campo, _cboEspecie.Combo, _cboConta.Combo, _cboOperadora.Combo, _txtParcelas.Campo };
        for (int i = 0; i < focosEnter.Length; i++)
        {
            // Copy of the loop counter so each handler keeps its own position.
            int idx = i;
            focosEnter[i].KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // With the list open, Enter is left to the combo to pick the item.
                if (s is ComboBox cb && cb.DroppedDown) return;
                e.Handled = e.SuppressKeyPress = true;
                // Hidden or disabled fields are skipped. With Dinheiro, account, operator and
                // installments are hidden, so Enter on Espécie jumps straight to the OK button.
                for (int j = idx + 1; j < wrapsEnter.Length; j++)
                {
                    if (!wrapsEnter[j].Visible || !wrapsEnter[j].Enabled) continue;
                    focosEnter[j].Focus();
                    if (focosEnter[j] is TextBox tb)
                        tb.SelectAll();
                    return;
                }
                btnOk.Focus();
            };
        }

        _cboEspecie.Combo.SelectedIndexChanged += (_, _) => AtualizarDestino();
        _cboOperadora.Combo.SelectedIndexChanged += (_, _) => AtualizarTaxa();
        _txtParcelas.Campo.TextChanged += (_, _) => AtualizarTaxa();
        foreach (var t in new[] { _txtValor, _txtDesconto, _txtJuros })
            t.Campo.TextChanged += (_, _) => { AtualizarLiquido(); AtualizarTaxa(); };
        // Called after the handlers are wired, so the initial payment type sets up the destination
        // and operator fields.
        AtualizarDestino();
        AtualizarLiquido();
        // A child's Visible reads false until the form is shown, so AtualizarTaxa bails out before
        // Shown; calling it here fills in the fee once the controls count as visible.
        Shown += (_, _) => { AtualizarTaxa(); _txtValor.Campo.Focus(); _txtValor.Campo.SelectAll(); };
    }

    /// <summary>
    /// Unparsable text counts as 0; NumberStyles.Any also accepts currency symbols and group
    /// separators in pt-BR form.
    /// </summary>
    decimal Dec(string? s) => decimal.TryParse(s, NumberStyles.Any, PtBr, out var v) ? v : 0m;
    int IntOr1(string? s) => int.TryParse(s, out var v) && v > 0 ? v : 1;

    /// <summary>O bruto que entra na conta da operadora = o que o cliente pagou
    /// (valor − desconto + juros/multa). A taxa é descontada dele, no próprio diálogo.</summary>
    decimal BrutoRecebido() => Math.Max(0m, Dec(_txtValor.Text) - Dec(_txtDesconto.Text) + Dec(_txtJuros.Text));

    /// <summary>Modalidade da taxa (cartão débito/crédito, boleto, pix...) conforme a espécie escolhida.</summary>
    string ModalidadeAtual() => ModalidadeRotuloFin.DaEspecie(_cboEspecie.SelectedItem?.ToString() ?? "");

    /// <summary>
    /// Sets which destination and fee controls are shown for the selected payment type, then
    /// reloads the operators for its modality.
    /// </summary>
    void AtualizarDestino()
    {
        var esp = (_cboEspecie.SelectedItem?.ToString() ?? "").ToLowerInvariant();
        // An empty selection is treated as cash, which hides the account and fee controls.
        bool dinheiro = esp.Length == 0 || esp.Contains("dinheiro");
        bool temContas = _contas.Count > 0;
        _lblConta.Visible = !dinheiro && temContas;
        _cboConta.Visible = !dinheiro && temContas;
        // When there are no bank accounts, a non-cash payment shows the warning instead of the
        // combo.
        _lblAvisoConta.Visible = !dinheiro && !temContas;
        // Operadora de taxa (cartão/boleto/pix…).
        var modal = ModalidadeAtual();
        // A payment type with no modality gets no operators, leaving only "(sem taxa)".
        var operadoras = modal.Length > 0 ? TaxaRecebimentoRepositorio.OperadorasDe(modal) : Array.Empty<string>();
        _cboOperadora.Items.Clear();
        // Index 0 is always the no-fee entry, so AtualizarTaxa treats index 0 or below as no fee.
        _cboOperadora.Items.Add("(sem taxa)");
        foreach (var o in operadoras)
            _cboOperadora.Items.Add(o);
        // A primeira operadora cadastrada já fica padrão, e assim a taxa aparece sozinha.
        _cboOperadora.SelectedIndex = operadoras.Count > 0 ? 1 : 0;
        bool mostrarTaxa = !dinheiro && operadoras.Count > 0;
        _lblOperadora.Visible = _cboOperadora.Visible = mostrarTaxa;
        // Installments only matter for credit, so the field appears only for the CREDITO modality
        // with operators available.
        bool credito = modal == "CREDITO";
        _lblParcelas.Visible = _txtParcelas.Visible = mostrarTaxa && credito;
        // Called directly because the visibility it checks has only just been set.
        AtualizarTaxa();
    }

    /// <summary>Mostra a taxa da operadora/parcelas escolhidas e o valor que efetivamente
    /// entra no banco (e já seleciona a conta da taxa, se cadastrada na regra).</summary>
    void AtualizarTaxa()
    {
        // Reset first so every early return leaves no fee and no operator.
        Taxa = 0;
        Operadora = "";
        _lblTaxa.Visible = false;
        if (!_cboOperadora.Visible || _cboOperadora.SelectedIndex <= 0) { return; }
        var nome = _cboOperadora.SelectedItem?.ToString() ?? "";
        // Hidden installments count as 1 regardless of the text left in the field.
        int parcelas = _txtParcelas.Visible ? IntOr1(_txtParcelas.Text) : 1;
        // The rule is looked up by operator, modality and installments; if none exists, a warning
        // is shown and the fee stays 0.
        var tx = TaxaRecebimentoRepositorio.Aplicavel(nome, ModalidadeAtual(), parcelas);
        if (tx is null)
        {
            _lblTaxa.Visible = true;
            _lblTaxa.ForeColor = UI.UiTheme.Laranja;
            _lblTaxa.Text = "Sem taxa cadastrada para " + nome + " nessa faixa de parcelas.";
            return;
        }
        var bruto = BrutoRecebido();
        Taxa = tx.Calcular(bruto);
        Operadora = nome;
        // A taxa é destacada e descontada aqui: o que cai no banco é só o crédito.
        if (tx.ContaBancariaId > 0)
        {
            // Selects the account tied to the fee rule, but only if it is in the loaded list and
            // the combo is visible.
            int ic = _contas.FindIndex(c => c.Id == tx.ContaBancariaId);
            if (ic >= 0 && _cboConta.Visible) _cboConta.SelectedIndex = ic;
        }
        // Net credit shown to the user. Example: gross 100,00 with a fee of 3,49 shows "Crédito no
        // banco: R$ 96,51".
        var credito = bruto - Taxa;
        _lblTaxa.Visible = true;
        _lblTaxa.ForeColor = UI.UiTheme.Laranja;
        _lblTaxa.Text = $"Taxa {nome} ({tx.Percentual.ToString("0.####", PtBr)}%"
            + (tx.TaxaFixa > 0 ? " + R$ " + tx.TaxaFixa.ToString("N2", PtBr) : "")
            + "): R$ " + Taxa.ToString("N2", PtBr)
            + "   ·   Crédito no banco: R$ " + credito.ToString("N2", PtBr);
    }

    void AtualizarLiquido()
    {
        // Shows the gross amount paid, not the amount net of the operator fee.
        _lblLiquido.Text = "R$ " + BrutoRecebido().ToString("N2", PtBr);
    }

    /// Validação ao confirmar: valor inválido não fecha o diálogo.
    void Confirmar()
    {
        Valor = Dec(_txtValor.Text);
        // Zero, negative or unparsable amounts keep the dialog open.
        if (Valor <= 0)
        {
            MessageBox.Show(this, "Informe um valor válido.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Negative discount or interest is stored as 0.
        Desconto = Math.Max(0, Dec(_txtDesconto.Text));
        Acrescimo = Math.Max(0, Dec(_txtJuros.Text));
        Data = _txtData.Text.Trim();
        Especie = _cboEspecie.SelectedItem?.ToString() ?? "";
        // Account 0 means no bank destination: the combo was hidden for cash or for a missing
        // account list.
        ContaBancariaId = _cboConta.Visible && _cboConta.SelectedIndex >= 0 && _cboConta.SelectedIndex < _contas.Count
            ? _contas[_cboConta.SelectedIndex].Id : 0;
        // Without a bank account the operator fee is dropped from the result.
        if (ContaBancariaId == 0) { Taxa = 0; Operadora = ""; }
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Places a caption at (x+24, y) and the control 18 px below it, adding the 24 px left margin
    /// used throughout.
    /// </summary>
    static void Campo(Panel host, string rotulo, WinControl ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UI.UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x + 24, y);
        ctrl.Location = new Point(x + 24, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}
