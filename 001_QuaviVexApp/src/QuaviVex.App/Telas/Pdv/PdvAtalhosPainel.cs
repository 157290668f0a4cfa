/*
 * Renders the keyboard-shortcut help as white cards in balanced columns. Layout gives each
 * section, in order, to whichever column is currently shortest, and both OnResize and OnPaint call
 * it. OnResize uses the result to set Height so every card fits, and OnPaint uses it to place and
 * draw each card: tinted header, colour dot and title, then one row per shortcut. A key string is
 * split on " / " into alternatives, each drawn as a keyboard chip with slashes between them.
 * LarguraTeclas measures with the same widths DesenharTeclas draws, so descriptions line up.
 */
namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Ajuda de atalhos do PDV: cards brancos em colunas, faixa superior na cor da seção
/// e "teclas" desenhadas como chips de teclado (GDI+).
/// </summary>
public sealed class PdvAtalhosPainel : Control
{
    /// <summary>
    /// One card: a title, an accent colour, and rows pairing a key combination with its
    /// description.
    /// </summary>
    public sealed record Secao(string Titulo, Color Cor,
        IReadOnlyList<(string Tecla, string Descricao)> Itens)
    {
        /// <summary>
        /// Lets callers pass the rows as inline tuples; the params array is cast and passed to the
        /// primary constructor.
        /// </summary>
        public Secao(string titulo, Color cor, params (string, string)[] itens) : this(titulo, cor, (IReadOnlyList<(string, string)>)itens) { }
    }

    private readonly IReadOnlyList<Secao> _secoes;
    /// <summary>
    /// Gap is the space between cards, the corner radius and the left inset; HTitulo is the header
    /// height, HItem the row height, and PadCard the bottom padding and the space after the chips.
    /// </summary>
    private const int Gap = 16, HTitulo = 44, HItem = 35, PadCard = 14;

    /// <summary>Abaixo de 640 px uma coluna; até 1400 duas; a partir de 1400 três.</summary>
    private int Colunas => Width < 1400 ? (Width < 640 ? 1 : 2) : 3;

    /// <summary>
    /// For example, three rows give 44 + 3 × 35 + 14 = 163 px.
    /// </summary>
    private static int AlturaCard(Secao s) => HTitulo + s.Itens.Count * HItem + PadCard;

    public PdvAtalhosPainel(params Secao[] secoes)
    {
        _secoes = secoes;
        // ResizeRedraw repaints everything on each resize, because the column count and card
        // widths depend on Width.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Ui.UiTheme.Fundo;
    }

