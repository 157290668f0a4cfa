/*
 * Draws a pill-shaped label whose fill and border both come from its ForeColor, so setting the
 * text colour restyles the whole pill. AutoSize with the horizontal padding sizes the pill to its
 * text.
 */
using System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>Etiqueta em forma de pílula (ambiente, caixa) do topo do PDV: fundo translúcido e borda
/// na própria cor do texto.</summary>
public class PdvPilula : Label
{
    public PdvPilula()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        AutoSize = true;
        Padding = new Padding(12, 4, 12, 4);
        BackColor = Color.Transparent;
        UseMnemonic = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        UiTheme.PintarFundo(this, g);
        // The radius is half the height so the ends are semicircles at any font size; the fill
        // uses alpha 38 and the border alpha 120 of the text colour.
        using (var caminho = BotaoArredondado.CaminhoF(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f))
        using (var fundo = new SolidBrush(Color.FromArgb(38, ForeColor)))
        using (var borda = new Pen(Color.FromArgb(120, ForeColor)))
        {
            g.FillPath(fundo, caminho);
            g.DrawPath(borda, caminho);
        }
        // SingleLine with centring keeps the text in the middle of the pill, and NoPrefix, like
        // UseMnemonic false, shows ampersands literally.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
