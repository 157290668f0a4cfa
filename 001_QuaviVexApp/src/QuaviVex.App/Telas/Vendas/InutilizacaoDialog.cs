/*
 * Asks SEFAZ to void a range of numbers through NotaFiscalService.InutilizarNumeracao and shows
 * the status code, reason and protocol in a label inside the dialog. The model combo sets the
 * series field from the current fiscal configuration. Enviar checks the inputs locally before
 * calling the service, and Recusar is the shared path that writes a red message and yields null.
 * The dialog stays open after a send, so several ranges can be voided in turn.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>Inutilização de uma faixa de numeração (NFC-e ou NF-e) na SEFAZ: modelo, série, nº inicial e final
/// e justificativa (mín. 15 caracteres). O retorno da SEFAZ aparece no próprio diálogo.</summary>
public sealed class InutilizacaoDialog : CartaoForm
{
    private readonly ComboBox _cboModelo = UiTheme.Combo();
    private readonly CaixaArredondada _txtSerie = new(), _txtIni = new(), _txtFim = new(), _txtJust = new(true);
    private readonly Label _lblRetorno = new() { AutoSize = false, Font = UiTheme.Base };

    public InutilizacaoDialog() : base("Inutilizar numeração", 560, 470, 520, 440)
    {
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(16, 12, 16, 8) };
        _cboModelo.Items.AddRange(new object[] { "65 — NFC-e", "55 — NF-e" });
        _cboModelo.SelectedIndex = 0;
        // The configuration is read once, when the dialog opens.
        var cfg = ConfiguracaoFiscalRepositorio.Atual();
        _txtSerie.Text = cfg.SerieNfce.ToString();
        // Index 0 (NFC-e) uses SerieNfce and any other index uses Serie. Switching the model
        // overwrites a series the user typed.
        _cboModelo.SelectedIndexChanged += (_, _) => _txtSerie.Text = (_cboModelo.SelectedIndex == 0 ? cfg.SerieNfce : cfg.Serie).ToString();
        Campo(corpo, "Modelo", _cboModelo, 0, 0, 200); Campo(corpo, "Série", _txtSerie, 220, 0, 100);
        Campo(corpo, "Nº inicial", _txtIni, 0, 62, 150); Campo(corpo, "Nº final", _txtFim, 170, 62, 150);
        Campo(corpo, "Justificativa (mín. 15 caracteres)", _txtJust, 0, 124, 480);
        // The height is set after Campo because Campo gives non-combo controls 38 px, and the box
        // built with true needs more room for the justification.
        _txtJust.Height = 76;
        _lblRetorno.SetBounds(20, 240, 480, 70);
        corpo.Controls.Add(_lblRetorno);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        var enviar = UiTheme.BotaoPrimario("Inutilizar", UiTheme.Vermelho); var fechar = UiTheme.BotaoSecundario("Fechar");
        // finally restores the cursor even if Enviar throws. The returned result is not used here.
        enviar.Click += (_, _) => { Cursor = Cursors.WaitCursor; try { Enviar(); } finally { Cursor = Cursors.Default; } };
        fechar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        rodape.Controls.Add(UiTheme.BarraDireita(fechar, enviar));
        Controls.Add(corpo); Controls.Add(rodape); Controls.Add(Cabecalho);
        CancelButton = fechar;
    }

    private static void Campo(Control pai, string rotulo, Control c, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(20 + x, y);
        c.SetBounds(20 + x, y + 18, w, c is ComboBox ? c.Height : 38);
        pai.Controls.Add(l); pai.Controls.Add(c);
    }

    /// <summary>Confere os campos, envia à SEFAZ e mostra o retorno. Devolve o resultado (null se recusado aqui).</summary>
    public InutilizacaoResultado? Enviar()
    {
        // 65 and 55 are the model codes, in the same order as the combo labels.
        int modelo = _cboModelo.SelectedIndex == 0 ? 65 : 55;
        // Series 0 is accepted; only negative or non-numeric values are refused.
        if (!int.TryParse(_txtSerie.Text.Trim(), out var serie) || serie < 0) return Recusar("Informe a série.");
        // Equal start and end numbers form a one-number range. Example: 10 to 9 is refused, and 10
        // to 10 is sent.
        if (!int.TryParse(_txtIni.Text.Trim(), out var ini) || !int.TryParse(_txtFim.Text.Trim(), out var fim) || ini <= 0 || fim < ini)
            return Recusar("Faixa inválida: o nº inicial deve ser maior que zero e não maior que o final.");
        // The text is trimmed first, so spaces at the ends do not count toward the 15 characters.
        if (_txtJust.Text.Trim().Length < 15) return Recusar("A justificativa deve ter no mínimo 15 caracteres.");
        try
        {
            // Any exception from the service is shown through Recusar, so the caller gets null
            // just as for a local refusal.
            var r = NotaFiscalService.InutilizarNumeracao(modelo, serie, ini, fim, _txtJust.Text.Trim());
            _lblRetorno.ForeColor = r.Sucesso ? UiTheme.Verde : UiTheme.Vermelho;
            // Green on success, red otherwise. The protocol line is added only when one came back.
            _lblRetorno.Text = $"cStat {r.CStat} — {r.Motivo}" + (r.Protocolo.Length > 0 ? $"\nProtocolo: {r.Protocolo}" : "");
            return r;
        }
        catch (Exception ex) { return Recusar(ex.Message); }
    }

    /// <summary>
    /// Writes msg in red and returns null.
    /// </summary>
    private InutilizacaoResultado? Recusar(string msg)
    {
        _lblRetorno.ForeColor = UiTheme.Vermelho;
        _lblRetorno.Text = msg;
        return null;
    }
}