    /// <summary>Posição de cada card (na coluna mais baixa) e altura pedida.</summary>
    private (List<Rectangle> cards, int altura) Layout()
    {
        // Width is split evenly after the gaps: Width 1000 gives 2 columns of (1000 − 16) / 2 =
        // 492 px, placed at x 0 and 508.
        int cols = Colunas, larg = (Width - Gap * (cols - 1)) / cols;
        var topos = new int[cols];
        var cards = new List<Rectangle>();
        foreach (var s in _secoes)
        {
            // On a tie IndexOf returns the first match, so the leftmost of the shortest columns
            // wins.
            int coluna = Array.IndexOf(topos, topos.Min());
            int h = AlturaCard(s);
            cards.Add(new Rectangle(coluna * (larg + Gap), topos[coluna], larg, h));
            topos[coluna] += h + Gap;
        }
        // The height is the bottom of the tallest column, trailing Gap included; with no sections
        // it is 0.
        return (cards, topos.Max());
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        int wanted = Layout().altura;
        // Layout depends only on Width, so the resize caused by setting Height computes the same
        // value and stops here.
        if (Height != wanted) Height = wanted;   // cresce conforme a janela (scroll do invólucro)
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Positions are recomputed on each paint so they match the current Width; cards[i] belongs
        // to _secoes[i].
        var cards = Layout().cards;

        using var fTitulo = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        using var fTecla = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        using var fItem = new Font("Segoe UI", 10f);

        for (int i = 0; i < _secoes.Count; i++)
        {
            var s = _secoes[i];
            var r = cards[i];

            // ── Cartão: branco + borda fina ──
            var rc = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);
            // The rectangle is 1 px smaller so the border pen stays inside the card bounds.
            using (var caminho = PdvUi.Arredondar(rc, Gap))
            {
                using var fundo = new SolidBrush(Color.White);
                g.FillPath(fundo, caminho);
                using var borda = new Pen(Ui.UiTheme.Borda);
                g.DrawPath(borda, caminho);
            }

            // ── Faixa do título na cor da seção + cabeça do card arredondada ──
            var faixa = new Rectangle(rc.X, rc.Y, rc.Width, HTitulo);
            // Only the top corners are rounded, so the header follows the card's top edge; alpha
            // 22 gives a faint wash of the section colour.
            using (var cab = PdvUi.Arredondar(faixa, Gap, topo: true, baixo: false))
            {
                using var clarear = new SolidBrush(Color.FromArgb(22, s.Cor));
                g.FillPath(clarear, cab);
            }
            // The 10 px dot is centred in the header at the Gap inset; the title starts at x + 34,
            // to the right of it.
            using (var ponto = new SolidBrush(s.Cor))
                g.FillEllipse(ponto, rc.X + Gap, rc.Y + HTitulo / 2 - 5, 10, 10);
            TextRenderer.DrawText(g, s.Titulo.ToUpperInvariant(), fTitulo,
                new Rectangle(rc.X + 34, rc.Y, rc.Width - HTitulo, HTitulo), s.Cor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // ── Largura das teclas: a maior combinação da seção ──
            int tmaxTecla = s.Itens.Max(it => LarguraTeclas(g, it.Tecla, fTecla));
            // The width comes from Max over the section's rows, which throws on an empty sequence,
            // so every section needs at least one row.
            tmaxTecla = Math.Min(tmaxTecla, rc.Width / 2);   // chip maior que o card não trava o layout

            // The first row starts 4 px below the header.
            int y = rc.Y + HTitulo + 4;
            foreach (var (tecla, desc) in s.Itens)
            {
                // Drawn at y + 5, the 25 px chip plus its 3 px shadow fits inside the 35 px row.
                DesenharTeclas(g, tecla, fTecla, rc.X + Gap, y + 5, tmaxTecla);
                // Descriptions start after the widest chip plus PadCard, so they align within the
                // card; the subtraction of 46 covers Gap 16, PadCard 14 and a 16 px right margin.
                TextRenderer.DrawText(g, desc, fItem,
                    new Rectangle(rc.X + Gap + tmaxTecla + PadCard, y,
                                  rc.Width - tmaxTecla - 46, HItem), Ui.UiTheme.Texto,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                y += HItem;
            }
        }
    }

    /// <summary>
    /// For example, "F2 / Ctrl+B" gives ["F2", "Ctrl+B"]; a string without the separator gives a
    /// single part.
    /// </summary>
    private static string[] Partes(string tecla) =>
        tecla.Split(" / ", StringSplitOptions.TrimEntries);

    /// <summary>
    /// The text width plus 18 px of padding, never below 40 px.
    /// </summary>
    private static int LarguraTecla(Graphics g, string t, Font f) =>
        Math.Max(40, TextRenderer.MeasureText(g, t, f).Width + 18);

    /// <summary>
    /// Chip widths plus 22 px per slash, the same steps DesenharTeclas moves x by; chips of 40 and
    /// 60 give 122.
    /// </summary>
    private static int LarguraTeclas(Graphics g, string tecla, Font f) =>
        Partes(tecla).Sum(p => LarguraTecla(g, p, f)) + (Partes(tecla).Length - 1) * 22;

    /// <summary>Teclas da combinação em chips claros; entre as alternativas escreve a barra. Chip limitado a <paramref name="wMax"/> px.</summary>
    private static void DesenharTeclas(Graphics g, string tecla, Font f, int x, int y, int wMax)
    {
        var partes = Partes(tecla);
        for (int i = 0; i < partes.Length; i++)
        {
            // Each chip is capped on its own, not the combination as a whole.
            int larg = Math.Min(LarguraTecla(g, partes[i], f), wMax);
            // The shadow is filled first and 3 px lower; the chip drawn over it leaves a bottom
            // strip showing as depth.
            var sombra = new Rectangle(x, y + 3, larg, 25);   // sombra "em degrau"
            var chip = new Rectangle(x, y, larg, 25);         // profundidade leve, 3px
            using (var c = PdvUi.Arredondar(sombra, 7))
            {
                using var pincelSombra = new SolidBrush(Color.FromArgb(203, 210, 224));
                g.FillPath(pincelSombra, c);
            }
            using (var c = PdvUi.Arredondar(chip, 7))
            {
                using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                    chip, Color.White, Color.FromArgb(240, 243, 249),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                g.FillPath(grad, c);
                using var borda = new Pen(Color.FromArgb(210, 216, 228));
                g.DrawPath(borda, c);
            }
            TextRenderer.DrawText(g, partes[i], f, chip, Ui.UiTheme.Texto,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += larg;
            if (i < partes.Length - 1)
            {
                TextRenderer.DrawText(g, "/", f, new Rectangle(x, y, 22, 25), Ui.UiTheme.Sub,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                x += 22;
            }
        }
    }
}
