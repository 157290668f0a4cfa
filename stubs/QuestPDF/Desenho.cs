// Substituto (stand-in) do QuestPDF para o QuaviVex: fontes, o canvas abstrato (PDF pelo PDFsharp 6.2.4, imagem pelo System.Drawing)
// e o paginador, que faz duas passadas (a primeira só conta as páginas, para "Página X de N").
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using Gdi = System.Drawing;

namespace QuestPDF.Drawing;

internal interface ICanvas
{
    void Retangulo(float x, float y, float l, float a, string cor);
    void Texto(string s, Fonte f, string cor, float x, float linhaBase, float espacamento);
    void Imagem(Imagem img, float x, float y, float l, float a);
    void Salvar();
    void Restaurar();
    void Transladar(float dx, float dy);
    void Rotacionar(float graus);
}

/// <summary>Canvas que não desenha nada: a primeira passada só pagina.</summary>
internal sealed class CanvasNulo : ICanvas
{
    public static readonly CanvasNulo Instancia = new();
    public void Retangulo(float x, float y, float l, float a, string cor) { }
    public void Texto(string s, Fonte f, string cor, float x, float linhaBase, float espacamento) { }
    public void Imagem(Imagem img, float x, float y, float l, float a) { }
    public void Salvar() { }
    public void Restaurar() { }
    public void Transladar(float dx, float dy) { }
    public void Rotacionar(float graus) { }
}

internal sealed class CanvasPdf : ICanvas
{
    readonly XGraphics _g;
    readonly Dictionary<byte[], XImage?> _imagens;
    readonly Stack<XGraphicsState> _pilha = new();

    public CanvasPdf(XGraphics g, Dictionary<byte[], XImage?> imagens) { _g = g; _imagens = imagens; }

    static XBrush Pincel(string cor) { var (a, r, g, b) = Cores.Ler(cor); return new XSolidBrush(XColor.FromArgb(a, r, g, b)); }

    public void Retangulo(float x, float y, float l, float a, string cor)
    {
        if (l > 0 && a > 0) _g.DrawRectangle(Pincel(cor), x, y, l, a);
    }

    public void Texto(string s, Fonte f, string cor, float x, float linhaBase, float espacamento)
    {
        var p = Pincel(cor);
        // Text is drawn with PDFsharp's plain DrawString, and with letter spacing one character at
        // a time, so there is no kerning or ligature shaping between letters, unlike QuestPDF,
        // which shapes text with HarfBuzz.
        if (espacamento == 0) { _g.DrawString(s, f.X, p, x, linhaBase, XStringFormats.BaseLineLeft); return; }
        foreach (var ch in s)
        {
            _g.DrawString(ch.ToString(), f.X, p, x, linhaBase, XStringFormats.BaseLineLeft);
            x += Fontes.Largura(f, ch.ToString(), 0) + espacamento;
        }
    }

    public void Imagem(Imagem img, float x, float y, float l, float a)
    {
        if (!_imagens.TryGetValue(img.Dados, out var xi))
            _imagens[img.Dados] = xi = Carregar(img.Dados);
        // Image data that neither PDFsharp nor System.Drawing can read is skipped with no error
        // and nothing is drawn, here and in CanvasImagem, unlike QuestPDF, which throws when it
        // cannot decode an image.
        if (xi == null) return;
        xi.Interpolate = !img.Nitida;
        _g.DrawImage(xi, x, y, l, a);
    }

    /// <summary>PDFsharp (build Core) lê JPEG, PNG e BMP; o resto é convertido em PNG pelo System.Drawing.</summary>
    static XImage? Carregar(byte[] dados)
    {
        try { return XImage.FromStream(new MemoryStream(dados)); }
        catch
        {
            try
            {
                using var ms = new MemoryStream(dados);
                using var bmp = new Gdi.Bitmap(ms);
                var png = new MemoryStream();
                bmp.Save(png, Gdi.Imaging.ImageFormat.Png);
                png.Position = 0;
                return XImage.FromStream(png);
            }
            catch { return null; }
        }
    }

    public void Salvar() => _pilha.Push(_g.Save());
    public void Restaurar() => _g.Restore(_pilha.Pop());
    public void Transladar(float dx, float dy) => _g.TranslateTransform(dx, dy);
    public void Rotacionar(float graus) => _g.RotateTransform(graus);
}

