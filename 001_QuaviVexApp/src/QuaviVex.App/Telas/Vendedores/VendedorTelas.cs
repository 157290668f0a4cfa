/*
 * Draws a bar chart control of monthly sales totals with an optional monthly target line. The
 * constructor takes three parallel lists, indexed together in OnPaint: month dates for the axis
 * labels, totals for the bar heights, and sale counts for a second label row. OnPaint draws
 * everything on each repaint: title and target caption, grid and scale labels, bars with their
 * value and month labels, then the target line. Labels are formatted with the cached pt-BR
 * culture.
 */
using System.Globalization;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Vendedores;

public sealed class GraficoMensal : System.Windows.Forms.Control
{
    private readonly System.Collections.Generic.List<DateTime> _meses;
    private readonly System.Collections.Generic.List<decimal> _valores;
    private readonly System.Collections.Generic.List<int> _qtds;
    private readonly decimal _meta;

    /// <summary>
    /// meses and qtds must have at least as many items as valores, since OnPaint reads all three by
    /// the same index up to valores.Count.
    /// </summary>
    public GraficoMensal(System.Collections.Generic.List<DateTime> meses, System.Collections.Generic.List<decimal> valores,
        System.Collections.Generic.List<int> qtds, decimal meta)
    {
        _meses = meses; _valores = valores; _qtds = qtds; _meta = meta;
        // ResizeRedraw repaints the whole chart when the control resizes, because every coordinate
        // in OnPaint is derived from Width and Height.
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.ResizeRedraw, true);
        BackColor = System.Drawing.Color.White;
    }

    /// <summary>
    /// Shortens a value for labels with pt-BR formatting, for example 1,500,000 gives "1,5 mi",
    /// 2,500 gives "2,5 mil" and 999 gives "999".
    /// </summary>
    private static string Curto(decimal v) => v >= 1_000_000 ? (v / 1_000_000m).ToString("0.#", PtBr) + " mi"
        : v >= 1_000 ? (v / 1_000m).ToString("0.#", PtBr) + " mil" : v.ToString("0", PtBr);

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var fT = new System.Drawing.Font("Segoe UI Semibold", 10.5f);
        using var fS = new System.Drawing.Font("Segoe UI", 8.5f);
        using var fSb = new System.Drawing.Font("Segoe UI Semibold", 8.5f);
        System.Windows.Forms.TextRenderer.DrawText(g, "Vendas por mês (últimos 12 meses)", fT,
            new System.Drawing.Point(0, 0), UiTheme.Primaria);
        if (_meta > 0)
        {
            System.Windows.Forms.TextRenderer.DrawText(g, "- - -  Meta mensal: R$ " + _meta.ToString("N2", PtBr), fS,
                new System.Drawing.Rectangle(0, 0, Width, 22), UiTheme.Laranja, System.Windows.Forms.TextFormatFlags.Right);
        }

        // Reserves 70 px on the left for scale labels, 40 px on top for the title and 44 px below
        // for the month and count rows, which sit at offsets 6 and 22.
        var area = new System.Drawing.Rectangle(70, 40, Math.Max(10, Width - 80), Math.Max(10, Height - 40 - 44));
        // An empty values list also counts as all zero here, so without a target only the message
        // is drawn.
        if (_valores.All(v => v <= 0) && _meta <= 0)
        {
            System.Windows.Forms.TextRenderer.DrawText(g, "Nenhuma venda deste vendedor nos últimos 12 meses.", UiTheme.Base, area,
                UiTheme.Sub, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            return;
        }
        // The scale covers the target as well as the bars, so the dashed line stays inside the
        // area even when every month is below it.
        decimal max = Math.Max(_valores.DefaultIfEmpty(0).Max(), _meta);
        if (max <= 0) max = 1;
        // For example, a peak of 10,000 gives a scale top of 11,200, so the five grid labels read
        // 0, 2,8 mil, 5,6 mil, 8,4 mil and 11,2 mil.
        max *= 1.12m; // folga no topo
        using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(236, 239, 244)))
        {
            for (int i = 0; i <= 4; i++)
            {
                int y = area.Bottom - (int)(area.Height * i / 4f);
                g.DrawLine(pen, area.Left, y, area.Right, y);
                System.Windows.Forms.TextRenderer.DrawText(g, Curto((max * i) / 4m), fS,
                    new System.Drawing.Rectangle(0, y - 9, area.Left - 6, 18), UiTheme.Sub,
                    System.Windows.Forms.TextFormatFlags.Right | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            }
        }
        int n = _valores.Count;
        float slot = (float)area.Width / n;
        // With a 700 px area and 12 months, each slot is about 58.3 px and each bar about 33.8 px
        // wide; the width is capped at 46 px.
        float bw = Math.Min(46f, slot * 0.58f);
        for (int i = 0; i < n; i++)
        {
            float h = (float)(_valores[i] / max) * area.Height;
            float x = area.Left + slot * i + (slot - bw) / 2f;
            // A negative value gives a negative h, which is clamped to zero height here.
            var rect = new System.Drawing.RectangleF(x, area.Bottom - h, bw, Math.Max(h, 0f));
            bool atual = i == n - 1;
            // Months at or above the target are green, and the target check wins over highlighting
            // the last, current month.
            var cor = _meta > 0 && _valores[i] >= _meta ? UiTheme.Verde : atual ? UiTheme.Primaria : System.Drawing.Color.FromArgb(165, 160, 245);
            // Bars under one pixel tall are not filled, but their month and count labels are still
            // drawn.
            if (h >= 1f)
            {
                using var path = BotaoArredondado.CaminhoF(rect, Math.Min(7f, bw / 2f));
                using var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.RectangleF(rect.X, rect.Y - 1f, rect.Width, rect.Height + 2f),
                    System.Windows.Forms.ControlPaint.Light(cor, 0.15f), cor, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                g.FillPath(br, path);
            }
            if (_valores[i] > 0)
                System.Windows.Forms.TextRenderer.DrawText(g, Curto(_valores[i]), fSb,
                    new System.Drawing.Rectangle((int)(x - 20), (int)(area.Bottom - h - 20), (int)bw + 40, 18), UiTheme.Texto,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter);
            var mes = _meses[i].ToString("MMM/yy", PtBr);
            System.Windows.Forms.TextRenderer.DrawText(g, mes, atual ? fSb : fS,
                new System.Drawing.Rectangle((int)(area.Left + slot * i), area.Bottom + 6, (int)slot, 18),
                atual ? UiTheme.Primaria : UiTheme.Sub, System.Windows.Forms.TextFormatFlags.HorizontalCenter);
            System.Windows.Forms.TextRenderer.DrawText(g, _qtds[i] == 1 ? "1 venda" : $"{_qtds[i]} vendas", fS,
                new System.Drawing.Rectangle((int)(area.Left + slot * i), area.Bottom + 22, (int)slot, 18), UiTheme.Sub,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter);
        }
        // The target line is drawn after the bars so it stays visible over them.
        if (_meta > 0)
        {
            int y = area.Bottom - (int)(area.Height * (float)(_meta / max));
            using var pen = new System.Drawing.Pen(UiTheme.Laranja, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawLine(pen, area.Left, y, area.Right, y);
        }
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
