/*
 * Draws a vertical bar chart by hand. Definir replaces the list of label/value pairs and
 * invalidates the control. OnPaint then gives each item an equal-width slot, scales the bars
 * against the largest value, and prints a shortened value above each bar and the label below it.
 * Bar colours come from CorBarra, lightened at the top to form a gradient, and values are
 * formatted with pt-BR culture.
 */
namespace QuaviVex.App.Ui;

/// <summary>
/// Gráfico de barras desenhado, com gradiente e cantos arredondados. Definir(itens).
/// </summary>
public sealed class GraficoBarras : Panel
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private List<(string Rotulo, decimal Valor)> _dados = new();

    public string PrefixoValor { get; set; } = "R$ ";
    public Color CorBarra { get; set; } = UiTheme.Primaria;

    public GraficoBarras()
    {
        // Double buffering with user painting avoids flicker, and ResizeRedraw repaints the whole
        // chart whenever its size changes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
    }

    public void Definir(IEnumerable<(string Rotulo, decimal Valor)> dados)
    {
        // The sequence is copied, so later changes to the caller's collection do not reach the
        // chart until Definir is called again.
        _dados = dados.ToList();
        Invalidate();
    }

    /// <summary>
    /// Blends each channel toward white by t; with t = 0.18, a channel of 0 becomes 45 (255 × 0.18
    /// = 45.9, truncated).
    /// </summary>
    private static Color Clarear(Color c, double t) => Color.FromArgb((int)(c.R + (255 - c.R) * t), (int)(c.G + (255 - c.G) * t), (int)(c.B + (255 - c.B) * t));

    private static string Curto(decimal v)
    {
        // Shortens by magnitude using the absolute value, so negatives keep their sign: 2500 gives
        // "2,5k" and -1500 gives "-1,5k"; below 1000 the value is rounded to a whole number.
        if (Math.Abs(v) >= 1_000_000m) return (v / 1_000_000m).ToString("0.#", PtBr) + "M";
        if (Math.Abs(v) >= 1000m) return (v / 1000m).ToString("0.#", PtBr) + "k";
        return v.ToString("0", PtBr);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        if (_dados.Count == 0)
        {
            using var fs = new Font("Segoe UI", 9f);
            TextRenderer.DrawText(g, "Sem dados no período.", fs, ClientRectangle, UiTheme.Sub, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        using var font = new Font("Segoe UI", 8f);
        using var fontValor = new Font("Segoe UI Semibold", 8f, FontStyle.Bold);
        using var brushTexto = new SolidBrush(UiTheme.Sub);
        using var brushValor = new SolidBrush(UiTheme.Texto);

        const int margemEsq = 14, margemTopo = 22, margemInf = 26;
        int areaW = Width - margemEsq * 2, areaH = Height - margemTopo - margemInf;
        if (areaW <= 0 || areaH <= 0) return;
        // Setting max to 1 when every value is zero or negative avoids dividing by zero; those
        // bars get zero height.
        decimal max = _dados.Max(d => d.Valor); if (max <= 0) max = 1m;
        int n = _dados.Count;
        // Example: a 428-pixel-wide panel gives areaW 400; with 4 items each slot is 100, each bar
        // is min(56, 60) = 56 wide, and the first bar is centred at 14 + 50 = 64.
        float slot = (float)areaW / n;
        float barW = Math.Min(56f, slot * 0.6f);

        using (var basePen = new Pen(UiTheme.Borda)) g.DrawLine(basePen, margemEsq, margemTopo + areaH, margemEsq + areaW, margemTopo + areaH);

        for (int i = 0; i < n; i++)
        {
            var (rotulo, valor) = _dados[i];
            float cx = margemEsq + slot * i + slot / 2f;
            float h = (float)(areaH * (double)(valor <= 0 ? 0m : valor / max));
            // Tiny positive values still show a 2-pixel bar.
            if (h < 2f && valor > 0) h = 2f;
            var rt = new RectangleF(cx - (barW / 2f), margemTopo + areaH - h, barW, h);
            // The brush rectangle gets at least 1 pixel of height because a gradient brush does
            // not accept a zero-height rectangle.
            using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(rt.X, rt.Y, rt.Width, Math.Max(1f, rt.Height)), Clarear(CorBarra, 0.18), CorBarra, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                using var gp = BotaoArredondado.CaminhoF(rt, Math.Min(6f, barW / 2f));
                if (h > 0) g.FillPath(gb, gp);
            }

            string vlr = PrefixoValor + Curto(valor);
            var sv = g.MeasureString(vlr, fontValor);
            // The value text sits 15 pixels above the bar top; for a zero-height bar, that is 15
            // pixels above the baseline.
            g.DrawString(vlr, fontValor, brushValor, cx - (sv.Width / 2f), rt.Y - 15f);
            var sr = g.MeasureString(rotulo, font);
            g.DrawString(rotulo, font, brushTexto, cx - (sr.Width / 2f), margemTopo + areaH + 6f);
        }
    }
}
