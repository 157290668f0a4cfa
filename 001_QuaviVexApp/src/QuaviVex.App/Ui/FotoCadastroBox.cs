/*
 * Shows a clickable photo square for a registration form that keeps the photo as a Base64 string
 * and falls back to an icon when that string is empty. Clicks on the panel, the picture or the
 * hint, and the context menu, open a file dialog whose chosen file is converted to Base64 and
 * assigned through the Base64 property. Every assignment to that property rebuilds the displayed
 * bitmap in Atualizar and raises Mudou. The control owns the decoded bitmap and disposes the
 * previous one on each refresh and on Dispose. Avatar is a separate static helper that crops any
 * image into a circle.
 */
using QuaviVex.App.Infra;

namespace QuaviVex.App.Ui;

/// <summary>
/// Quadrado de foto do cadastro (reposiciona-se ao redimensionar).
/// Padrão: ícone correspondente ao slug/emoji informado.
/// Clique → selecionar uma imagem do computador (redimensionada/compactada).
/// </summary>
public sealed class FotoCadastroBox : PainelArredondado
{
    private readonly PictureBox _pic;
    private readonly Label _hint;
    private readonly string _slug;
    private readonly string _emoji;
    private readonly string _titulo;
    /// <summary>
    /// Bitmap decoded from _base64 and owned by this control; it is null while the default icon is
    /// shown, so the icon itself is never disposed here.
    /// </summary>
    private Bitmap? _bmp;

    /// <summary>
    /// Raised after every assignment to Base64, including the Remover foto menu item, even when the
    /// value does not change.
    /// </summary>
    public event EventHandler? Mudou;

    public FotoCadastroBox(string titulo = "Foto", string slugPadrao = "usuario", string emojiPadrao = "👤")
    {
        _slug = slugPadrao;
        _emoji = emojiPadrao;
        _titulo = titulo;
        // Setting Size here can raise OnResize before _pic exists, which is why Posicionar checks
        // for null.
        Size = new Size(158, 172);
        Raio = 12;
        BackColor = Color.White;
        CorBorda = UiTheme.Borda;
        Cursor = Cursors.Hand;

        Controls.Add(new Label { Text = titulo, AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new Point(12, 10), BackColor = Color.Transparent });
        _pic = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Cursor = Cursors.Hand };
        _hint = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Primaria, Font = new Font("Segoe UI", 8f), BackColor = Color.Transparent, Cursor = Cursors.Hand };
        Click += (_, _) => EscolherFoto();
        _pic.Click += (_, _) => EscolherFoto();
        _hint.Click += (_, _) => EscolherFoto();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Trocar foto…", null, (_, _) => EscolherFoto());
        // Assigning an empty string makes Atualizar fall back to the default icon.
        menu.Items.Add("Remover foto", null, (_, _) => Base64 = "");
        ContextMenuStrip = menu; _pic.ContextMenuStrip = menu;

        Controls.Add(_pic); Controls.Add(_hint);
        Posicionar();
        Atualizar();
    }

    private string _base64 = "";
    /// <summary>Valor Base64 (PNG/JPEG) atual da foto, ou vazio (mostra o ícone padrão).</summary>
    public string Base64
    {
        get => _base64;
        // Null is stored as empty, so the getter never returns null.
        set { _base64 = value ?? ""; Atualizar(); Mudou?.Invoke(this, EventArgs.Empty); }
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Posicionar(); }

    private void Posicionar()
    {
        if (_pic == null) return;
        // The picture leaves a 32-pixel band on top for the title label and 38 pixels below for
        // the hint; Math.Max keeps it at least 10 pixels even in a very small box.
        _pic.SetBounds(6, 32, Math.Max(10, Width - 12), Math.Max(10, Height - 70));
        _hint.SetBounds(0, Height - 30, Width, 22);
    }

    private void Atualizar()
    {
        // The picture is detached before the old bitmap is disposed, so the PictureBox never holds
        // a disposed image.
        _pic.Image = null;
        _bmp?.Dispose();
        _bmp = ImagemUtil.BitmapDeBase64(_base64);
        if (_bmp != null) { _pic.Image = _bmp; _hint.Text = "Clique para trocar"; }
        else { _pic.Image = Icones.Obter(_slug, _emoji, 72); _hint.Text = "Clique para adicionar"; }
    }

    private void EscolherFoto()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Selecionar " + _titulo.ToLowerInvariant(),
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Todos os arquivos|*.*"
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // An empty result is treated as an unreadable file and leaves the current photo unchanged.
        string b64 = ImagemUtil.FotoParaBase64(dlg.FileName, 420);
        if (string.IsNullOrEmpty(b64))
        {
            MessageBox.Show(FindForm(), "Não consegui ler essa imagem. Tente outro arquivo (PNG/JPG/WebP).", "Foto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Base64 = b64;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Same detach-then-dispose order as in Atualizar.
            _pic.Image = null;
            _bmp?.Dispose(); _bmp = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>Gera um avatar circular de lado × lado, com a imagem escalada para preencher e recortada em elipse.</summary>
    public static Bitmap Avatar(Image origem, int lado)
    {
        var bmp = new Bitmap(lado, lado);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // k is the larger of the two scale factors, so the image covers the whole square; for
        // example, lado 100 and a 200×100 image give k = 1 and a 200×100 draw at x = -50, with the
        // sides cut off.
        float k = Math.Max((float)lado / origem.Width, (float)lado / origem.Height);
        float w = origem.Width * k, h = origem.Height * k;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // lado - 1 keeps the ellipse edge inside the bitmap, and the clip drops everything outside
        // the circle.
        path.AddEllipse(0, 0, lado - 1, lado - 1);
        g.SetClip(path);
        g.DrawImage(origem, (lado - w) / 2f, (lado - h) / 2f, w, h);
        // The caller owns the returned bitmap and must dispose it.
        return bmp;
    }
}
