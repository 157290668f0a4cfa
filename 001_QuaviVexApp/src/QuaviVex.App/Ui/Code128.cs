using System.Drawing.Imaging;

namespace QuaviVex.App.Ui;

/// <summary>
/// Código de barras Code 128 (conjunto B, com dígito verificador) em PNG, para o DANFE, a CC-e, o DAMDFE e as etiquetas.
/// Os chamadores passam a altura das barras e a largura do módulo em pixels; o PDF escala a imagem.
/// </summary>
public static class Code128
{
    // Larguras barra/espaço de cada símbolo 0..106 (106 = parada, com a barra final).
    private static readonly string[] Padroes =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    };

    private const int InicioB = 104, Parada = 106, Silencio = 10;

    /// <summary>PNG do código de barras de <paramref name="texto"/>; vazio se não houver texto.
    /// <paramref name="altura"/>: altura das barras em px; <paramref name="modulo"/>: largura da barra mais fina em px.</summary>
    public static byte[] GerarPng(string texto, int altura, int modulo)
    {
        if (string.IsNullOrEmpty(texto)) return Array.Empty<byte>();
        altura = Math.Max(1, altura);
        modulo = Math.Max(1, modulo);

        // Símbolos: início B, os caracteres (ASCII 32..127; fora disso vira '?'), verificador, parada.
        var simbolos = new List<int> { InicioB };
        int soma = InicioB;
        for (int i = 0; i < texto.Length; i++)
        {
            int v = texto[i] >= 32 && texto[i] <= 127 ? texto[i] - 32 : '?' - 32;
            simbolos.Add(v);
            soma += v * (i + 1);
        }
        simbolos.Add(soma % 103);
        simbolos.Add(Parada);

        // Uma linha de pixels (1 = branco), repetida em toda a altura: PNG de 1 bit, que o PDF amplia sem borrar.
        int largura = (2 * Silencio + simbolos.Sum(s => Padroes[s].Sum(c => c - '0'))) * modulo;
        using var bmp = new Bitmap(largura, altura, PixelFormat.Format1bppIndexed);
        var dados = bmp.LockBits(new Rectangle(0, 0, largura, altura), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        var linha = Enumerable.Repeat((byte)0xFF, dados.Stride).ToArray();
        int x = Silencio * modulo;
        foreach (var s in simbolos)
        {
            bool barra = true;
            foreach (var c in Padroes[s])
            {
                for (int i = 0; i < (c - '0') * modulo; i++, x++)
                    if (barra) linha[x / 8] &= (byte)~(0x80 >> (x % 8));
                barra = !barra;
            }
        }
        for (int y = 0; y < altura; y++)
            System.Runtime.InteropServices.Marshal.Copy(linha, 0, dados.Scan0 + y * dados.Stride, dados.Stride);
        bmp.UnlockBits(dados);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
