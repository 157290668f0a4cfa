using System.Drawing;
using QRCoder;

namespace QuaviVex.App.Ui;

/// <summary>Gera QR code como imagem.</summary>
public static class QrImagem
{
    /// <summary>Gera o QR code como imagem. Retorna null se vazio ou se der erro.</summary>
    public static Bitmap? Gerar(string conteudo, int pixelsPorModulo = 8)
    {
        if (string.IsNullOrWhiteSpace(conteudo)) return null;
        // Any failure in encoding or decoding returns null, the same as blank input.
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M); // M = nível médio de correção de erros
            using var qr = new PngByteQRCode(data);
            // Quiet zones add the blank border scanners need around the modules.
            var bytes = qr.GetGraphic(pixelsPorModulo, drawQuietZones: true);
            using var ms = new System.IO.MemoryStream(bytes);
            using var lido = new Bitmap(ms);
            return new Bitmap(lido); // Bitmap independente/clonado para sobreviver ao fechamento do MemoryStream
        }
        catch { return null; }
    }
}
