/*
 * Draws a product card for the point-of-sale searches entirely in OnPaint; only the photo is a
 * real child control. Mostrar stores the name, price and chips and loads the photo, while Limpar
 * drops them and keeps only a centred message; both just invalidate, so the next paint picks up
 * the new state. Areas is the single layout source: Posicionar uses it to place the PictureBox and
 * OnPaint uses it for the photo frame and the text column, so a change of mode or size re-runs
 * Posicionar before repainting.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace QuaviVex.App.Ui;

/// <summary>
/// Cartão do produto destacado nas buscas do PDV: foto, nome, preço grande e "chips" (estoque, código...).
/// Horizontal = foto à esquerda (consulta de preço); Vertical = foto em cima (coluna lateral da busca).
/// </summary>
public class PdvCartaoProduto : Control
{
    public enum Disposicao { Horizontal, Vertical }

    /// <summary>Informação curta do produto; <see cref="Cor"/> destaca o valor (ex.: estoque zerado em vermelho).</summary>
    public sealed record Chip(string Rotulo, string Valor, Color? Cor = null);

    /// <summary>
    /// Prices are always formatted with Brazilian separators whatever the machine culture, so
    /// 1234.5 is shown as 1.234,50.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// These fonts are static, shared by every card and kept for the life of the process, so
    /// OnPaint never disposes them.
    /// </summary>
    private static readonly Font FonteNome = new("Segoe UI Semibold", 13f, FontStyle.Bold);
    private static readonly Font FontePreco = new("Segoe UI", 26f, FontStyle.Bold);
    private static readonly Font FontePrecoMenor = new("Segoe UI", 21f, FontStyle.Bold);
    private static readonly Font FonteMensagem = new("Segoe UI", 11f);
    /// <summary>
    /// Inner padding on every side; Areas and the empty-state message both subtract it from the
    /// client size.
    /// </summary>
    private const int Margem = 16;

    /// <summary>
    /// Hidden until a product is shown; Zoom keeps the photo's aspect ratio inside the square
    /// frame, and the white back colour fills the gaps.
    /// </summary>
    private readonly PictureBox _foto = new() { BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
    private Disposicao _modo;
    /// <summary>
    /// Chooses between the two paint paths: false draws only _mensagem, true draws the name, price
    /// and chips.
    /// </summary>
    private bool _temProduto;
    private string _nome = "", _mensagem = "";
    private decimal _preco;
    private List<Chip> _chips = new();

    public Disposicao Modo
    {
        get => _modo;
        // The photo is re-placed at once because the square's size and position depend on the
        // mode, not only on the control size.
        set { _modo = value; Posicionar(); Invalidate(); }
    }

    public PdvCartaoProduto()
    {
        // UserPaint with double buffering lets OnPaint own every pixel without flicker, and
        // ResizeRedraw repaints the whole card on resize because the layout is proportional.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Controls.Add(_foto);
    }

    /// <summary>Sem produto: esconde a foto e mostra só a mensagem.</summary>
    public void Limpar(string mensagem)
    {
        _temProduto = false;
        // A null message is stored as empty, and the chips are cleared along with the product.
        _mensagem = mensagem ?? "";
        _chips = new();
        _foto.Visible = false;
        Invalidate();
    }

    public void Mostrar(int produtoId, string nome, decimal preco, List<Chip> chips)
    {
        _temProduto = true;
        _nome = nome ?? "";
        _preco = preco;
        _chips = chips ?? new();
        // Loads the product's photo into the PictureBox through PdvFoto before making the box
        // visible.
        Telas.Pdv.PdvFoto.Mostrar(_foto, produtoId);
        _foto.Visible = true;
        Posicionar();
        Invalidate();
    }

    /// <summary>
    /// Keeps the photo box aligned with the painted frame whenever the card changes size; the
    /// repaint itself comes from ResizeRedraw.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Posicionar(); }

    /// <summary>Quadro da foto e área do texto, conforme a disposição.</summary>
    private (Rectangle Foto, Rectangle Texto) Areas()
    {
        // Inner width and height are clamped at zero, so a card smaller than twice the margin
        // yields empty rectangles instead of negative sizes.
        int w = Math.Max(0, Width - 2 * Margem), h = Math.Max(0, Height - 2 * Margem);
        if (_modo == Disposicao.Horizontal)
        {
            // Horizontal: a square photo one third of the inner width, capped by the inner height.
            // Example: a 600 by 200 card gives w 568 and h 168, lado = min(168, 189) = 168, and
            // the text column starts at x 200 with width 384.
            int lado = Math.Min(h, Math.Max(0, w / 3));
            return (new Rectangle(Margem, Margem, lado, lado),
                    new Rectangle(2 * Margem + lado, Margem, Math.Max(0, w - lado - Margem), h));
        }
        // Vertical: the photo is two fifths of the inner height, capped by the width and centred,
        // with the text below. Example: 300 by 500 gives w 268, h 468, alt = min(268, 187) = 187,
        // photo x 56, text at y 219 with height 265.
        int alt = Math.Min(w, h * 2 / 5);
        return (new Rectangle(Margem + (w - alt) / 2, Margem, alt, alt),
                new Rectangle(Margem, 2 * Margem + alt, w, Math.Max(0, h - alt - Margem)));
    }

    /// <summary>
    /// The box is inset two pixels on each side so the rounded frame drawn in OnPaint stays visible
    /// around it.
    /// </summary>
    private void Posicionar() => _foto.Bounds = Rectangle.Inflate(Areas().Foto, -2, -2);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Paints the parent's background first so the corners outside the rounded rectangle match
        // what lies behind the card.
        UiTheme.PintarFundo(this, g);
        // The half-pixel offset and the reduced size keep the one-pixel anti-aliased border inside
        // the client area.
        using (var caminho = BotaoArredondado.CaminhoF(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 14))
        using (var fundo = new SolidBrush(BackColor))
        using (var borda = new Pen(UiTheme.Borda))
        {
            g.FillPath(fundo, caminho);
            g.DrawPath(borda, caminho);
        }

        if (!_temProduto)
        {
            // Empty state: the message is centred and wrapped within the margins, and NoPrefix
            // keeps ampersands literal.
            TextRenderer.DrawText(g, _mensagem, FonteMensagem, Rectangle.Inflate(ClientRectangle, -Margem, -Margem), UiTheme.Sub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        var (foto, txt) = Areas();
        using (var moldura = BotaoArredondado.CaminhoF(foto, 10))
        using (var pen = new Pen(UiTheme.Borda))
            g.DrawPath(pen, moldura);

        const TextFormatFlags quebra = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        int y = txt.Y;
        // The name wraps but is capped at two lines of its font plus two pixels; EndEllipsis
        // truncates anything longer.
        int altNome = Math.Min(TextRenderer.MeasureText(g, _nome, FonteNome, new Size(txt.Width, 0), quebra).Height, FonteNome.Height * 2 + 2);
        TextRenderer.DrawText(g, _nome, FonteNome, new Rectangle(txt.X, y, txt.Width, altNome), UiTheme.Texto, quebra);
        y += altNome + 6;

        var fontePreco = _modo == Disposicao.Horizontal ? FontePreco : FontePrecoMenor;
        var preco = "R$ " + _preco.ToString("N2", PtBr);
        TextRenderer.DrawText(g, preco, fontePreco, new Point(txt.X - 4, y), UiTheme.Primaria, TextFormatFlags.NoPrefix);
        y += fontePreco.Height + 10;

        // Chips flow left to right and wrap to a new row when the next one would pass the column's
        // right edge; the first chip of a row is placed even when it is wider than the column.
        int x = txt.X;
        foreach (var chip in _chips)
        {
            var cor = chip.Cor ?? UiTheme.Sub;
            var tamRot = TextRenderer.MeasureText(g, chip.Rotulo, UiTheme.Rotulo, Size.Empty, TextFormatFlags.NoPadding);
            var tamVal = TextRenderer.MeasureText(g, chip.Valor, UiTheme.Negrito, Size.Empty, TextFormatFlags.NoPadding);
            // Pill width is label plus value plus 26 px: 10 before the label, 6 between them and
            // 10 after the value; height adds 12 px of vertical padding.
            int w = tamRot.Width + tamVal.Width + 26, h = Math.Max(tamRot.Height, tamVal.Height) + 12;
            if (x > txt.X && x + w > txt.Right) { x = txt.X; y += h + 8; }
            // Once a chip would come within four pixels of the card's bottom, drawing stops and
            // the remaining chips are not shown.
            if (y + h > Height - 4) break;
            // The radius is half the pill height, so the ends are full semicircles.
            using (var c = BotaoArredondado.CaminhoF(new RectangleF(x, y, w, h), h / 2f))
            using (var fundo = new SolidBrush(UiTheme.Misturar(cor, Color.White, 0.88f)))
                g.FillPath(fundo, c);
            TextRenderer.DrawText(g, chip.Rotulo, UiTheme.Rotulo, new Point(x + 10, y + (h - tamRot.Height) / 2), UiTheme.Sub, TextFormatFlags.NoPadding);
            // The value uses the chip colour at full strength, or the normal text colour when the
            // chip has none.
            TextRenderer.DrawText(g, chip.Valor, UiTheme.Negrito, new Point(x + 16 + tamRot.Width, y + (h - tamVal.Height) / 2),
                chip.Cor ?? UiTheme.Texto, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            x += w + 8;
        }
    }
}
