namespace QuaviVex.App.Ui;

using System.Drawing;
using QuaviVex.Core.Data;
using Svg;

/// <summary>
/// Ícones do menu com arte (PNG ou SVG) quando a arte está em Dados/Icones/{slug}; senão cai no emoji.
/// </summary>
public static class Icones
{
    /// <summary>
    /// The key includes size and tint colour, and every caller gets the same instance for a key, so
    /// a returned bitmap is shared.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> _cache = new();
    /// <summary>
    /// Null is cached too, so a missing or unreadable SVG is not searched for again while the
    /// process runs.
    /// </summary>
    private static readonly Dictionary<string, SvgDocument?> _svgCache = new();

    /// <summary>Dados\Icones e {app}\Icones entram na lista, e o de Dados tem prioridade.</summary>
    private static IEnumerable<string> Pastas =>
        new[] { Path.Combine(Db.RaizDados, "Icones"), Path.Combine(AppContext.BaseDirectory, "Icones") };

    private static SvgDocument? CarregarSvg(string slug)
    {
        // Lookup and store take the lock separately, so two threads may both load the same slug;
        // the last store wins.
        lock (_svgCache) if (_svgCache.TryGetValue(slug, out var cacheado)) return cacheado;
        SvgDocument? doc = null;
        try
        {
            foreach (var pasta in Pastas)
            {
                var caminho = Path.Combine(pasta, slug + ".svg");
                // The first folder that has the file wins, so Dados overrides the app folder.
                if (File.Exists(caminho)) { doc = SvgDocument.Open(caminho); break; }
            }
        }
        catch { doc = null; }
        // A failed load is stored as null, giving the same result as no file.
        lock (_svgCache) _svgCache[slug] = doc;
        return doc;
    }

    /// <summary>Se a chave tem arte em Dados/Icones (SVG/PNG); senão o ícone é emoji.</summary>
    public static bool TemArte(string? slug) =>
        !string.IsNullOrWhiteSpace(slug) && Pastas.Any(p =>
            File.Exists(Path.Combine(p, slug + ".png")) || File.Exists(Path.Combine(p, slug + ".svg")));

    private static Bitmap? CarregarPng(string slug, int tamanho)
    {
        // PNG tem preferência sobre o SVG e o emoji.
        try
        {
            foreach (var pasta in Pastas)
            {
                var png = Path.Combine(pasta, slug + ".png");
                if (!File.Exists(png)) continue;
                using var src = new Bitmap(png);
                // Always drawn square at tamanho×tamanho, so art that is not square gets
                // stretched.
                var dst = new Bitmap(tamanho, tamanho);
                using var g = Graphics.FromImage(dst);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, tamanho, tamanho));
                return dst;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Imagem de Dados/Icones (ou {app}/Icones) pelo nome com extensão — o tamanho vem do
    /// arquivo, NÃO é esticado. Dados é procurada primeiro. null se não existir ou não abrir.</summary>
    public static Image? Arquivo(string nomeComExtensao)
    {
        try
        {
            foreach (var pasta in Pastas)
            {
                var caminho = Path.Combine(pasta, nomeComExtensao);
                if (!File.Exists(caminho)) continue;
                using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read);
                // GDI+ needs the stream for the image's whole lifetime, so it is copied into a new
                // Bitmap before the stream is closed.
                using var imagem = Image.FromStream(fs);               // cria a imagem sem travar o arquivo
                return new Bitmap(imagem);                             // cópia, com o tamanho ORIGINAL
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Bitmap do ícone de uma chave: PNG ou SVG se houver arte, senão emoji.
    /// Cacheado em memória por (chave, tamanho) para repintura ser rápida.
    /// Se <paramref name="corEmoji"/> for informado, o emoji é tingido com essa cor.
    /// </summary>
    public static Bitmap Obter(string? slug, string emojiFallback, int tamanho, Color? corEmoji = null)
    {
        // With a slug the key ignores emojiFallback, and without one it ignores the slug. Example:
        // slug "vendas", size 24, black tint gives "vendas@24#-16777216".
        var baseKey = string.IsNullOrWhiteSpace(slug) ? $"emoji:{emojiFallback}@{tamanho}" : $"{slug}@{tamanho}";
        var key = corEmoji is { } c ? $"{baseKey}#{c.ToArgb()}" : baseKey;
        lock (_cache) if (_cache.TryGetValue(key, out var ja)) return ja;

        Bitmap? bmp = null;
        if (!string.IsNullOrWhiteSpace(slug))
            bmp = CarregarPng(slug, tamanho);

        if (bmp is null)
        {
            var doc = string.IsNullOrWhiteSpace(slug) ? null : CarregarSvg(slug);
            if (doc is not null)
            {
                // SvgDocument instances are cached and shared, so drawing is serialised per
                // document.
                try { lock (doc) { bmp = doc.Draw(tamanho, tamanho); } }
                catch { bmp = DesenharEmoji(emojiFallback, tamanho, corEmoji); }
            }
            else
            {
                bmp = DesenharEmoji(emojiFallback, tamanho, corEmoji);
            }
        }

        lock (_cache)
        {
            // Another thread may have stored this key while we were rendering. Keep its bitmap and
            // dispose ours so every caller shares one instance.
            if (_cache.TryGetValue(key, out var existente)) { bmp.Dispose(); return existente; }
            _cache[key] = bmp;
            return bmp;
        }
    }

    private static Bitmap DesenharEmoji(string emoji, int tamanho, Color? cor = null)
    {
        var bmp = new Bitmap(tamanho, tamanho);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // The glyph is 62% of the tile, e.g. 32 px gives a 19.84 px font, leaving margin for
            // the glyph's overhang.
            using var font = new Font("Segoe UI Emoji", tamanho * 0.62f, GraphicsUnit.Pixel);
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(emoji, font, Brushes.Black, new RectangleF(0, 0, tamanho, tamanho), fmt);
        }

        if (cor is null) return bmp;

        // Emojis são coloridos — extrai só a silhueta (alfa) e preenche com a cor desejada.
        var tinted = new Bitmap(tamanho, tamanho);
        using var g2 = Graphics.FromImage(tinted);
        g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // RGB inputs are zeroed and the last row adds the tint as a constant, while alpha passes
        // through. Every pixel becomes the tint colour with the emoji's own transparency.
        var cm = new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new[] { 0f, 0f, 0f, 0f, 0f },
            new[] { 0f, 0f, 0f, 0f, 0f },
            new[] { 0f, 0f, 0f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { cor.Value.R / 255f, cor.Value.G / 255f, cor.Value.B / 255f, 0f, 1f },
        });
        using (var ia = new System.Drawing.Imaging.ImageAttributes())
        {
            ia.SetColorMatrix(cm);
            g2.DrawImage(bmp, new Rectangle(0, 0, tamanho, tamanho), 0, 0, tamanho, tamanho,
                         GraphicsUnit.Pixel, ia);
        }
        // Only the tinted copy is returned, so the untinted one is released here.
        bmp.Dispose();
        return tinted;
    }
}
