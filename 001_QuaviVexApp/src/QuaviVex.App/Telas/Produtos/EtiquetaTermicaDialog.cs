/*
 * Prints thermal labels through EtiquetaZpl using a configuration that the user edits in the
 * dialog. On opening, the dialog shows the last configuration saved as JSON under the
 * "etiq.termica" parameter, or a default one. Each button reads the fields back into a
 * ConfigTermica, validates the printer, width, height and DPI, saves the configuration, and then
 * prints, prints a test or calibrates. Only a successful print closes the dialog with OK. Carregar
 * is public and static, so the saved configuration can be read without opening the dialog.
 */
using System.Globalization;
using System.Text.Json;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Impressão térmica das etiquetas (ZPL pela <see cref="EtiquetaZpl"/>): impressora, medidas do rolo,
/// colunas, densidade; guarda a última configuração nos parâmetros.</summary>
public sealed class EtiquetaTermicaDialog : CartaoForm
{
    /// <summary>
    /// Parameter key shared by Carregar and Executar for the JSON configuration.
    /// </summary>
    public const string ChaveConfig = "etiq.termica";
    private readonly List<EtiquetaPdf.Etiqueta> _itens;
    private readonly ComboBox _cboImpressora = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly CaixaArredondada _larg = new(), _alt = new(), _cols = new(), _gap = new(), _dpi = new(), _dark = new();
    private readonly CheckBox _chkPreco = UiTheme.Checkbox("Mostrar preço"), _chkBarras = UiTheme.Checkbox("Código de barras");

    public EtiquetaTermicaDialog(List<EtiquetaPdf.Etiqueta> itens) : base($"Imprimir térmica — {itens.Count} etiqueta(s)", 600, 420, 520, 380)
    {
        _itens = itens;
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        // Places the label 20 px above its control, inside a 22 px left margin and a 12 px top
        // margin.
        void Campo(string rotulo, Control c, int x, int y, int w)
        {
            var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(22 + x, 12 + y);
            c.SetBounds(22 + x, 32 + y, w, 36); corpo.Controls.Add(l); corpo.Controls.Add(c);
        }
        // A failure to list printers leaves the list empty. The combo is DropDown, so a queue name
        // can still be typed.
        try { _cboImpressora.Items.AddRange(EtiquetaZpl.ImpressorasInstaladas().ToArray<object>()); } catch { }
        Campo("Impressora (fila)", _cboImpressora, 0, 0, 530);
        Campo("Largura (mm)", _larg, 0, 64, 120); Campo("Altura (mm)", _alt, 136, 64, 120);
        Campo("Colunas", _cols, 272, 64, 120); Campo("Espaço entre (mm)", _gap, 408, 64, 122);
        Campo("DPI", _dpi, 0, 128, 120); Campo("Escurecimento (0–30)", _dark, 136, 128, 120);
        _chkPreco.Location = new Point(294, 166); _chkBarras.Location = new Point(420, 166);
        corpo.Controls.Add(_chkPreco); corpo.Controls.Add(_chkBarras);
        Mostrar(Carregar());

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bImprimir = UiTheme.BotaoPrimario("Imprimir");
        var bTeste = UiTheme.BotaoSecundario("Teste");
        var bCalibrar = UiTheme.BotaoSecundario("Calibrar");
        var bFechar = UiTheme.BotaoSecundario("Fechar");
        // Close runs only after Imprimir returns. If Imprimir throws, Executar catches it and the
        // dialog stays open. Test and calibrate never close the dialog.
        bImprimir.Click += (_, _) => Executar(c => { EtiquetaZpl.Imprimir(_itens, c); DialogResult = DialogResult.OK; Close(); });
        bTeste.Click += (_, _) => Executar(EtiquetaZpl.ImprimirTeste);
        bCalibrar.Click += (_, _) => Executar(c => EtiquetaZpl.Calibrar(c.Impressora));
        bFechar.Click += (_, _) => Close();
        barra.Controls.Add(UiTheme.BarraDireita(bImprimir, bTeste, bCalibrar, bFechar));
        Controls.Add(corpo); Controls.Add(Cabecalho); Controls.Add(barra);
        CancelButton = bFechar;
    }

    /// <summary>Última configuração salva (ou a padrão: rolo 40×25 mm, 2 colunas, 203 dpi).</summary>
    public static EtiquetaZpl.ConfigTermica Carregar()
    {
        // A missing or empty value, or JSON that cannot be deserialized, falls through to the
        // default configuration.
        try { if (ParametroRepositorio.Obter(ChaveConfig) is { Length: > 0 } json) return JsonSerializer.Deserialize<EtiquetaZpl.ConfigTermica>(json)!; }
        catch { /* configuração ilegível: volta à padrão */ }
        // Positional values: no printer, 40 × 25 mm, 2 columns, 2 mm gap, 203 dpi, price and
        // barcode shown.
        return new EtiquetaZpl.ConfigTermica("", 40, 25, 2, 2, 203, true, true);
    }

    private void Mostrar(EtiquetaZpl.ConfigTermica c)
    {
        _cboImpressora.Text = c.Impressora;
        // The values are written in the current culture, and Executar accepts either separator by
        // turning '.' into ',' before parsing as pt-BR.
        _larg.Text = c.LarguraMm.ToString(CultureInfo.CurrentCulture); _alt.Text = c.AlturaMm.ToString(CultureInfo.CurrentCulture);
        _cols.Text = c.Colunas.ToString(); _gap.Text = c.GapMm.ToString(CultureInfo.CurrentCulture);
        _dpi.Text = c.Dpi.ToString(); _dark.Text = c.Darkness.ToString();
        _chkPreco.Checked = c.MostrarPreco; _chkBarras.Checked = c.MostrarBarras;
    }

    private void Executar(Action<EtiquetaZpl.ConfigTermica> acao)
    {
        // Example: "40.5" becomes "40,5", which parses to 40.5. Unreadable text becomes 0, which
        // the check below rejects for width, height and DPI.
        static double D(string s) => double.TryParse(s.Trim().Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var v) ? v : 0;
        // The int fields are truncated, so "2,7" columns gives 2.
        var c = new EtiquetaZpl.ConfigTermica(_cboImpressora.Text.Trim(), D(_larg.Text), D(_alt.Text), (int)D(_cols.Text), D(_gap.Text),
            (int)D(_dpi.Text), _chkPreco.Checked, _chkBarras.Checked, (int)D(_dark.Text));
        if (c.Impressora.Length == 0 || c.LarguraMm <= 0 || c.AlturaMm <= 0 || c.Dpi <= 0)
        { MessageBox.Show(this, "Informe a impressora, a largura, a altura e o DPI.", "Térmica", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The configuration is saved before the action runs, so it is kept even if printing fails.
        // Save errors are ignored.
        try { ParametroRepositorio.Salvar(ChaveConfig, JsonSerializer.Serialize(c)); } catch { }
        // The wait cursor is reset in finally, whether or not the action throws.
        try { Cursor = Cursors.WaitCursor; acao(c); }
        catch (Exception ex) { MessageBox.Show(this, "Falha ao imprimir:\n\n" + ex.Message, "Térmica", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { Cursor = Cursors.Default; }
    }
}
