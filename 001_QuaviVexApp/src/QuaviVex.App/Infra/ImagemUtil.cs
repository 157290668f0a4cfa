using SkiaSharp;

namespace QuaviVex.App.Infra;

/// <summary>
/// Carregamento de imagens do usuário (logo) com suporte a WebP.
/// O System.Drawing.Image do Windows NÃO abre WebP — por isso um logo nesse
/// formato travava o cadastro da empresa (a tela fechava ao selecionar).
/// Usa o Skia (SkiaSharp) como fallback confiável.
/// </summary>
public static class ImagemUtil
{
    /// <summary>Filtro padrão de arquivos de imagem para OpenFileDialog.</summary>
    public const string FiltroDialogo =
        "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Todos os arquivos|*.*";

    /// <summary>
    /// Bitmap compatível com WinForms a partir de um arquivo (aceita WebP).
    /// Sempre clona o bitmap retornado, evitando que
    /// o Dispose do fallback Skia quebre o GDI+ do WinForms.
    /// </summary>
    public static System.Drawing.Bitmap? CarregarArquivo(string caminho)
    {
        // A .webp path skips GDI+ and goes straight to Skia. Any other extension tries GDI+ first
        // and only falls back to Skia if FromFile throws.
        if (!ehWebp(caminho))
            try
            {
                using var raw = System.Drawing.Image.FromFile(caminho);
                // FromFile keeps the file locked while the Image lives. Copying into a new Bitmap
                // lets raw be disposed here, which releases the file.
                return new System.Drawing.Bitmap(raw);
            }
            catch { /* formato não suportado pelo GDI+: cai no Skia */ }

        // Decode returns null for data it cannot read. That becomes an exception, which
        // TentarCarregarArquivo turns into null.
        using var sk = SKBitmap.Decode(caminho)
            ?? throw new InvalidOperationException("Formato de imagem não suportado ou arquivo inválido.");
        return DeSkia(sk);
    }