/// <summary>Canvas do System.Drawing: unidades do mundo em pontos, escaladas para a resolução da imagem.</summary>
internal sealed class CanvasImagem : ICanvas
{
    readonly Gdi.Graphics _g;
    readonly Dictionary<byte[], Gdi.Image?> _imagens;
    readonly Stack<GraphicsState> _pilha = new();
    readonly float _k;

    public CanvasImagem(Gdi.Graphics g, Dictionary<byte[], Gdi.Image?> imagens, float k) { _g = g; _imagens = imagens; _k = k; }

    static Gdi.SolidBrush Pincel(string cor) { var (a, r, g, b) = Cores.Ler(cor); return new Gdi.SolidBrush(Gdi.Color.FromArgb(a, r, g, b)); }

    public void Retangulo(float x, float y, float l, float a, string cor)
    {
        if (l <= 0 || a <= 0) return;
        using var p = Pincel(cor);
        _g.FillRectangle(p, x, y, l, a);
    }

    public void Texto(string s, Fonte f, string cor, float x, float linhaBase, float espacamento)
    {
        var (fonte, asc) = Fontes.FonteGdi(f);
        using var p = Pincel(cor);
        if (espacamento == 0)
        {
            // palavra a palavra, cada uma na posição medida pelo PDFsharp (o GDI+ mede um pouco diferente)
            for (int i = 0, j; i < s.Length; i = j)
            {
                while (i < s.Length && s[i] == ' ') i++;
                j = s.IndexOf(' ', i);
                if (j < 0) j = s.Length;
                if (j > i) _g.DrawString(s.Substring(i, j - i), fonte, p, x + Fontes.Largura(f, s.Substring(0, i), 0), linhaBase - asc, Gdi.StringFormat.GenericTypographic);
            }
            return;
        }
        foreach (var ch in s)
        {
            _g.DrawString(ch.ToString(), fonte, p, x, linhaBase - asc, Gdi.StringFormat.GenericTypographic);
            x += Fontes.Largura(f, ch.ToString(), 0) + espacamento;
        }
    }

    public void Imagem(Imagem img, float x, float y, float l, float a)
    {
        if (!_imagens.TryGetValue(img.Dados, out var im))
        {
            try { im = new Gdi.Bitmap(new MemoryStream(img.Dados)); } catch { im = null; }
            _imagens[img.Dados] = im;
        }
        if (im == null) return;
        bool nitida = img.Nitida && l * _k >= im.Width; // ampliando: sem suavizar; reduzindo, suaviza para não sumir com barras
        _g.InterpolationMode = nitida ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
        _g.PixelOffsetMode = nitida ? PixelOffsetMode.Half : PixelOffsetMode.Default;
        _g.DrawImage(im, new Gdi.RectangleF(x, y, l, a));
    }

    public void Salvar() => _pilha.Push(_g.Save());
    public void Restaurar() => _g.Restore(_pilha.Pop());
    public void Transladar(float dx, float dy) => _g.TranslateTransform(dx, dy);
    public void Rotacionar(float graus) => _g.RotateTransform(graus);
}

