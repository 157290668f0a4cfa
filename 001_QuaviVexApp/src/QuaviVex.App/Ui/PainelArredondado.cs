using System.Windows.Forms;
using WinDraw = System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>
/// Painel com cantos arredondados, fundo branco e sombra suave (estilo cartão).
/// Usa GDI+ antialiased — sem interop de janela, ficando fluido no arraste/redimensionamento.
/// </summary>
public class PainelArredondado : Panel
{
    /// <summary>Raio dos cantos, em pixels.</summary>
    public int Raio { get; set; } = 14;

    /// <summary>Cor da borda sutil. Alpha 0 desliga.</summary>
    public Color CorBorda { get; set; } = UiTheme.Borda;

    public bool DesenharBorda { get; set; } = true;

    /// <summary>Liga a sombra externa (desligada por padrão).</summary>
    public bool Sombra { get; set; }

    /// <summary>Raio da sombra, em pixels — quanto maior, mais difusa/suave.</summary>
    public int SombraTam { get; set; } = 8;

    public PainelArredondado()
    {
        // ResizeRedraw is needed because the whole geometry depends on the current size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.ResizeRedraw, true);
        BackColor = UiTheme.Cartao;
    }

    /// <summary>Cor real do que esta atrás (o primeiro ancestral com fundo opaco),
    /// para o canto ficar "recortado" transparente e não com um quadradinho branco.</summary>
    private Color CorFundoAtras()
    {
        var p = Parent;
        while (p is not null && p.BackColor.A < 255) p = p.Parent;
        return p?.BackColor ?? UiTheme.Fundo;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = WinDraw.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = WinDraw.PixelOffsetMode.HighQuality;
        g.CompositingQuality = WinDraw.CompositingQuality.HighSpeed;
        g.InterpolationMode = WinDraw.InterpolationMode.Bilinear;

        // 1) fundo suave ATRÁS da área do cartão — fundo plano neutro, sem gradiente
        //    nem "moldura": o cartão branco já se destaca por ele mesmo.
        UiTheme.PintarFundo(this, g);

        var sombra = Sombra ? Math.Max(2, SombraTam) : 0;
        // When the shadow is on it is at least 2px. A control too small to fit the card inside the
        // shadow margin gets only the background. With a shadow of 8, the width must exceed 18.
        if (Width <= 2 * sombra + 2 || Height <= 2 * sombra + 2) return;
        // The radius is clamped to half the shorter inner side. With a height of 40 and a shadow
        // of 8, the inner height is 24, so the radius is at most 12.
        var r = Math.Max(0, Math.Min(Raio, Math.Min(Height - 2 * sombra, Width - 2 * sombra) / 2));
        // The half-pixel offset puts the 1px border on pixel centres, and the -1 keeps it inside
        // the bounds.
        var rect = new RectangleF(sombra + 0.5f, sombra + 0.5f,
                                  Width - 2 * sombra - 1, Height - 2 * sombra - 1);

        // 2) sombra DIFUSA e uniforme (simula blur): várias camadas concêntricas de uma
        //    retícula com cantos arredondados que cresce um pixel por vez, alpha baixo.
        //    A figura fica sempre a MESMA distância do contorno — sombra simétrica,
        //    sem ser cortada de um lado e mais forte do outro.
        if (Sombra && sombra > 0)
        {
            const int ALPHA_MAX = 20;
            // With a shadow of 8 the step is 2, so the layers are i = 8, 6, 4, 2 with alpha 2, 7,
            // 12, 17. Outer layers are faint, and the overlapping inner layers add up to a darker
            // shade.
            var passo = System.Math.Max(1, sombra / 4);
            for (int i = sombra; i >= 1; i -= passo)
            {
                var alpha = (int)(ALPHA_MAX * (sombra - i + 1) / (float)sombra);
                if (alpha <= 0) continue;
                var rs = RectangleF.Inflate(rect, i, i);
                rs.Offset(0, 2); // levemente abaixo: luz de cima
                // Using radius r + i keeps each layer concentric with the card's corners.
                using var cs = BotaoArredondado.CaminhoF(rs, r + i);
                using var bs = new SolidBrush(Color.FromArgb(alpha, 0, 0, 0));
                g.FillPath(bs, cs);
            }
        }

        // 3) cartão branco
        using var caminho = BotaoArredondado.CaminhoF(rect, r);
        using (var brush = new SolidBrush(BackColor))
            g.FillPath(brush, caminho);

        // 4) borda sutil
        if (DesenharBorda && CorBorda.A > 0)
        {
            using var pen = new Pen(CorBorda, 1.0f);
            g.DrawPath(pen, caminho);
        }
    }

}
