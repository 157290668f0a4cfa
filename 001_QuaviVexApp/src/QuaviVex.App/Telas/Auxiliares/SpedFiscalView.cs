/*
 * Offers a month and year selection, calls SpedFiscalService.Gerar for that period, and displays
 * the result's summary and the start of its text, then saves that text on request. The two buttons
 * share _ultimoTexto. Gerar replaces it only when the service call returns, and Salvar writes it
 * out, so saving before any successful generation just shows a prompt.
 */
using System.Globalization;
using System.IO;
using System.Text;
using QuaviVex.App.Helpers;
using QuaviVex.App.Ui;
using QuaviVex.Core.Fiscal;

namespace QuaviVex.App.Telas.Auxiliares;

public sealed class SpedFiscalView : UserControl
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly ComboArredondado _cboMes = new();
    private readonly ComboArredondado _cboAno = new();
    private readonly Label _lblResumo = new() { AutoSize = false, Dock = DockStyle.Fill, Font = UiTheme.Base, ForeColor = UiTheme.Texto, BackColor = Color.Transparent, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(4) };
    private readonly TextBox _txtPreview = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9f), BackColor = Color.White, BorderStyle = BorderStyle.None };
    /// <summary>
    /// Full text of the last generation, kept unfiltered so the saved file matches the service
    /// output.
    /// </summary>
    private string _ultimoTexto = "";

    public SpedFiscalView()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;

        Panel head = new() { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("auxiliares", "📄", "SPED Fiscal (EFD ICMS/IPI)"));

        Panel toolbar = new() { Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Fundo };

        // DropDownList stops typed input, so the combos only hold the listed items and Ano's parse
        // normally succeeds.
        _cboMes.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboAno.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (string m in new[] { "01 - Janeiro", "02 - Fevereiro", "03 - Março", "04 - Abril", "05 - Maio", "06 - Junho", "07 - Julho", "08 - Agosto", "09 - Setembro", "10 - Outubro", "11 - Novembro", "12 - Dezembro" })
            _cboMes.Items.Add(m);
        int anoAtual = DateTime.Today.Year;
        for (int a = anoAtual; a >= anoAtual - 5; a--) _cboAno.Items.Add(a.ToString());
        // The month runs from 1 to 12, so this index is always within the twelve items; in March
        // it is 2.
        _cboMes.SelectedIndex = Math.Max(0, DateTime.Today.Month - 1);
        _cboAno.SelectedIndex = 0;

        Campo(toolbar, "Mês", _cboMes, 24, 6, 200);
        Campo(toolbar, "Ano", _cboAno, 236, 6, 130);

        Button btnGerar = UiTheme.BotaoPrimario("Gerar SPED", UiTheme.Acento); btnGerar.SetBounds(384, 30, 170, 42);
        btnGerar.Click += (_, _) => Gerar();
        Button btnSalvar = UiTheme.BotaoSecundario("Salvar arquivo"); btnSalvar.SetBounds(566, 30, 170, 42);
        btnSalvar.Click += (_, _) => Salvar();
        toolbar.Controls.Add(btnGerar); toolbar.Controls.Add(btnSalvar);

        Label info = new()
        {
            Text = "Gera o arquivo texto validável no PVA (Programa Validador da EFD). Versão inicial: documentos de saída (NF-e/NFC-e autorizadas). Entradas serão incluídas em breve.",
            Dock = DockStyle.Top, Height = 24, Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub,
            Padding = new Padding(24, 0, 24, 0), BackColor = UiTheme.Fundo,
        };

        // The summary label fills this fixed-height card with AutoSize off, so long summaries are
        // cut off at the card's height instead of growing it.
        PainelArredondado card = new() { Dock = DockStyle.Top, Height = 74, Raio = 12, BackColor = Color.White, CorBorda = UiTheme.Borda, Margin = new Padding(24, 4, 24, 4), Padding = new Padding(14) };
        card.Controls.Add(_lblResumo);
        Panel resumo = new() { Dock = DockStyle.Top, Height = 86, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        resumo.Controls.Add(card);
        _lblResumo.Text = "Escolha a competência e clique em \"Gerar SPED\".";

        Panel bg = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 16) };
        PainelArredondado area = new() { Dock = DockStyle.Fill, Raio = 10, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(10) };
        _txtPreview.Dock = DockStyle.Fill;
        area.Controls.Add(_txtPreview);
        bg.Controls.Add(area);

        // Added in reverse of the visual order: docking stacks the last-added Top panel (head)
        // highest, then toolbar, info and resumo, and bg, added first, takes the remaining space.
        Controls.Add(bg);
        Controls.Add(resumo);
        Controls.Add(info);
        Controls.Add(toolbar);
        Controls.Add(head);
    }

    /// <summary>
    /// Gives 0 if the month combo has no selection; the constructor sets one, so in practice it is
    /// 1 to 12.
    /// </summary>
    private int Mes => _cboMes.SelectedIndex + 1;
    private int Ano => int.TryParse(_cboAno.SelectedItem?.ToString(), out int a) ? a : DateTime.Today.Year;

    private void Gerar()
    {
        try
        {
            // The wait cursor is restored in finally, so it resets whether generation succeeds or
            // throws.
            Cursor = Cursors.WaitCursor;
            SpedResultado r = SpedFiscalService.Gerar(Ano, Mes);
            _ultimoTexto = r.Texto;

            // Lines are counted after normalizing CRLF to LF and discarding empty entries; a text
            // of two records, each ending in CRLF, counts as 2, not 3.
            List<string> linhas = r.Texto.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToList();
            _lblResumo.Text = r.Resumo + $"\r\nArquivo gerado: {linhas.Count} linha(s). Clique em \"Salvar arquivo\" para exportar o .txt.";
            // Green marks at least one document in the period and orange an empty one, matching
            // the notice shown below.
            _lblResumo.ForeColor = r.QtdNotas > 0 ? UiTheme.Verde : UiTheme.Laranja;

            // Capped at 200 lines; 201 lines show 200 plus "... (+1 linhas)".
            _txtPreview.Text = string.Join("\r\n", linhas.Take(200));
            if (linhas.Count > 200) _txtPreview.AppendText($"\r\n... (+{linhas.Count - 200} linhas)");

            if (r.QtdNotas == 0)
                MessageBox.Show(this, "Nenhuma nota autorizada nessa competência. O arquivo foi gerado apenas com a estrutura (sem documentos).", "SPED Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // If the service throws, _ultimoTexto and the preview keep their previous contents.
            MessageBox.Show(this, ex.Message, "SPED Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void Salvar()
    {
        if (_ultimoTexto.Length == 0)
        {
            MessageBox.Show(this, "Gere o SPED primeiro.", "SPED Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using SaveFileDialog dlg = new() { Title = "Salvar SPED Fiscal", Filter = "Arquivo SPED (*.txt)|*.txt", FileName = $"SPED_Fiscal_{Ano}{Mes:00}.txt" };
        // Cancelling the dialog returns without writing anything.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            // The stored text is written in Latin-1, without the 200-line cap or the empty-line
            // filtering used for the preview.
            File.WriteAllText(dlg.FileName, _ultimoTexto, Encoding.Latin1);
            MessageBox.Show(this, "Arquivo salvo com sucesso.\nValide-o no PVA da EFD ICMS/IPI.", "SPED Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SPED Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Caption at (x, y), control 18 pixels lower with size w by h; h defaults to 40.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        Label lbl = UiTheme.RotuloCampo(rotulo); lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl); host.Controls.Add(ctrl);
    }
}
