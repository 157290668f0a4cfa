using System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>Cartão do PDV: painel de cantos arredondados preenchido com <see cref="Cor"/> sobre o fundo
/// do pai (colunas de ações e do cupom).</summary>
public class CartaoPdv : Panel
{
    private Color _cor = Color.FromArgb(30, 41, 59);

    /// <summary>Cor do cartão (também é o fundo que os filhos transparentes enxergam).</summary>
    public Color Cor
    {
        get => _cor;
        set { _cor = value; BackColor = value; Invalidate(); }
    }

    /// <summary>Raio dos cantos, em pixels.</summary>
    public int Raio { get; set; } = 14;

    public CartaoPdv()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw, true);
        BackColor = _cor;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        UiTheme.PintarFundo(this, g);
        using var caminho = BotaoArredondado.CaminhoF(new RectangleF(0, 0, Width - 0.5f, Height - 0.5f), Raio);
        using var pincel = new SolidBrush(_cor);
        g.FillPath(pincel, caminho);
    }
}
