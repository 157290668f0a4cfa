using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using QuaviVex.Core;

namespace QuaviVex.App.Ui;

/// <summary>
/// Visualizador de XML — exibe o XML bruto de qualquer documento fiscal (NF-e/NFC-e envio,
/// recebido, cancelado, carta de correção, evento etc.) formatado e colorido por tag,
/// com "Ver DANFE" (para NF-e modelo 55), copiar e salvar.
/// </summary>
public sealed class XmlViewerDialog : Form
{
    private readonly RichTextBox _rtb;
    private readonly string _xml;

    /// <summary>
    /// Null XML is treated as empty.
    /// </summary>
    public XmlViewerDialog(string xml, string titulo, bool permitirDanfe = true)
    {
        _xml = xml ?? "";
        Text = "Visualizador de XML — " + titulo;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        UiTheme.TornarResponsivo(this, 920, 720, 640, 460);

        var cab = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Primaria, Padding = new Padding(20, 0, 12, 0) };
        cab.Controls.Add(new Label { Text = titulo, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12.5f), TextAlign = ContentAlignment.MiddleLeft });

        var rod = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        rod.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var botoes = new System.Collections.Generic.List<Button>();
        // DANFE só para NF-e modelo 55 (a NFC-e, modelo 65, não tem).
        var tipoNfeVenda = _xml.Contains("infNFe", StringComparison.OrdinalIgnoreCase) && _xml.Contains("<mod>55</mod>");
        if (permitirDanfe && tipoNfeVenda)
        {
            var dbtn = UiTheme.BotaoPrimario("Ver DANFE", UiTheme.Acento); dbtn.Width = 150;
            dbtn.Click += (_, _) => VerDanfe(); botoes.Add(dbtn);
        }
        var copiar = UiTheme.BotaoSecundario("Copiar XML"); copiar.Width = 150;
        // Copies the formatted text on screen, not the raw XML; clipboard failures are ignored.
        copiar.Click += (_, _) => { try { Clipboard.SetText(_rtb.Text); } catch { } };
        var salvar = UiTheme.BotaoSecundario("Salvar XML"); salvar.Width = 150;
        salvar.Click += (_, _) => Salvar();
        var fechar = UiTheme.BotaoSecundario("Fechar"); fechar.Width = 120;
        fechar.Click += (_, _) => Close();
        botoes.Add(copiar); botoes.Add(salvar); botoes.Add(fechar);
        rod.Controls.Add(UiTheme.BarraDireita(botoes.ToArray()));

        _rtb = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 10f), WordWrap = false, BackColor = Color.White, DetectUrls = false, HideSelection = false };
        var card = new PainelArredondado { Dock = DockStyle.Fill, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White, Padding = new Padding(10) };
        card.Controls.Add(_rtb);
        var raiz = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(14, 10, 14, 10) };
        raiz.Controls.Add(card);

        // The Fill panel is added before the docked footer and header so it gets only the space
        // they leave.
        Controls.Add(raiz);
        Controls.Add(rod);
        Controls.Add(cab);
        CancelButton = fechar;
        Load += (_, _) => Preencher();
    }

    // Cores do destaque por tag: tags em azul, conteúdo em cinza-escuro (legível), comentários claros.
    private static readonly Color CorTag = Color.FromArgb(37, 99, 235);
    private static readonly Color CorTexto = Color.FromArgb(30, 41, 59);
    private static readonly Color CorComent = Color.FromArgb(120, 130, 145);

    private void Preencher()
    {
        string formatado;
        // XDocument.ToString re-indents but omits the XML declaration. Text that fails to parse is
        // shown unchanged.
        try { formatado = XDocument.Parse(_xml).ToString(SaveOptions.None); }
        catch { formatado = _xml; } // se não for XML válido, mostra como veio
        Colorir(formatado);
        _rtb.SelectionStart = 0;
        _rtb.ScrollToCaret();
    }

    /// <summary>Escreve o XML no controle, segmentando em &lt;tags&gt; e texto corrido com cores distintas.</summary>
    private void Colorir(string xml)
    {
        _rtb.Clear();
        // anexa um bloco ao final do texto com a cor indicada
        void Add(string s, Color c)
        {
            // An empty selection at the end carries the colour into the appended text.
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.SelectionLength = 0;
            _rtb.SelectionColor = c;
            _rtb.AppendText(s);
        }
        int i = 0;
        while (i < xml.Length)
        {
            int lt = xml.IndexOf('<', i);
            if (lt < 0) { Add(xml.Substring(i), CorTexto); break; } // resto: texto corrido (conteúdo das tags)
            if (lt > i) Add(xml.Substring(i, lt - i), CorTexto);     // trecho entre a tag anterior e esta
            int gt = xml.IndexOf('>', lt);
            // An unclosed '<' colours the rest of the text as a tag.
            if (gt < 0) { Add(xml.Substring(lt), CorTag); break; }
            var tag = xml.Substring(lt, gt - lt + 1);
            // Any <...> segment is a tag; only segments starting with "<!--" get the comment
            // colour.
            Add(tag, tag.StartsWith("<!--") ? CorComent : CorTag);   // a tag INTEIRA em azul (abre/fecha/auto)
            i = gt + 1;
        }
        _rtb.SelectionStart = 0; // volta ao início
    }

    private void VerDanfe()
    {
        try
        {
            // Any failure building the document is shown as a warning and the dialog stays open.
            using var d = new DanfeViewerDialog(DanfePdf.DocumentoDeXml(_xml), _xml, "NF-e", "danfe", "DANFE");
            d.ShowDialog(this);
        }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível gerar a DANFE:\n\n" + ex.Message, "DANFE", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Salvar()
    {
        using var dlg = new SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = "documento.xml" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Saves the raw XML as received, not the formatted view.
        try { System.IO.File.WriteAllText(dlg.FileName, _xml); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Salvar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
