/*
 * Edits the carrier and package fields of one Fatura in a modal form. The constructor lays out the
 * controls and calls Preencher to copy the invoice's current values in. Only the Aplicar button
 * copies them back, trimmed, through Aplicar before closing with DialogResult.OK. Cancelar closes
 * with DialogResult.Cancel and writes nothing.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;
using System.Drawing;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Dados de transporte/volumes da fatura. Os campos só aparecem no PDF com o toggle ligado.
/// </summary>
public sealed class TransporteDialog : Form
{
    /// <summary>
    /// The invoice given to the constructor, read by Preencher and written by Aplicar.
    /// </summary>
    private readonly Fatura _f;
    private readonly CheckBox _chMostrar = UiTheme.Checkbox("Exibir transporte/volumes no PDF");
    private readonly CaixaArredondada _txtNome = new(false);
    private readonly CaixaArredondada _txtCnpj = new(false);
    private readonly CaixaArredondada _txtPlaca = new(false);
    private readonly CaixaArredondada _txtUf = new(false);
    private readonly CaixaArredondada _txtMunic = new(false);
    private readonly ComboArredondado _cboFrete = new();
    private readonly CaixaArredondada _txtVolQtd = new(false);
    private readonly CaixaArredondada _txtVolEsp = new(false);
    private readonly CaixaArredondada _txtVolPeso = new(false);

    public TransporteDialog(Fatura f)
    {
        _f = f;

        Text = "Transportador / Volumes";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        ClientSize = new Size(700, 420);

        Panel top = new() { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(20, 12, 20, 0) };
        Label titulo = UiTheme.TituloTela("Transportador / Volumes");
        titulo.Location = new Point(20, 12);
        top.Controls.Add(titulo);

        Panel corpo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 4, 20, 4) };
        _chMostrar.Location = new Point(20, 10);
        corpo.Controls.Add(_chMostrar);

        Campo(corpo, "Transportador (nome/razão)", _txtNome, 20, 44, 410);
        Campo(corpo, "CNPJ/CPF", _txtCnpj, 446, 44, 214);
        Campo(corpo, "Placa", _txtPlaca, 20, 106, 160);
        Campo(corpo, "UF", _txtUf, 196, 106, 80);
        Campo(corpo, "Município", _txtMunic, 292, 106, 240);
        _cboFrete.Items.AddRange(new object[] { "EMITENTE", "DESTINATÁRIO" });
        Campo(corpo, "Frete por conta", _cboFrete, 548, 106, 112);
        Campo(corpo, "Volumes - quantidade", _txtVolQtd, 20, 168, 200);
        Campo(corpo, "Espécie", _txtVolEsp, 236, 168, 240);
        Campo(corpo, "Peso bruto", _txtVolPeso, 492, 168, 168);

        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        Button bGrav = UiTheme.BotaoPrimario("Aplicar");
        Button bCanc = UiTheme.BotaoSecundario("Cancelar");
        // Aplicar runs before the result is set, so the invoice is already updated when the caller
        // sees OK.
        bGrav.Click += (_, _) => { Aplicar(); DialogResult = DialogResult.OK; Close(); };
        bCanc.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(bGrav, bCanc));

        Controls.Add(corpo);
        Controls.Add(top);
        Controls.Add(rodape);

        // This runs after every control exists, since Preencher writes straight into them.
        Preencher();
    }

    /// <summary>
    /// Places a label at (x, y) and the control 18 pixels below it, at width w and default height
    /// 40. A row at y 44 puts its control from 62 to 102, just above the next row's label at 106.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        Label lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    private void Preencher()
    {
        _chMostrar.Checked = _f.MostrarTransporte;
        _txtNome.Text = _f.TranspNome;
        _txtCnpj.Text = _f.TranspCnpj;
        _txtPlaca.Text = _f.TranspPlaca;
        _txtUf.Text = _f.TranspUf;
        _txtMunic.Text = _f.TranspMunicipio;
        // Any stored value other than DESTINATÁRIO, compared ignoring case and including null or
        // empty, shows EMITENTE. Applying without touching the combo therefore stores one of the
        // two items.
        _cboFrete.SelectedItem = string.Equals(_f.FretePorConta, "DESTINATÁRIO", StringComparison.OrdinalIgnoreCase) ? "DESTINATÁRIO" : "EMITENTE";
        // Falls back to the first item, EMITENTE, when the assignment above left nothing selected.
        if (_cboFrete.SelectedIndex < 0) _cboFrete.SelectedIndex = 0;
        _txtVolQtd.Text = _f.VolQuantidade;
        _txtVolEsp.Text = _f.VolEspecie;
        _txtVolPeso.Text = _f.VolPesoBruto;
    }

    private void Aplicar()
    {
        // The checkbox is copied as is, while the text fields are stored trimmed, so surrounding
        // spaces are dropped.
        _f.MostrarTransporte = _chMostrar.Checked;
        _f.TranspNome = _txtNome.Text.Trim();
        _f.TranspCnpj = _txtCnpj.Text.Trim();
        _f.TranspPlaca = _txtPlaca.Text.Trim();
        _f.TranspUf = _txtUf.Text.Trim();
        _f.TranspMunicipio = _txtMunic.Text.Trim();
        // EMITENTE is also stored when no combo item is selected.
        _f.FretePorConta = _cboFrete.SelectedItem?.ToString() ?? "EMITENTE";
        _f.VolQuantidade = _txtVolQtd.Text.Trim();
        _f.VolEspecie = _txtVolEsp.Text.Trim();
        _f.VolPesoBruto = _txtVolPeso.Text.Trim();
    }
}
