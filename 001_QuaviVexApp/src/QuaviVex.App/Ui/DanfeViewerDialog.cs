/*
 * Shows a QuestPDF document as a scrollable stack of page images in a WinForms window, and lets
 * the user print those images, save the document as PDF, and save or view an accompanying XML
 * string. The constructor only builds the title bar, page panel and button bar; rasterizing waits
 * until the form is first shown, when each page is rendered to PNG and copied into bitmaps kept in
 * _imagens. Those same bitmaps drive both the on-screen layout and printing, so printing does
 * nothing until at least one page has been rendered.
 */
using System.Drawing.Printing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

public sealed class DanfeViewerDialog : Form
{
    private readonly IDocument _doc;
    private readonly string _xml;
    private readonly string _nome;
    /// <summary>
    /// Bitmaps owned by this form, in page order; shared by LayoutPaginas and Imprimir, and
    /// disposed both on re-render and when the form closes.
    /// </summary>
    private readonly List<Image> _imagens = new();
    private readonly Panel _paginas;
    private readonly string _rotulo;

    public DanfeViewerDialog(IDocument doc, string xml, string titulo, string nomeArquivo, string rotuloDoc = "DANFE")
    {
        _paginas = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(82, 88, 100) };
        _doc = doc;
        _xml = xml ?? "";
        // These fallbacks become the suggested file names in the PDF and XML save dialogs.
        _nome = string.IsNullOrWhiteSpace(nomeArquivo) ? "DOCUMENTO" : nomeArquivo;
        _rotulo = string.IsNullOrWhiteSpace(rotuloDoc) ? "DANFE" : rotuloDoc;
        Text = $"{_rotulo} — {titulo}";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        UiTheme.TornarResponsivo(this, 980, 860, 720, 560);

        Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Primaria, Padding = new Padding(20, 0, 12, 0) };
        toolbar.Controls.Add(new Label { Text = titulo, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12.5f), TextAlign = ContentAlignment.MiddleLeft });

        Panel barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        Button imprimir = UiTheme.BotaoPrimario($"Imprimir {_rotulo}  (Ctrl+P)");
        imprimir.Width = 238;
        imprimir.Click += (_, _) => Imprimir();
        Button pdf = UiTheme.BotaoSecundario("Salvar PDF  (Ctrl+S)");
        pdf.Width = 196;
        pdf.Click += (_, _) => SalvarPdf();
        Button botaoXml = UiTheme.BotaoSecundario("Salvar XML");
        botaoXml.Width = 150;
        botaoXml.Click += (_, _) => SalvarXml();
        Button verXml = UiTheme.BotaoSecundario("Ver XML");
        verXml.Width = 128;
        verXml.Click += (_, _) => VerXml();
        Button fechar = UiTheme.BotaoSecundario("Fechar");
        fechar.Width = 120;
        fechar.Click += (_, _) => Close();
        // The XML buttons appear only when XML text was supplied; SalvarXml and VerXml still
        // repeat the check themselves.
        barra.Controls.Add(UiTheme.BarraDireita(string.IsNullOrWhiteSpace(_xml)
            ? new Control[] { imprimir, pdf, fechar }
            : new Control[] { imprimir, pdf, botaoXml, verXml, fechar }));

        // Controls added later are docked first, so toolbar and barra claim the top and bottom
        // edges and _paginas fills what remains.
        Controls.Add(_paginas);
        Controls.Add(barra);
        Controls.Add(toolbar);
        CancelButton = fechar;

        _paginas.Resize += (_, _) => LayoutPaginas();
        // Rendering is deferred until the form is displayed, so the wait cursor and any error box
        // have a visible owner.
        Shown += (_, _) => Renderizar();
        FormClosed += (_, _) => { foreach (Image img in _imagens) img.Dispose(); };
    }

    private void Renderizar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            _paginas.Controls.Clear();
            foreach (Image img in _imagens) img.Dispose();
            _imagens.Clear();
            ImageGenerationSettings settings = new ImageGenerationSettings
            {
                RasterDpi = 160,
                ImageFormat = ImageFormat.Png
            };
            // GDI+ needs the source stream to stay open for a Bitmap built from it, so each page
            // is copied into an independent Bitmap before the stream is disposed.
            foreach (byte[] bytes in _doc.GenerateImages(settings))
            using (var ms = new MemoryStream(bytes))
            using (var origem = new Bitmap(ms))
            {
                Bitmap bmp = new Bitmap(origem);
                _imagens.Add(bmp);
                // The Tag stores the height-to-width ratio so LayoutPaginas can rescale without
                // reading the image; an A4 page is about 1.414.
                PictureBox pb = new PictureBox { Image = bmp, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Tag = (double)bmp.Height / bmp.Width };
                _paginas.Controls.Add(pb);
            }
            if (_imagens.Count == 0)
                _paginas.Controls.Add(new Label { Text = "Não há páginas para exibir.", ForeColor = Color.White, AutoSize = true, Location = new Point(20, 20) });
            LayoutPaginas();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível renderizar a DANFE:\n\n" + ex.Message, "DANFE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void LayoutPaginas()
    {
        int contornos = 40;
        // Page width is the panel width minus 40, clamped to 360..1100; a 900 px panel gives 860
        // px centred at left 20, while a 300 px panel still gives 360 px at left 20 and scrolls
        // sideways.
        int largura = Math.Min(Math.Max(360, _paginas.ClientSize.Width - contornos), 1100);
        int y = 20;
        _paginas.SuspendLayout();
        foreach (Control c in _paginas.Controls)
        {
            // Only page boxes carrying a ratio are positioned; the empty-state label keeps its
            // fixed location.
            if (c is PictureBox pb && pb.Tag is double fator)
            {
                pb.Width = largura;
                pb.Height = (int)(largura * fator);
                pb.Left = Math.Max(20, (_paginas.ClientSize.Width - largura) / 2);
                pb.Top = y;
                // Pages stack vertically with an 18 px gap; AutoScroll derives the scroll range
                // from these positions.
                y += pb.Height + 18;
            }
        }
        _paginas.ResumeLayout();
    }

    private void Imprimir()
    {
        if (_imagens.Count == 0) return;
        using PrintDocument doc = new PrintDocument();
        doc.OriginAtMargins = false;
        // Setting margins can throw when no usable printer is configured, and printing proceeds
        // with the default margins.
        try { doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0); } catch { }
        // The handler captures idx and advances it once per printed page, asking for another page
        // until the last bitmap has been drawn.
        int idx = 0;
        doc.PrintPage += (_, e) =>
        {
            Image img = _imagens[idx];
            Rectangle area = e.MarginBounds;
            // If the margin bounds are empty, the full page area is used instead.
            if (area.Width <= 0 || area.Height <= 0) area = e.PageBounds;
            // The smaller of the two ratios fits the whole page while keeping its aspect; a
            // 1323x1871 image in an 827x1169 area scales by about 0.6248 to 826x1169 and is
            // centred.
            double escala = Math.Min((double)area.Width / img.Width, (double)area.Height / img.Height);
            int w = Math.Max(1, (int)(img.Width * escala));
            int h = Math.Max(1, (int)(img.Height * escala));
            Rectangle destino = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(img, destino, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
            e.HasMorePages = ++idx < _imagens.Count;
        };
        using PrintDialog dialog = new PrintDialog { Document = doc, UseEXDialog = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { doc.Print(); }
        catch (Exception ex) { MessageBox.Show(this, "Erro ao imprimir:\n\n" + ex.Message, "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void SalvarPdf()
    {
        using SaveFileDialog salvar = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = _nome + ".pdf" };
        if (salvar.ShowDialog(this) != DialogResult.OK) return;
        // The PDF is regenerated from the QuestPDF document, not built from the on-screen bitmaps.
        try { _doc.GeneratePdf(salvar.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "Erro ao salvar o PDF:\n\n" + ex.Message, "Salvar PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void SalvarXml()
    {
        if (string.IsNullOrWhiteSpace(_xml))
        {
            MessageBox.Show(this, "Este documento não tem XML associado.", "Salvar XML", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using SaveFileDialog salvar = new SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = _nome + ".xml" };
        if (salvar.ShowDialog(this) != DialogResult.OK) return;
        try { File.WriteAllText(salvar.FileName, _xml); }
        catch (Exception ex) { MessageBox.Show(this, "Erro ao salvar o XML:\n\n" + ex.Message, "Salvar XML", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Ctrl+P and Ctrl+S are caught here before the focused control sees them, and returning true
    /// consumes the keystroke.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.P)) { Imprimir(); return true; }
        if (keyData == (Keys.Control | Keys.S)) { SalvarPdf(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void VerXml()
    {
        if (string.IsNullOrWhiteSpace(_xml))
        {
            MessageBox.Show(this, "Este documento não tem XML associado.", "Ver XML", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using XmlViewerDialog dialog = new XmlViewerDialog(_xml, "XML do documento", false);
        dialog.ShowDialog(this);
    }
}
