using System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>Alça vertical entre a área de venda e a lista do cupom: a pílula do meio é arrastada para
/// mudar a largura do cupom (o arraste em si fica com o PDV, que ouve MouseDown/Move/Up).</summary>
public class AlcaPdv : Control
{
    private bool _sobre;

    /// <summary>Arraste em andamento (pílula acesa).</summary>
    public bool Arrastando { get; set; }

    /// <summary>Destaque pedido pelo PDV (ex.: ajuste pelo teclado).</summary>
    public bool Ativa { get; set; }

    public AlcaPdv()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    private Rectangle Pilula
    {
        get
        {
            int w = Math.Max(4, Math.Min(6, Width - 4)), h = Math.Min(64, Math.Max(24, Height / 6));
            return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        }
    }

    /// <summary>O ponto está na pílula (com folga para o dedo/mouse)?</summary>
    public bool NaPilula(Point location)
    {
        var r = Pilula;
        r.Inflate(Math.Max(4, (Width - r.Width) / 2), 12);
        return r.Contains(location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var sobre = NaPilula(e.Location);
        if (sobre != _sobre) { _sobre = sobre; Invalidate(); }
        Cursor = sobre || Arrastando ? Cursors.SizeWE : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _sobre = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        UiTheme.PintarFundo(this, g);
        var cor = Arrastando ? Color.FromArgb(45, 212, 191)
            : Ativa || _sobre ? Color.FromArgb(200, 255, 255, 255)
            : Color.FromArgb(90, 255, 255, 255);
        var r = Pilula;
        using var caminho = BotaoArredondado.CaminhoF(r, r.Width / 2f);
        using var pincel = new SolidBrush(cor);
        g.FillPath(pincel, caminho);
    }
}
