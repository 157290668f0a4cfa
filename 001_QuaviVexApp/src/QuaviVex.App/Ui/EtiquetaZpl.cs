using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuaviVex.App.Ui;

/// <summary>
/// Impressão TÉRMICA das etiquetas de preço, direto na impressora (comando ZPL).
/// Várias etiquetas lado a lado no rolo (uma por pista). A impressora é tratada como
/// QUALQUER Windows (RAW): o ZPL vai cru para a spooler.
/// </summary>
public static class EtiquetaZpl
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Configuração da IMPRESSÃO TÉRMICA (impressora + esquema de colunas).
    /// </summary>
    public sealed record ConfigTermica(
        string Impressora,
        double LarguraMm,
        double AlturaMm,
        int Colunas,
        double GapMm,
        int Dpi,
        bool MostrarPreco,
        bool MostrarBarras,
        int Darkness = 12);                      // ^MD 0..30

    /// <summary>Imprime os produtos na própria térmica. Cada página tem
    /// <see cref="ConfigTermica.Colunas"/> etiquetas lado a lado (uma por papel
    /// do rolo).</summary>
    public static void Imprimir(IReadOnlyList<EtiquetaPdf.Etiqueta> etiquetas, ConfigTermica c)
        => RawPrinter.EnviarTexto(c.Impressora, Gerar(etiquetas, c));

    /// <summary>Imprime UMA etiqueta de teste pela térmica.</summary>
    public static void ImprimirTeste(ConfigTermica c)
    {
        var ex = new[] { new EtiquetaPdf.Etiqueta("PRODUTO TESTE — ETIQUETA", "7891234567895",
                                       "7891234567895", 9.99m) };
        RawPrinter.EnviarTexto(c.Impressora, Gerar(ex, c));
    }

    /// <summary>Calibra o sensor de gap/black-mark da térmica e recarrega o papel.</summary>
    public static void Calibrar(string impressora) => RawPrinter.EnviarTexto(impressora, "~JC\n");

    /// <summary>Monta o ZPL. Uma "página" (label) por N etiquetas lado a lado.</summary>
    public static string Gerar(IReadOnlyList<EtiquetaPdf.Etiqueta> etiquetas, ConfigTermica c)
    {
        // Dots per millimetre. At 203 dpi this is about 7.99, so a 50 mm label is 400 dots wide.
        double dpmm = c.Dpi / 25.4;
        int W = (int)Math.Round(c.LarguraMm * dpmm);
        int H = (int)Math.Round(c.AlturaMm * dpmm);
        int gap = (int)Math.Round(Math.Max(0, c.GapMm) * dpmm);
        // Between 1 and 4 labels per row.
        int cols = Math.Clamp(c.Colunas, 1, 4);
        // The print width covers every column plus the gaps between them. For example, W=400,
        // gap=16 and cols=3 give 1232 dots.
        int pw = W * cols + gap * (cols - 1);
        int pad = Math.Max(4, (int)Math.Round(1.5 * dpmm));

        var sb = new StringBuilder();
        // Each ^XA..^XZ block is one row of up to cols labels, so the last row may be partial.
        for (int i = 0; i < etiquetas.Count; i += cols)
        {
            sb.Append("^XA^CI28");                 // UTF-8 p/ acentos
            sb.Append($"^MD{Math.Clamp(c.Darkness, 0, 30)}");
            sb.Append("^LH0,0");
            sb.Append($"^PW{pw}^LL{H}");
            for (int k = 0; k < cols && i + k < etiquetas.Count; k++)
                Celula(sb, etiquetas[i + k], k * (W + gap), W, H, pad, dpmm, c);
            sb.Append("^XZ\n");
        }
        return sb.ToString();
    }

    private static void Celula(StringBuilder sb, EtiquetaPdf.Etiqueta e, int x0, int W, int H, int pad,
                               double dpmm, ConfigTermica c)
    {
        int col = x0 + pad, wCol = W - pad * 2;
        int fNome = Math.Max(14, (int)Math.Round(2.6 * dpmm));   // ~8pt
        int fPreco = Math.Max(18, (int)Math.Round(3.8 * dpmm));  // fonte do preço
        sb.Append($"^FO{col},{pad}^A0N,{fNome},{fNome}^FB{wCol},2,0,L,0^FD{Zpl(Cortar(e.Nome, 42))}^FS");

        // Leaves room for the two lines the name ^FB allows, plus 6 dots.
        int topoBloco = pad + fNome * 2 + 6;                     // y do código de barras (em dots)
        int baseBloco = c.MostrarPreco ? fPreco + pad : pad;

        if (c.MostrarBarras)
        {
            // Barras is preferred, with Codigo as the fallback. Only digits are kept, and fewer
            // than two digits prints no barcode.
            string digitos = new string((string.IsNullOrWhiteSpace(e.Barras) ? e.Codigo : e.Barras)!.Where(char.IsDigit).ToArray());
            if (digitos.Length >= 2)
            {
                // The barcode fills the space between the two-line name block and the price. It is
                // never shorter than 20 dots or taller than half the label.
                int alt = Math.Clamp(H - topoBloco - baseBloco, 20, (int)(H * 0.5));
                sb.Append($"^FO{col},{topoBloco}^BY2^BCN,{alt},Y,N,N^FD{digitos}^FS");
            }
        }

        if (c.MostrarPreco)
        {
            // The price sits at the bottom, right-aligned, in pt-BR format, so 9.99 prints as "R$
            // 9,99".
            sb.Append($"^FO{col},{H - fPreco - pad}^A0N,{fPreco},{fPreco}^FB{wCol},1,0,R,0^FD{Zpl("R$ " + e.Preco.ToString("N2", PtBr))}^FS");
        }
    }

    /// <summary>Trunca o texto em <paramref name="max"/> caracteres, sem espaços nas pontas.</summary>
    private static string Cortar(string s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>Sanitiza ZPL: nunca deixar ^ ou ~ vazarem do texto.</summary>
    private static string Zpl(string s) => (s ?? "").Replace("^", " ").Replace("~", " ");

    /// <summary>Impressoras instaladas no Windows.</summary>
    public static IReadOnlyList<string> ImpressorasInstaladas()
        => System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();
}