    /// <summary>Carrega uma imagem do disco se o caminho existir (null caso contrário, sem lançar exceção).</summary>
    public static System.Drawing.Bitmap? TentarCarregarArquivo(string? caminho)
    {
        // A blank path or a missing file returns null without reaching either decoder.
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) return null;
        try { return CarregarArquivo(caminho); }
        catch { return null; /* logo inválido não deve quebrar a tela */ }
    }

    /// <summary>Bitmap a partir de bytes (logo embarcada). Aceita WebP.</summary>
    public static System.Drawing.Bitmap CarregarBytes(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            // GDI+ needs the stream open for the Image's whole lifetime, so the Bitmap copy is
            // made before ms is disposed.
            using var raw = System.Drawing.Image.FromStream(ms);
            return new System.Drawing.Bitmap(raw);
        }
        catch { /* formato não suportado pelo GDI+: cai no Skia */ }

        using var sk = SKBitmap.Decode(bytes)
            ?? throw new InvalidOperationException("Imagem inválida.");
        return DeSkia(sk);
    }

    /// <summary>
    /// Bytes para SALVAR em documento (nota/PDF): garante PNG/JPEG. Se já for
    /// PNG/JPEG, devolve os bytes originais; se for WebP (ou outro formato que
    /// o documento não aceite dentro), re-codifica via Skia.
    /// </summary>
    public static byte[]? BytesParaDocumento(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) return null;
        try
        {
            // Only the .webp extension triggers re-encoding. Every other file is returned byte for
            // byte, whatever its real format.
            if (!ehWebp(caminho)) return File.ReadAllBytes(caminho);
            using var sk = SKBitmap.Decode(caminho);
            if (sk == null) return null;
            using var img = SKImage.FromBitmap(sk);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch { return null; }
    }

    /// <summary>Arquivo de imagem -> Base64 (PNG/JPEG) para salvar no banco. "" se falhar.</summary>
    public static string ArquivoParaBase64(string? caminho)
    {
        var bytes = BytesParaDocumento(caminho);
        // Null and zero-length bytes both give "", so callers only need to test for an empty
        // string.
        return bytes is { Length: > 0 } ? Convert.ToBase64String(bytes) : "";
    }

    /// <summary>
    /// Migração silenciosa: logo ainda só como ARQUIVO (LogoPath) e sem imagem no
    /// banco → copia os bytes para Empresa.LogoImagem (PNG/JPEG). Assim a logo
    /// continua valendo no app de CELULAR, que não tem esse arquivo no disco.
    /// </summary>
    public static void GarantirLogoEmbarcada()
    {
        try
        {
            var emp = QuaviVex.Core.Data.EmpresaRepositorio.Atual();
            if (emp.Id == 0) return;                                          // sem cadastro
            if (!string.IsNullOrWhiteSpace(emp.LogoImagem)) return;            // já embarcada
            if (string.IsNullOrWhiteSpace(emp.LogoPath) || !File.Exists(emp.LogoPath)) return;
            var b64 = ArquivoParaBase64(emp.LogoPath);
            // An empty result means the conversion failed, and an empty value is never saved over
            // the database field.
            if (string.IsNullOrEmpty(b64)) return;
            emp.LogoImagem = b64;
            QuaviVex.Core.Data.EmpresaRepositorio.Salvar(emp);
        }
        catch { /* não é fatal */ }
    }

    /// <summary>Bitmap de exibição: imagem do banco (mobile/portátil); senão o arquivo legado.</summary>
    public static System.Drawing.Bitmap? LogoBitmap(QuaviVex.Core.Models.Empresa emp)
    {
        // Invalid Base64 or undecodable bytes fall through to the file, so a corrupt database
        // value does not hide a readable file.
        if (!string.IsNullOrWhiteSpace(emp.LogoImagem))
            try { return CarregarBytes(Convert.FromBase64String(emp.LogoImagem)); }
            catch { /* cai no arquivo */ }
        return TentarCarregarArquivo(emp.LogoPath);
    }

    /// <summary>Bytes para documentos (PDF/NFC-e): imagem do banco; senão arquivo legado.</summary>
    public static byte[]? LogoBytesDocumento(QuaviVex.Core.Models.Empresa emp)
    {
        if (!string.IsNullOrWhiteSpace(emp.LogoImagem))
            try { return NormalizarParaDocumento(Convert.FromBase64String(emp.LogoImagem)); }
            catch { /* cai no arquivo */ }
        return BytesParaDocumento(emp.LogoPath);
    }

    /// <summary>
    /// Garante PNG/JPEG para documento a partir de bytes (ex.: logo do banco).
    /// Se já for decodificável pelo GDI+, devolve os bytes originais; senão re-codifica via Skia.
    /// </summary>
    public static byte[]? NormalizarParaDocumento(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            // GDI+ decoding is only a format probe here. The image is discarded and any format
            // GDI+ opens passes through unchanged.
            using (var tmp = System.Drawing.Image.FromStream(ms)) { }
            return bytes;
        }
        catch { }
        try
        {
            using var sk = SKBitmap.Decode(bytes);
            if (sk == null) return null;
            using var img = SKImage.FromBitmap(sk);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Reduz e codifica uma foto em Base64 PNG,
    /// mantendo o maior lado em <paramref name="maxLado"/> (economiza espaço no banco).
    /// Retorna "" se o arquivo não existir ou não abrir.
    /// </summary>
    public static string FotoParaBase64(string? caminho, int maxLado = 420)
    {
        var bmp = TentarCarregarArquivo(caminho);
        if (bmp == null) return "";
        using (bmp)
        {
            try
            {
                // Example: 1000x600 with maxLado 420 gives escala 0.42 and a 420x252 result.
                // Math.Min caps escala at 1.0, so a 300x200 photo is never enlarged.
                double escala = Math.Min(1.0, (double)maxLado / Math.Max(bmp.Width, bmp.Height));
                // Math.Max keeps extreme shapes from hitting zero: 5000x2 scales to 420x0.168,
                // which becomes 420x1.
                int w = Math.Max(1, (int)Math.Round(bmp.Width * escala));
                int h = Math.Max(1, (int)Math.Round(bmp.Height * escala));
                using var redux = new System.Drawing.Bitmap(w, h);
                using (var g = System.Drawing.Graphics.FromImage(redux))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(bmp, 0, 0, w, h);
                }
                using var ms = new MemoryStream();
                // The output is always PNG, even when the source was JPEG.
                redux.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
            catch { return ""; } // falhou => não embarca, mas não atrapalha o cadastro
        }
    }

    /// <summary>Volta uma imagem de Base64 para Bitmap GDI+ (null se vazio/inválida).</summary>
    public static System.Drawing.Bitmap? BitmapDeBase64(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try { return CarregarBytes(Convert.FromBase64String(base64)); }
        catch { return null; }
    }

    /// <summary>
    /// This looks only at the extension, never at the file contents.
    /// </summary>
    private static bool ehWebp(string caminho)
        => Path.GetExtension(caminho).Equals(".webp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This round-trips through an in-memory PNG. The final copy leaves nothing tied to Skia or to
    /// the stream once the usings dispose them.
    /// </summary>
    private static System.Drawing.Bitmap DeSkia(SKBitmap sk)
    {
        using var img = SKImage.FromBitmap(sk);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream();
        data.SaveTo(ms);
        // SaveTo leaves the stream at its end, and FromStream would fail without this rewind.
        ms.Position = 0;
        using var raw = System.Drawing.Image.FromStream(ms);
        return new System.Drawing.Bitmap(raw);
    }
}
