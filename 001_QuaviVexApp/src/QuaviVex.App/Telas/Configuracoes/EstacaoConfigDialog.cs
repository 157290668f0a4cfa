/*
 * Edits this computer's station settings in a modal dialog: cashier number, optional name, the
 * receipt printer and width for this station, and whether it shares the cashier. It also previews
 * the NFC-e series that results. The constructor loads the stored EstacaoLocal and the fiscal base
 * series once. It then lays out the controls top to bottom and wires the number and share controls
 * so every change recalculates the series label. Saving builds a new EstacaoLocal from the
 * controls, persists it, reloads it, shows a confirmation and closes with OK.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>
/// Identidade do caixa deste computador (cada PC é um caixa). O nº do caixa
/// gera uma série de NFC-e própria (base da config fiscal + nº − 1), evitando
/// numeração duplicada na SEFAZ.
/// </summary>
public sealed class EstacaoConfigDialog : Form
{
    private readonly NumericUpDown _num;
    private readonly CaixaArredondada _nome;
    private readonly ComboArredondado _cboImpressora, _cboLargura;
    private readonly CheckBox _chCompartilhar;
    /// <summary>
    /// AtualizarSerie does nothing while this is still null, so it is safe to call before the
    /// constructor creates the label.
    /// </summary>
    private Label? _lblNumInfo;
    /// <summary>
    /// This is read once in the constructor. A change to the fiscal configuration while the dialog
    /// is open does not show up in the preview or the confirmation.
    /// </summary>
    private readonly int _serieBase;

    public EstacaoConfigDialog()
    {
        _num = new NumericUpDown();
        _nome = new CaixaArredondada { }; _cboImpressora = new ComboArredondado(); _cboLargura = new ComboArredondado();
        _chCompartilhar = UiTheme.Checkbox("Compartilhar o caixa com os outros computadores (um caixa só)");
        var est = EstacaoLocal.Carregar();
        _serieBase = ConfiguracaoFiscalRepositorio.Atual().SerieNfce;

        Text = "Estação / Caixa"; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        if (UiTheme.IconeApp() is { } _icAbr) { Icon = _icAbr; ShowIcon = true; }
        ClientSize = new Size(500, 700);

        var head = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(28, 14, 28, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("configuracoes", "🖥️", "Estação / Caixa deste computador"));

        var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(28, 16, 28, 8) };
        // Each block is placed at this running vertical offset, and the offset then grows by the
        // block's height plus a gap.
        int y = 6;
        body.Controls.Add(new Label { Text = "Cada computador da loja é um caixa. Dê um número diferente para cada um (Caixa 1, Caixa 2…). Esse número define a SÉRIE da NFC-e deste terminal e separa a sessão de caixa — evita numeração duplicada na SEFAZ quando há vários PDVs vendendo ao mesmo tempo.",
            AutoSize = false, Size = new Size(440, 78), ForeColor = UiTheme.Sub, Location = new Point(0, y) });
        y += 88;
        // Checked is set before the CheckedChanged handler is attached, so no event fires here.
        // The initial share state is applied at the end of the constructor.
        _chCompartilhar.Location = new Point(0, y); _chCompartilhar.AutoSize = true; _chCompartilhar.Checked = est.CompartilharCaixa;
        body.Controls.Add(_chCompartilhar); y += 26;
        body.Controls.Add(new Label { Text = "Marque nos computadores que devem dividir O MESMO caixa (abrem/fecham e veem o caixa em tempo real). Deixe desmarcado onde o PC tiver caixa próprio. Reinicie o PDV após mudar.",
            AutoSize = false, Size = new Size(460, 52), ForeColor = UiTheme.Sub, Location = new Point(0, y) });
        y += 60;
        body.Controls.Add(new Label { Text = "Número deste caixa", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, y) });
        y += 24;
        // The clamp keeps the stored number inside Minimum..Maximum, because assigning a Value
        // outside that range throws. For example, a stored 0 shows as 1 and a stored 1500 shows as
        // 999.
        _num.Minimum = 1; _num.Maximum = 999; _num.Value = Math.Clamp(est.NumeroCaixa, 1, 999);
        _num.Font = new Font("Segoe UI", 15f, FontStyle.Bold); _num.TextAlign = HorizontalAlignment.Center;
        _num.SetBounds(0, y, 110, 40);
        body.Controls.Add(_num);
        _lblNumInfo = new Label { Text = "→ Série da NFC-e: " + SerieLabel(), AutoSize = true, ForeColor = UiTheme.Primaria,
            Font = UiTheme.Negrito, Location = new Point(128, y + 10) };
        body.Controls.Add(_lblNumInfo);
        // These handlers are attached after the initial values are set, so the setup above does
        // not trigger them.
        _num.ValueChanged += (_, _) => AtualizarSerie();
        _chCompartilhar.CheckedChanged += (_, _) => AplicarCompartilhado();
        y += 52;
        body.Controls.Add(new Label { Text = "Nome (opcional)", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(0, y) });
        y += 22;
        _nome.SetBounds(0, y, 440, 40); _nome.Campo.Text = est.Nome; _nome.Campo.MaxLength = 40;
        body.Controls.Add(_nome);
        y += 50;
        body.Controls.Add(new Label { Text = "Impressora do cupom (deste caixa)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, y) });
        y += 24;
        _cboImpressora.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboImpressora.SetBounds(0, y, 440, 38);
        // Index 0 means "use the global printer". Salvar turns index 0 into an empty printer name.
        _cboImpressora.Items.Add("(Usar a impressora global da configuração fiscal)");
        foreach (var pr in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _cboImpressora.Items.Add(pr);
        _cboImpressora.SelectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(est.CupomImpressora))
        {
            var i = _cboImpressora.Items.IndexOf(est.CupomImpressora);
            // IndexOf returns -1 when the saved printer is not installed. The check i > 0 also
            // rules out the sentinel at index 0. In either case the name is appended, and Add
            // returns its new index, so the saved choice stays visible and is kept on the next
            // save.
            _cboImpressora.SelectedIndex = i > 0 ? i : _cboImpressora.Items.Add(est.CupomImpressora);
        }
        body.Controls.Add(_cboImpressora);
        y += 50;
        body.Controls.Add(new Label { Text = "Largura do cupom (deste caixa)", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(0, y) });
        y += 22;
        _cboLargura.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboLargura.SetBounds(0, y, 260, 38);
        _cboLargura.Items.AddRange(new object[] { "Herdar da configuração global", "80 mm (bobina)", "58 mm (bobina)" });
        // Only 80 and 58 match an option. Any other stored width, including 0, selects "inherit",
        // which Salvar writes back as 0.
        _cboLargura.SelectedIndex = est.CupomLarguraMm == 80 ? 1 : est.CupomLarguraMm == 58 ? 2 : 0;
        body.Controls.Add(_cboLargura);
        y += 50;
        body.Controls.Add(new Label { Text = "Computador: " + Environment.MachineName, AutoSize = true, ForeColor = UiTheme.Sub, Font = new Font("Segoe UI", 8.5f), Location = new Point(0, y) });

        var foot = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        foot.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var salvar = UiTheme.BotaoPrimario("Salvar", UiTheme.Primaria); salvar.Size = new Size(140, 42);
        salvar.Click += (_, _) => Salvar();
        var cancelar = UiTheme.BotaoSecundario("Cancelar");
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        foot.Controls.Add(UiTheme.BarraDireita(salvar, cancelar));

        Controls.Add(body); Controls.Add(foot); Controls.Add(head);
        AcceptButton = salvar; CancelButton = cancelar;
        // Runs once after all controls exist. It disables the number box when sharing is on and
        // gives the label its initial text.
        AplicarCompartilhado();
        UiTheme.Blindar(this);
    }

    /// <summary>
    /// The series is the base plus the cashier number minus 1, and a shared cashier always counts
    /// as number 1. For example, with base 1, cashier 3 gives series 3, and sharing gives series 1.
    /// With base 2, cashier 3 gives series 4.
    /// </summary>
    private string SerieLabel() => (_serieBase + (_chCompartilhar.Checked ? 1 : (int)_num.Value) - 1).ToString();
    private void AtualizarSerie()
    {
        if (_lblNumInfo is null) return;
        _lblNumInfo.Text = _chCompartilhar.Checked
            ? "→ Caixa compartilhado (nº 1) · Série da NFC-e: " + SerieLabel()
            : "→ Série da NFC-e: " + SerieLabel();
    }

    /// <summary>Travado: o caixa compartilhado é fixo (sempre o 1).</summary>
    private void AplicarCompartilhado()
    {
        // When sharing is on, the box is only disabled and keeps its value. Salvar still stores
        // that value as NumeroCaixa, while the series uses 1.
        _num.Enabled = !_chCompartilhar.Checked;
        AtualizarSerie();
    }

    private void Salvar()
    {
        var e = new EstacaoLocal
        {
            NumeroCaixa = (int)_num.Value, Nome = _nome.Campo.Text.Trim(),
            CupomImpressora = _cboImpressora.SelectedIndex <= 0 ? "" : _cboImpressora.SelectedItem?.ToString() ?? "",
            CupomLarguraMm = _cboLargura.SelectedIndex == 1 ? 80 : _cboLargura.SelectedIndex == 2 ? 58 : 0,
            CompartilharCaixa = _chCompartilhar.Checked
        };
        // The settings are written first and reloaded afterwards, so the reload reads what was
        // just saved.
        e.Salvar(); EstacaoLocal.Recarregar();
        var msg = e.CompartilharCaixa
            ? "Este computador usa o CAIXA COMPARTILHADO (nº 1), junto com os demais PCs marcados."
            : "Este computador agora é o " + e.Rotulo + ".";
        // The series in this message is recomputed from the controls with the same formula as the
        // live preview.
        AvisoDialog.Mostrar(this, "Estação / Caixa", msg + "\nSérie da NFC-e: " + SerieLabel() + ".", "✅", UiTheme.Verde, true);
        DialogResult = DialogResult.OK; Close();
    }
}