internal static class Cores
{
    /// <summary>"#RRGGBB", "#AARRGGBB" ou "#RGB".</summary>
    public static (int A, int R, int G, int B) Ler(string? cor)
    {
        var h = (cor ?? "").Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(ch => new string(ch, 2)));
        if (h.Length == 6) h = "FF" + h;
        // A color that is not 3, 6 or 8 hex digits becomes opaque black in this stub, where
        // QuestPDF rejects an invalid color with an exception.
        if (h.Length != 8 || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return (255, 0, 0, 0);
        return ((int)(v >> 24), (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
    }
}

/// <summary>Uma fonte resolvida num arquivo TrueType, num tamanho.</summary>
internal sealed class Fonte
{
    public XFont X = null!;
    public float Tamanho, Ascendente, Descendente;
    public string Arquivo = "";
    public bool Negrito, Italico;
}

/// <summary>Fontes: as famílias que os documentos pedem viram DejaVu Sans / Serif / Sans Mono (fonts-dejavu-core),
/// ou Arial / Times New Roman / Consolas do Windows quando a DejaVu não existe. Medidas sempre pelo PDFsharp,
/// para o PDF e a imagem terem o mesmo layout.</summary>
internal static class Fontes
{
    static readonly object Trava = new();
    static readonly Dictionary<string, Fonte> _fontes = new();
    static readonly Dictionary<(Fonte, string, float), float> _larguras = new();
    static readonly Dictionary<Fonte, (Gdi.Font, float)> _gdi = new();
    static readonly Dictionary<string, PrivateFontCollection> _colecoes = new();
    static XGraphics? _medidor;

    static readonly string[] Pastas =
    {
        "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF", "/usr/local/share/fonts",
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
    };

    // arquivos por grupo: [normal, negrito, itálico, negrito itálico]
    static readonly Dictionary<string, string[][]> Arquivos = new()
    {
        ["sans"] = new[] { new[] { "DejaVuSans.ttf", "arial.ttf" }, new[] { "DejaVuSans-Bold.ttf", "arialbd.ttf" },
                           new[] { "DejaVuSans-Oblique.ttf", "ariali.ttf" }, new[] { "DejaVuSans-BoldOblique.ttf", "arialbi.ttf" } },
        ["serif"] = new[] { new[] { "DejaVuSerif.ttf", "times.ttf" }, new[] { "DejaVuSerif-Bold.ttf", "timesbd.ttf" },
                            new[] { "DejaVuSerif-Italic.ttf", "timesi.ttf" }, new[] { "DejaVuSerif-BoldItalic.ttf", "timesbi.ttf" } },
        ["mono"] = new[] { new[] { "DejaVuSansMono.ttf", "consola.ttf", "cour.ttf" }, new[] { "DejaVuSansMono-Bold.ttf", "consolab.ttf", "courbd.ttf" },
                           new[] { "DejaVuSansMono-Oblique.ttf", "consolai.ttf", "couri.ttf" }, new[] { "DejaVuSansMono-BoldOblique.ttf", "consolaz.ttf", "courbi.ttf" } },
    };

    static readonly Dictionary<string, string> Familia = new() { ["sans"] = "Arial", ["serif"] = "Times New Roman", ["mono"] = "Courier New" };

    static Fontes()
    {
        try { GlobalFontSettings.FontResolver = new Resolvedor(); } catch (InvalidOperationException) { /* já definido */ }
    }

    static string Grupo(string familia)
    {
        var f = familia.ToLowerInvariant();
        if (f.Contains("mono") || f.Contains("consol") || f.Contains("courier")) return "mono";
        if ((f.Contains("serif") && !f.Contains("sans")) || f.Contains("times") || f.Contains("georgia") || f.Contains("cambria") || f.Contains("garamond"))
            return "serif";
        return "sans";
    }

    static string? Achar(string nome)
    {
        foreach (var p in Pastas)
        {
            if (string.IsNullOrEmpty(p)) continue;
            var c = Path.Combine(p, nome);
            if (File.Exists(c)) return c;
        }
        return null;
    }

    /// <summary>Arquivo e simulações para o grupo e estilo pedidos.</summary>
    static (string arquivo, bool simNegrito, bool simItalico) Resolver(string grupo, bool negrito, bool italico)
    {
        foreach (var g in new[] { grupo, "sans" })
        {
            var tab = Arquivos[g];
            foreach (var (n, i) in new[] { (negrito, italico), (negrito, false), (false, italico), (false, false) })
            {
                var arq = tab[(n ? 1 : 0) + (i ? 2 : 0)].Select(Achar).FirstOrDefault(a => a != null);
                if (arq != null) return (arq, negrito && !n, italico && !i);
            }
        }
        throw new InvalidOperationException("Nenhuma fonte TrueType encontrada (instale fonts-dejavu-core).");
    }

    sealed class Resolvedor : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var (arq, sn, si) = Resolver(Grupo(familyName), isBold, isItalic);
            return new FontResolverInfo(arq, sn, si);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }

    public static Fonte Obter(TextStyle e)
    {
        // A missing family falls back to Lato as in QuestPDF, but every family, Lato included, is
        // drawn with a DejaVu or Windows font of the matching sans, serif or mono group rather
        // than the font asked for, so widths and line breaks differ from QuestPDF's.
        var grupo = Grupo(e.Familias is { Length: > 0 } fs ? fs[0] : "Lato");
        // Weight has only two steps here: 600 and above is bold and anything lower is regular,
        // while QuestPDF uses each weight the font family provides, such as light or semibold.
        bool negrito = (e.Peso ?? 400) >= 600, italico = e.Italico ?? false;
        float tamanho = e.Tamanho ?? 12;
        var chave = $"{grupo}|{negrito}|{italico}|{tamanho}";
        lock (Trava)
        {
            if (_fontes.TryGetValue(chave, out var f)) return f;
            var estilo = (negrito ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (italico ? XFontStyleEx.Italic : XFontStyleEx.Regular);
            var x = new XFont(Familia[grupo], tamanho, estilo, new XPdfFontOptions(PdfFontEncoding.Unicode));
            var m = x.Metrics;
            return _fontes[chave] = new Fonte
            {
                X = x, Tamanho = tamanho, Negrito = negrito, Italico = italico, Arquivo = Resolver(grupo, negrito, italico).arquivo,
                Ascendente = tamanho * (float)m.Ascent / m.UnitsPerEm, Descendente = tamanho * (float)Math.Abs(m.Descent) / m.UnitsPerEm
            };
        }
    }

    public static float Largura(Fonte f, string s, float espacamento)
    {
        if (s.Length == 0) return 0;
        lock (Trava)
        {
            if (_larguras.TryGetValue((f, s, espacamento), out var w)) return w;
            _medidor ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            w = (float)_medidor.MeasureString(s, f.X).Width + espacamento * f.Tamanho * s.Length;
            if (_larguras.Count > 200_000) _larguras.Clear();
            return _larguras[(f, s, espacamento)] = w;
        }
    }

    /// <summary>A mesma fonte no System.Drawing (carregada do mesmo arquivo) e o seu ascendente em pontos.</summary>
    public static (Gdi.Font, float) FonteGdi(Fonte f)
    {
        lock (Trava)
        {
            if (_gdi.TryGetValue(f, out var r)) return r;
            if (!_colecoes.TryGetValue(f.Arquivo, out var col))
            {
                col = new PrivateFontCollection();
                col.AddFontFile(f.Arquivo);
                _colecoes[f.Arquivo] = col;
            }
            var fam = col.Families[0];
            // libgdiplus só desenha bem famílias instaladas: se a família do arquivo estiver instalada, usa essa
            try { if (new InstalledFontCollection().Families.Any(x => x.Name == fam.Name)) fam = new Gdi.FontFamily(fam.Name); } catch (ArgumentException) { }
            var estilo = (f.Negrito ? Gdi.FontStyle.Bold : 0) | (f.Italico ? Gdi.FontStyle.Italic : 0);
            if (!fam.IsStyleAvailable(estilo))
                estilo = new[] { Gdi.FontStyle.Bold, Gdi.FontStyle.Italic, Gdi.FontStyle.Bold | Gdi.FontStyle.Italic, Gdi.FontStyle.Regular }
                    .FirstOrDefault(fam.IsStyleAvailable);
            var fonte = new Gdi.Font(fam, f.Tamanho, estilo, Gdi.GraphicsUnit.Pixel);
            float asc;
            try { asc = f.Tamanho * fam.GetCellAscent(estilo) / fam.GetEmHeight(estilo); }
            catch (ArgumentException) { asc = f.Ascendente; } // libgdiplus não mede famílias privadas
            return _gdi[f] = (fonte, asc);
        }
    }
}

/// <summary>Uma página (seção) do documento: tamanho, margem, estilo padrão e as quatro camadas.</summary>
internal sealed class Pagina
{
    public float Largura = 595.4f, Altura = 842f, Margem;
    public TextStyle Estilo = TextStyle.Vazio;
    public readonly Recipiente Cabecalho = new(), Conteudo = new(), Rodape = new(), Frente = new();
}

internal static class Renderizador
{
    /// <summary>Pagina as seções, abrindo um canvas por página; devolve o número de páginas.</summary>
    static int Paginar(List<Pagina> secoes, int total, Func<Pagina, ICanvas>? abrir, Action? fechar)
    {
        var c = new Contexto { TotalPaginas = total };
        foreach (var s in secoes)
        {
            s.Conteudo.Reiniciar();
            c.Estilo = s.Estilo.Sobre(TextStyle.Padrao);
            float m = s.Margem, l = Math.Max(0, s.Largura - 2 * m), h = Math.Max(0, s.Altura - 2 * m);
            for (int n = 0; ; n++)
            {
                c.Pagina++;
                c.Canvas = abrir?.Invoke(s) ?? CanvasNulo.Instancia;
                s.Cabecalho.Reiniciar(); s.Rodape.Reiniciar(); s.Frente.Reiniciar();
                c.Forcar = true;
                var pc = s.Cabecalho.Medir(c, l, h);
                float hc = pc.Desenha ? pc.A : 0;
                var pr = s.Rodape.Medir(c, l, Math.Max(0, h - hc));
                float hr = pr.Desenha ? pr.A : 0, ac = Math.Max(0, h - hc - hr);
                c.Forcar = false;
                var p = s.Conteudo.Medir(c, l, ac);
                // Content that does not fit in the space is measured again with forcing on and
                // drawn anyway, where QuestPDF throws a layout exception for an element that can
                // never fit.
                if (p.Tipo == TipoPlano.NaoCabe) { c.Forcar = true; p = s.Conteudo.Medir(c, l, ac); }
                if (p.Desenha) s.Conteudo.Desenhar(c, m, m + hc, l, ac);
                c.Forcar = true;
                if (pc.Desenha) s.Cabecalho.Desenhar(c, m, m, l, hc);
                if (pr.Desenha) s.Rodape.Desenhar(c, m, m + h - hr, l, hr);
                if (s.Frente.Medir(c, s.Largura, s.Altura).Desenha) s.Frente.Desenhar(c, 0, 0, s.Largura, s.Altura);
                c.Forcar = false;
                fechar?.Invoke();
                // A section ends after at most 5001 pages even if content remains, where QuestPDF
                // raises a layout error for content that never finishes.
                if (p.Tipo != TipoPlano.Parcial || n >= 5000) break;
            }
        }
        return c.Pagina;
    }

    public static byte[] Pdf(List<Pagina> secoes)
    {
        int total = Paginar(secoes, 0, null, null);
        var pdf = new PdfDocument();
        pdf.Info.Creator = "QuaviVex";
        var imagens = new Dictionary<byte[], XImage?>();
        XGraphics? g = null;
        Paginar(secoes, total, s =>
        {
            var pg = pdf.AddPage();
            pg.Width = XUnit.FromPoint(s.Largura);
            pg.Height = XUnit.FromPoint(s.Altura);
            g = XGraphics.FromPdfPage(pg);
            return new CanvasPdf(g, imagens);
        }, () => g?.Dispose());
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    public static List<byte[]> Imagens(List<Pagina> secoes, int dpi, ImageFormat formato)
    {
        if (dpi <= 0) dpi = 144;
        int total = Paginar(secoes, 0, null, null);
        var lista = new List<byte[]>();
        var imagens = new Dictionary<byte[], Gdi.Image?>();
        Gdi.Bitmap? bmp = null;
        Gdi.Graphics? g = null;
        Paginar(secoes, total, s =>
        {
            float k = dpi / 72f;
            bmp = new Gdi.Bitmap(Math.Max(1, (int)Math.Round(s.Largura * k)), Math.Max(1, (int)Math.Round(s.Altura * k)), Gdi.Imaging.PixelFormat.Format24bppRgb);
            bmp.SetResolution(dpi, dpi);
            g = Gdi.Graphics.FromImage(bmp);
            g.Clear(Gdi.Color.White);
            g.PageUnit = Gdi.GraphicsUnit.Pixel;
            g.ScaleTransform(k, k);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            return new CanvasImagem(g, imagens, k);
        }, () =>
        {
            g!.Dispose();
            using var ms = new MemoryStream();
            // Webp falls through to PNG in this stub, unlike QuestPDF, which encodes WebP when
            // asked.
            bmp!.Save(ms, formato == ImageFormat.Jpeg ? Gdi.Imaging.ImageFormat.Jpeg : Gdi.Imaging.ImageFormat.Png);
            bmp.Dispose();
            lista.Add(ms.ToArray());
        });
        foreach (var im in imagens.Values) im?.Dispose();
        return lista;
    }
}
