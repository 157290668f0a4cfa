/*
 * Builds price-label PDFs with QuestPDF in two layouts and saves each one to a uniquely named file
 * in the temp folder. Gerar flows labels into rows on an A4 page with a 10-point margin, using
 * either equal-share cells or fixed-width cells. GerarGrade places fixed-size cells at millimetre
 * offsets, matching a label sheet described by GradeEtiqueta. Cell content comes from Etiqueta1 or
 * EtiquetaGrade, which shorten the name with Cortar and keep only the digits of the barcode text
 * before drawing it with Code128. The *EAbrir wrappers then ask the shell to open the saved file.
 */
using System.Diagnostics;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

/// <summary>Gera um PDF A4 com etiquetas de preço (nome + código + código de barras + preço).</summary>
public static class EtiquetaPdf
{
    /// <summary>
    /// Prices always use pt-BR formatting, whatever the machine culture is, so 1234.5 prints as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Barras may be blank; in that case the label content falls back to Codigo as the source of
    /// barcode digits.
    /// </summary>
    public readonly record struct Etiqueta(string Nome, string Codigo, string Barras, decimal Preco);

    public static void GerarEAbrir(IReadOnlyList<Etiqueta> etiquetas, int colunas, bool mostrarPreco, bool mostrarBarras,
        float alturaMm = 0, float escala = 1f, float larguraMm = 0)
    {
        var caminho = Gerar(etiquetas, colunas, mostrarPreco, mostrarBarras, alturaMm, escala, larguraMm);
        // The empty catch lets a failed open, such as when no PDF viewer is registered, pass
        // silently; the file still exists at caminho.
        try { Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true }); } catch { }
    }

    /// <summary>alturaMm &gt; 0 força altura fixa em mm (etiqueta das lojas). larguraMm &gt; 0 força a LARGURA de cada etiqueta em mm e recalcula
    /// quantas cabem por linha na folha A4 (útil quando se escolhe o tamanho da bobina). colunas vira dispensável nesse modo.</summary>
    public static string Gerar(IReadOnlyList<Etiqueta> etiquetas, int colunas, bool mostrarPreco, bool mostrarBarras,
        float alturaMm = 0, float escala = 1f, float larguraMm = 0)
    {
        // Every font size and padding below is multiplied by escala, so clamping it to 0.5–1.6
        // limits how far the layout can shrink or grow.
        escala = Math.Clamp(escala, 0.5f, 1.6f);
        var lista = etiquetas.ToList();
        bool larguraFixa = larguraMm > 0f;
        // In fixed-width mode the column count is derived from 190 divided by the width: 50 mm
        // gives floor(3.8) = 3 columns, and any width over 190 still gives 1. Otherwise colunas is
        // clamped to 1–6.
        int cols = larguraFixa ? Math.Max(1, (int)Math.Floor(190f / larguraMm)) : Math.Clamp(colunas, 1, 6);
        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(10);
                page.DefaultTextStyle(x => x.FontSize(8 * escala).FontColor("#111827"));
                page.Content().Column(col =>
                {
                    // Each pass builds one row starting at index i. With 10 labels and 3 columns,
                    // rows start at 0, 3, 6 and 9, and the last row holds a single label.
                    for (int i = 0; i < lista.Count; i += cols)
                    {
                        col.Item().PaddingBottom(4 * escala).Row(row =>
                        {
                            for (int k = 0; k < cols; k++)
                            {
                                if (i + k < lista.Count)
                                {
                                    var e = lista[i + k];
                                    // A fixed-width cell keeps exactly larguraMm. A relative cell
                                    // shares the row width equally with its neighbours, with 2
                                    // points of side padding.
                                    IContainer box = larguraFixa ? row.ConstantItem(larguraMm, Unit.Millimetre) : row.RelativeItem().PaddingHorizontal(2);
                                    // Without a positive alturaMm the box height follows its
                                    // content, so labels in the same row can differ in height.
                                    if (alturaMm > 0) box = box.Height(alturaMm, Unit.Millimetre);
                                    box.Border(0.75f).BorderColor("#94A3B8").Padding(5 * escala).Column(c => Etiqueta1(c, e, mostrarPreco, mostrarBarras, escala));
                                }
                                else if (!larguraFixa) row.RelativeItem();
                            }
                        });
                    }
                });
            });
        });

        // A GUID in the file name means repeated calls never overwrite an earlier file; nothing
        // here deletes these files.
        string path = Path.Combine(Path.GetTempPath(), $"QuaviVex_Etiquetas_{Guid.NewGuid():N}.pdf");
        doc.GeneratePdf(path);
        return path;
    }

    /// <summary>Configuração de uma FOLHA DE ETIQUETAS: colunas, linhas, medidas da etiqueta, margens e espaçamentos (em mm).</summary>
    public sealed record GradeEtiqueta(int Colunas, int Linhas, float LarguraMm, float AlturaMm, float MargemTopoMm, float MargemEsqMm, float EspHorizMm, float EspVertMm);

    /// <summary>Folha A4 com 7 × 18 etiquetas de 26 × 15 mm.</summary>
    public static GradeEtiqueta A4349() => new(Colunas: 7, Linhas: 18, LarguraMm: 26f, AlturaMm: 15f, MargemTopoMm: 13.5f, MargemEsqMm: 8f, EspHorizMm: 2f, EspVertMm: 0);

    public static void GerarGradeEAbrir(IReadOnlyList<Etiqueta> etiquetas, GradeEtiqueta g, bool mostrarPreco, bool mostrarBarras, bool soContorno = false)
    {
        var caminho = GerarGrade(etiquetas, g, mostrarPreco, mostrarBarras, soContorno);
        try { Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Gera a folha de etiquetas para impressão. As etiquetas são desenhadas em uma grade de linhas/colunas com largura, altura
    /// e espaçamentos fixos em mm; as margens da folha são aplicadas por deslocamento em pontos. Com soContorno, desenha só o contorno
    /// de cada etiqueta de uma folha.</summary>
    public static string GerarGrade(IReadOnlyList<Etiqueta> etiquetas, GradeEtiqueta g, bool mostrarPreco, bool mostrarBarras, bool soContorno = false)
    {
        var lista = etiquetas.ToList();
        // Text size scales with label height relative to 15 mm: a 15 mm label gives 1, while 20 mm
        // gives 1.33, which is clamped to 1.3.
        float escala = Math.Clamp(g.AlturaMm / 15f, 0.5f, 1.3f); // texto cabe na altura de cada etiqueta
        // Normally the row count is the number needed for the labels: 20 labels in 7 columns gives
        // ceil(2.86) = 3. In outline mode it is exactly one sheet's rows, whatever the list holds.
        int totalLinhas = soContorno ? g.Linhas : (int)Math.Ceiling(lista.Count / (double)g.Colunas);
        // An empty list, or zero sheet rows in outline mode, still produces one row, so the
        // document has a page.
        if (totalLinhas <= 0) totalLinhas = 1;

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                var unit = Unit.Point;

                page.Size(PageSizes.A4);
                page.Margin(0, unit);             // sem margem nativa da página: o deslocamento é aplicado por TranslateX/Y (margens MargemEsq/MargemTopo).
                page.DefaultTextStyle(x => x.FontSize(7f * escala).FontColor("#111827"));

                // Converts at 72 points per 25.4 mm, so an 8 mm margin becomes about 22.68 points.
                float offEsq = g.MargemEsqMm * 72f / 25.4f;   // mm → pontos
                float offTopo = g.MargemTopoMm * 72f / 25.4f;

                page.Content().TranslateX(offEsq, unit).TranslateY(offTopo, unit).Column(col =>
                {
                    for (int linha = 0; linha < totalLinhas; linha++)
                    {
                        col.Item().Height(g.AlturaMm, Unit.Millimetre).Row(row =>
                        {
                            for (int c = 0; c < g.Colunas; c++)
                            {
                                // Labels are numbered row by row: row 2, column 3 on a 7-column
                                // sheet gives index 17.
                                int idx = linha * g.Colunas + c;
                                var box = row.ConstantItem(g.LarguraMm, Unit.Millimetre);
                                // In outline mode every cell gets a border and no content, which
                                // shows where the cells fall on the sheet.
                                if (soContorno) box = box.Border(0.5f).BorderColor("#94A3B8");
                                if (!soContorno && idx < lista.Count)
                                    box.PaddingVertical(1.2f, unit).PaddingHorizontal(2f, Unit.Millimetre).AlignMiddle()
                                       .Column(cc => EtiquetaGrade(cc, lista[idx], mostrarPreco, mostrarBarras, g.AlturaMm, g.LarguraMm));
                                // The horizontal gap goes only between cells, so no spacer follows
                                // the last column.
                                if (c < g.Colunas - 1 && g.EspHorizMm > 0) row.ConstantItem(g.EspHorizMm, Unit.Millimetre);
                            }
                        });
                        // A page break is due after every g.Linhas rows; with 18 rows per sheet,
                        // breaks follow rows 17, 35 and so on.
                        bool quebra = (linha + 1) % g.Linhas == 0;
                        // Skipping the break or gap after the final row avoids a trailing blank
                        // page or extra space.
                        if (linha < totalLinhas - 1)
                        {
                            if (quebra) col.Item().PageBreak();
                            else if (g.EspVertMm > 0) col.Item().Height(g.EspVertMm, Unit.Millimetre);
                        }
                    }
                });
            });
        });

        string path = Path.Combine(Path.GetTempPath(), $"QuaviVex_Etiquetas_{Guid.NewGuid():N}.pdf");
        doc.GeneratePdf(path);
        return path;
    }

    /// <summary>Conteúdo de uma etiqueta da grade: [nome] [código de barras] [código] [preço].</summary>
    private static void EtiquetaGrade(ColumnDescriptor c, Etiqueta e, bool mostrarPreco, bool mostrarBarras, float alturaMm, float larguraMm)
    {
        // This content scale uses a wider clamp than the page text: a 30 mm label gives k = 2.
        float k = Math.Clamp(alturaMm / 15f, 0.7f, 2.2f);
        // The name limit is about 0.7 characters per millimetre of width, with a minimum of 6; a
        // 26 mm label allows 18 characters.
        int maxNome = Math.Max(6, (int)(larguraMm * 0.7f));
        c.Item().AlignCenter().Text(Cortar(e.Nome, maxNome)).FontSize(5.2f * k).Bold().LineHeight(0.95f);
        if (mostrarBarras)
        {
            // Only digits are kept, so "789-123" becomes "789123".
            string codigo = new string((string.IsNullOrWhiteSpace(e.Barras) ? e.Codigo : e.Barras).Where(char.IsDigit).ToArray());
            // A source with fewer than two digits gets no barcode.
            if (codigo.Length >= 2)
            {
                var png = Code128.GerarPng(codigo, (int)(26f * k), 1);
                // An empty PNG result means no image is added to the label.
                if (png.Length > 0)
                    c.Item().PaddingTop(0.6f * k).AlignCenter().Height(13f * k).Image(png).FitArea();
            }
        }
        // The row below is always emitted, so the price stays right-aligned even when the code is
        // blank.
        string cod = string.IsNullOrWhiteSpace(e.Codigo) ? "" : "" + e.Codigo;
        c.Item().PaddingTop(0.4f * k).Row(r =>
        {
            r.RelativeItem().AlignMiddle().Text(cod).FontSize(5f * k).FontColor("#64748B");
            if (mostrarPreco) r.RelativeItem().AlignMiddle().AlignRight().Text("R$ " + e.Preco.ToString("N2", PtBr)).FontSize(7f * k).Bold().FontColor("#0F172A");
        });
    }

    private static void Etiqueta1(ColumnDescriptor c, Etiqueta e, bool mostrarPreco, bool mostrarBarras, float s)
    {
        c.Item().Text(Cortar(e.Nome, 60)).FontSize(8.5f * s).Bold().LineHeight(1.0f);

        if (mostrarBarras)
        {
            // This follows the same digit rule as the grid label; here the kept digits are also
            // printed under the bars.
            string codigo = new string((string.IsNullOrWhiteSpace(e.Barras) ? e.Codigo : e.Barras).Where(char.IsDigit).ToArray());
            if (codigo.Length >= 2)
            {
                var png = Code128.GerarPng(codigo, (int)(44f * s), 1);
                if (png.Length > 0)
                {
                    c.Item().PaddingTop(3 * s).AlignCenter().Height(34 * s).Image(png).FitArea();
                    c.Item().AlignCenter().Text(codigo).FontSize(7 * s).FontColor("#334155");
                }
            }
        }

        // A blank code leaves the left cell empty rather than showing a bare "Cód:" prefix.
        string cod = string.IsNullOrWhiteSpace(e.Codigo) ? "" : "Cód: " + e.Codigo;
        c.Item().PaddingTop(2 * s).Row(r =>
        {
            r.RelativeItem().Text(cod).FontSize(7 * s).FontColor("#64748B");
            if (mostrarPreco) r.RelativeItem().AlignRight().Text("R$ " + e.Preco.ToString("N2", PtBr)).FontSize(10 * s).Bold().FontColor("#0F172A");
        });
    }

    private static string Cortar(string s, int max)
    {
        // A null name becomes empty, and trimming happens before measuring. For example, "  Arroz
        // Tipo 1 " with max 6 becomes "Arroz ", with no ellipsis added.
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max];
    }
}
