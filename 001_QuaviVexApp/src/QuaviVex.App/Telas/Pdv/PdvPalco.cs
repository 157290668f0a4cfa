/*
 * Draws the status display of a point-of-sale screen on a transparent, double-buffered WinForms
 * control that has no input of its own. OnPaint picks one of two painters from Modo. PintarOcioso
 * draws the centered "free" or "closed" screen: an optional round shortcut badge, a large title
 * and a hint. PintarCupom stacks an optional warning pill, the item card, a grid of indicators and
 * a row of reminder chips, dropping sections that do not fit the height. The caller supplies data
 * through Modo, DefinirCupom, Text and ForeColor, and each of these triggers a repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Palco visual do PDV.
///
/// Não tem entrada de produto: ela <b>mostra</b> o estado do caixa num texto grande, legível a 3 metros.
///   - <see cref="ModoPalco.Livre"/>    caixa aberto, sem cupom — "Bipe ou digite um produto para começar".
///   - <see cref="ModoPalco.Fechado"/>  sem caixa — aponta o atalho que abre (F9, Supervisor).
///   - <see cref="ModoPalco.Cupom"/>    venda em andamento — cartão do último item + totais + chips de lembrete.
/// </summary>
public sealed class PdvPalco : System.Windows.Forms.Control
{
    /// <summary>
    /// Cupom routes painting to PintarCupom; Livre and Fechado both go to PintarOcioso, which
    /// differs only in colour, shortcut and wording.
    /// </summary>
    public enum ModoPalco { Livre, Fechado, Cupom }

    /// <summary>
    /// Every field arrives as display text that the caller has already formatted; Total is drawn
    /// with "R$ " in front of it. An empty Extra removes the third line of the card, and Alerta
    /// turns the accent stripe and the Extra text amber.
    /// </summary>
    public sealed record Item(string Nome, string QtdUnit, string Total, string Extra, bool Alerta);

    /// <summary>
    /// Rotulo is always drawn in the secondary text colour; Cor applies only to the large Valor
    /// text.
    /// </summary>
    public sealed record Indicador(string Rotulo, string Valor, Color Cor);

    /// <summary>
    /// A freshly created control starts in Livre, so it paints the "CAIXA LIVRE" screen until a
    /// mode is assigned.
    /// </summary>
    private ModoPalco _modo = ModoPalco.Livre;
    private Item? _ultimo;
    /// <summary>
    /// These lists start empty rather than null, so PintarCupom can count them safely even before
    /// DefinirCupom has been called.
    /// </summary>
    private IReadOnlyList<Indicador> _indicadores = [];
    private IReadOnlyList<string> _chips = [];

    /// <summary>Texto que, no modo cupom, não é tratado como aviso — o Control.Text usa o palco como barra de avisos.</summary>
    public string TextoPadraoCupom  { get; set; } = "CUPOM ABERTO";

    public PdvPalco()
    {
        // The style flags give flicker-free, fully owner-drawn painting and a repaint on every
        // resize. SupportsTransparentBackColor must be enabled before the Transparent BackColor
        // below is assigned, because WinForms rejects a transparent back colour without it.
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public ModoPalco Modo
    {
        get => _modo;
        // Every assignment repaints the control, even when the value is unchanged.
        set { _modo = value; Invalidate(); }
    }

    /// <summary>
    /// Replaces all three pieces of coupon data together and repaints once. The list references are
    /// stored as received, so the next repaint shows whatever those lists hold at that moment. Modo
    /// is left unchanged; the caller must set it to Cupom separately. A null item shows "VENDA
    /// ABERTA" with a placeholder card.
    /// </summary>
    public void DefinirCupom(Item? ultimo, IReadOnlyList<Indicador> indicadores, IReadOnlyList<string> chips)
    {
        _ultimo = ultimo; _indicadores = indicadores; _chips = chips;
        Invalidate();
    }

    // A barra de avisos da tela fala com o palco pela propriedade Text.
    protected override void OnTextChanged(EventArgs e)        { base.OnTextChanged(e); Invalidate(); }
    /// <summary>
    /// ForeColor tints the idle title and the warning pill; a colour with alpha 0 makes both fall
    /// back to their PdvUi defaults.
    /// </summary>
    protected override void OnForeColorChanged(EventArgs e)   { base.OnForeColorChanged(e); Invalidate(); }

    /// <summary>
    /// The scale is relative to an 860×580 design size and is clamped. For example, 1720×1160 gives
    /// min(2.0, 2.0) = 2.0, clamped to 1.25; 430×580 gives min(0.5, 1.0) = 0.5, raised to 0.78.
    /// </summary>
    private float Escala => Math.Clamp(Math.Min(Width / 860f, Height / 580f), 0.78f, 1.25f);

    protected override void OnPaint(PaintEventArgs e)
    {
        // Below 40 px in either direction nothing is painted at all.
        if (Width < 40 || Height < 40) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        if (_modo == ModoPalco.Cupom) PintarCupom(g);
        else PintarOcioso(g);
    }

    /// <summary>
    /// The idle screen is built top to bottom: an optional shortcut badge, then the title, then the
    /// hint. The whole block is centered vertically.
    /// </summary>
    private void PintarOcioso(Graphics g)
    {
        float s = Escala;
        bool fechado = _modo == ModoPalco.Fechado;
        Color cor = fechado ? Color.FromArgb(255, 170, 120) : PdvUi.Teal;
        string atalho = fechado ? "F9" : "F5";
        string titulo = fechado ? "CAIXA FECHADO" : "CAIXA LIVRE";
        // A non-blank Text replaces the default title, which lets the screen's warning bar take
        // over the headline.
        string chamada = string.IsNullOrWhiteSpace(Text) ? titulo : Text;
        string dica = fechado
            ? "Abra o caixa pelo Supervisor (F9) para começar a vender"
            : "Bipe ou digite um produto para começar  ·  F5 abre a venda";

        int kb            = (int)(150 * s);                                   // ícone do atalho
        using var fTitulo = new Font("Segoe UI Light", 40 * s);               // o anúncio é a parte GRANDE
        using var fDica   = new Font("Segoe UI", 13 * s);

        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        // Text wraps inside the control width minus 80*s, but never inside less than 100 px.
        int larguraTx = Math.Max(100, Width - (int)(80 * s));
        var mTitulo   = TextRenderer.MeasureText(g, chamada, fTitulo, new Size(larguraTx, int.MaxValue), flags);
        var mDica     = TextRenderer.MeasureText(g, dica, fDica, new Size(larguraTx, int.MaxValue), flags);

        int gapIcone   = (int)(34 * s);
        int gapEntre   = (int)(14 * s);
        // The badge is drawn only when title, hint, badge, both gaps and 40 px of slack all fit.
        // Otherwise it is dropped and only the text is centered.
        bool mostrarKb = Height > mTitulo.Height + mDica.Height + kb + gapIcone + gapEntre + 40;
        int blocoTotal = mTitulo.Height + gapEntre + mDica.Height + (mostrarKb ? kb + gapIcone : 0);
        // When the block is taller than the control, y is clamped to 10, so the text starts near
        // the top instead of above it.
        int y          = Math.Max(10, (Height - blocoTotal) / 2);

        if (mostrarKb)
        {
            // Grande e centralizado: redondinho com auréola do acento, e o atalho dentro.
            var rKb = new Rectangle((Width - kb) / 2, y, kb, kb);

            using (var halo = new GraphicsPath())
            {
                // The halo extends 36*s beyond the circle and fades from alpha 60 at its center to
                // fully transparent at its edge.
                halo.AddEllipse(Rectangle.Inflate(rKb, (int)(36 * s), (int)(36 * s)));
                using var brHalo = new PathGradientBrush(halo)
                {
                    CenterColor    = Color.FromArgb(60, cor),
                    SurroundColors = [Color.FromArgb(0, cor)],
                };
                g.FillPath(brHalo, halo);
            }
            using (var brFundo = new SolidBrush(Color.FromArgb(150, PdvUi.Barra)))
                g.FillEllipse(brFundo, rKb);
            // The ring is drawn 3 px inside the circle so the thick pen stays within the filled
            // disc.
            using (var penAnel = new Pen(cor, Math.Max(3f, 5 * s)))
                g.DrawEllipse(penAnel, Rectangle.Inflate(rKb, -3, -3));

            // Ícone da tecla (atalho-f9-supervisor / atalho-f5-venda). Sem o SVG, cai no cartão com o texto.
            string iconeKb = fechado ? "atalho-f9-supervisor" : "atalho-f5-venda";
            // When Icones.TemArte reports no art for the key, a rounded key cap with the shortcut
            // text is drawn instead.
            if (Icones.TemArte(iconeKb))
            {
                // The icon takes 62% of the badge and is centered inside it; for example, kb = 150
                // gives a 93 px icon with 28 px on each side.
                int tamKb = (int)(kb * 0.62f);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(Icones.Obter(iconeKb, "", tamKb),
                    new Rectangle(rKb.X + (kb - tamKb) / 2, rKb.Y + (kb - tamKb) / 2, tamKb, tamKb));
            }
            else
            {
                int ck = (int)(78 * s), ka = (int)(60 * s);
                // The fallback key cap is a 78×60 (scaled) rectangle centered in the badge, with a
                // gradient from the accent colour down to a 25%-darker shade.
                var rKt = new Rectangle(rKb.X + (kb - ck) / 2, rKb.Y + (kb - ka) / 2, ck, ka);
                using (var pKt = PdvUi.Arredondar(rKt, (int)(12 * s)))
                using (var bKt = new LinearGradientBrush(rKt, cor, Escurecer(cor, 0.25f), LinearGradientMode.Vertical))
                    g.FillPath(bKt, pKt);
                using var fKt = new Font("Segoe UI Semibold", 20 * s, FontStyle.Bold);
                TextRenderer.DrawText(g, atalho, fKt, rKt, PdvUi.Contraste,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            y += kb + gapIcone;
        }

        var corTitulo = ForeColor.A == 0 ? PdvUi.Txt : ForeColor;
        TextRenderer.DrawText(g, chamada, fTitulo,
            new Rectangle((Width - larguraTx) / 2, y, larguraTx, mTitulo.Height), corTitulo, flags);
        y += mTitulo.Height + gapEntre;
        TextRenderer.DrawText(g, dica, fDica,
            new Rectangle((Width - larguraTx) / 2, y, larguraTx, mDica.Height), PdvUi.Sub, flags);
    }

    /// <summary>
    /// The coupon view is a centered column at most 980*s wide. Section heights are computed first,
    /// the lowest sections are dropped if the total does not fit, and then everything is drawn
    /// downward from a vertically centered y.
    /// </summary>
    private void PintarCupom(Graphics g)
    {
        float s = Escala;
        int pad   = (int)(40 * s);
        // If fewer than 120 px remain after the side padding, nothing is drawn in coupon mode.
        int largura = Math.Min(Width - 2 * pad, (int)(980 * s));
        if (largura < 120) return;
        int x = (Width - largura) / 2;

        // Text is shown as a warning only when it is non-blank and differs from TextoPadraoCupom,
        // so the default label never produces a pill.
        bool temAviso    = !string.IsNullOrWhiteSpace(Text) && Text != TextoPadraoCupom;
        int hAviso       = temAviso ? (int)(46 * s) : 0;
        int hCabecalho   = (int)(26 * s);
        int hCartao      = (int)(176 * s);
        int indicadores  = _indicadores.Count;
        int gapInd       = (int)(14 * s);
        int alturaInd    = (int)(90 * s);
        int colunas      = indicadores;
        // With more than two indicators, the layout falls back to two columns when equal columns
        // would be narrower than 165*s. For example, at s = 1, largura = 600 with four indicators
        // gives (600-42)/4 = 139, so two columns are used; three indicators at 980 give 317 each
        // and stay in one row.
        if (indicadores > 2 && (largura - gapInd * (indicadores - 1)) / indicadores < (int)(165 * s)) colunas = 2;
        // This is a ceiling division: four indicators in two columns give two rows, so hInd = 2*90
        // + 14 = 194 at s = 1.
        int linhas       = indicadores == 0 ? 0 : (indicadores + colunas - 1) / colunas;
        int hInd         = linhas == 0 ? 0 : linhas * alturaInd + (linhas - 1) * gapInd;
        int hChips       = _chips.Count > 0 ? (int)(38 * s) : 0;
        int gap          = (int)(22 * s);

        // Se o bloco não cabe na altura do painel, o último a sair é o bloco de indicadores.
        int Soma() => (temAviso ? hAviso + gap : 0) + hCabecalho + hCartao + (hInd > 0 ? gap + hInd : 0) + (hChips > 0 ? gap + hChips : 0);
        // The two checks run in sequence, and Soma reads the updated heights each time. Chips are
        // dropped first; indicators go only if the layout still overflows. The warning, header and
        // card are always kept.
        if (Soma() > Height - 20) hChips = 0;
        if (Soma() > Height - 20) hInd = 0;

        int y = Math.Max(10, (Height - Soma()) / 2);

        // Aviso
        if (temAviso)
        {
            PintarAviso(g, new Rectangle(x, y, largura, hAviso), s);
            y += hAviso + gap;
        }

        // Rótulo da área do item
        using var fCabec = new Font("Segoe UI Semibold", 9.5f * s, FontStyle.Bold);
        TextRenderer.DrawText(g, _ultimo is null ? "VENDA ABERTA" : "ÚLTIMO ITEM", fCabec,
            new Rectangle(x + 4, y, largura, hCabecalho), PdvUi.Sub, TextFormatFlags.VerticalCenter);
        y += hCabecalho;

        // Cartão do último item
        PintarCartaoItem(g, new Rectangle(x, y, largura, hCartao), s);
        y += hCartao;

        // Indicadores
        if (hInd > 0)
        {
            y += gap;
            // The width of each indicator is the column width minus the gaps, split evenly;
            // integer division can leave a few pixels unused on the right.
            int larguraInd = (largura - gapInd * (colunas - 1)) / colunas;
            for (int i = 0; i < indicadores; i++)
            {
                // The grid is filled row by row: with two columns, index 3 lands at column 1, row
                // 1.
                int col = i % colunas, lin = i / colunas;
                PintarIndicador(g, new Rectangle(x + col * (larguraInd + gapInd), y + lin * (alturaInd + gapInd), larguraInd, alturaInd), _indicadores[i], s);
            }
            y += hInd;
        }

        // Chips de lembrete
        if (hChips > 0)
        {
            y += gap;
            using var fChip = new Font("Segoe UI", 10 * s);
            int cx = x, margem = (int)(10 * s), padHz = (int)(16 * s);
            foreach (string chip in _chips)
            {
                int lChip = TextRenderer.MeasureText(g, chip, fChip).Width + padHz * 2;
                // The first chip that would overflow the column width stops the loop, so later
                // chips are skipped even if they are shorter.
                if (cx + lChip > x + largura) break;
                var r = new Rectangle(cx, y, lChip, hChips);
                // A corner radius of half the height turns each chip into a pill shape.
                using (var p = PdvUi.Arredondar(r, hChips / 2))
                {
                    using var b = new SolidBrush(Color.FromArgb(120, PdvUi.Card));
                    g.FillPath(b, p);
                    using var pen = new Pen(PdvUi.LinhaSep); g.DrawPath(pen, p);
                }
                TextRenderer.DrawText(g, chip, fChip, r, PdvUi.Txt, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                cx += lChip + margem;
            }
        }
    }

    /// <summary>
    /// The pill uses the ForeColor tint, or Teal when ForeColor is fully transparent, with a faint
    /// fill and a stronger border in the same colour.
    /// </summary>
    private void PintarAviso(Graphics g, Rectangle r, float s)
    {
        var cor = ForeColor.A == 0 ? PdvUi.Teal : ForeColor;
        using (var p = PdvUi.Arredondar(r, r.Height / 2))
        {
            using (var fundo = new SolidBrush(Color.FromArgb(40, cor)))  g.FillPath(fundo, p);
            using (var pen   = new Pen(Color.FromArgb(150, cor), 1.4f))  g.DrawPath(pen, p);
        }
        using var fAviso = new Font("Segoe UI Semibold", 12 * s, FontStyle.Bold);
        // The text is inset 20*s on each side and kept to one line, with an ellipsis when it is
        // too long.
        TextRenderer.DrawText(g, Text, fAviso, Rectangle.Inflate(r, -(int)(20 * s), 0), cor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// The item card has a horizontal gradient background, a left accent stripe, and either a
    /// placeholder or the item details. It switches to PintarItemEstreito when the total would
    /// crowd out the name.
    /// </summary>
    private void PintarCartaoItem(Graphics g, Rectangle r, float s)
    {
        int raio = (int)(20 * s);
        using (var p = PdvUi.Arredondar(r, raio))
        using (var fundo = new LinearGradientBrush(r, Color.FromArgb(30, 58, 102), PdvUi.Card, LinearGradientMode.Horizontal))
        {
            g.FillPath(fundo, p);
            using var pen = new Pen(PdvUi.LinhaSep, 1.2f);
            g.DrawPath(pen, p);
        }

        // Faixa de acento do lado esquerdo (alerta = âmbar)
        var acento = _ultimo?.Alerta == true ? Color.FromArgb(255, 186, 84) : PdvUi.Teal;
        // The stripe sits 14*s from the left edge and leaves a 22*s margin at the top and bottom;
        // it is never thinner than 4 px.
        var faixa = new Rectangle(r.X + (int)(14 * s), r.Y + (int)(22 * s), Math.Max(4, (int)(6 * s)), r.Height - (int)(44 * s));
        using (var pf = PdvUi.Arredondar(faixa, faixa.Width / 2))
        using (var bf = new SolidBrush(acento))
            g.FillPath(bf, pf);

        int pl = (int)(40 * s);
        // The content area starts 40*s from the left, clear of the stripe, with 28*s of right
        // padding and 20*s of vertical padding.
        var area = new Rectangle(r.X + pl, r.Y + (int)(20 * s), r.Width - pl - (int)(28 * s), r.Height - (int)(40 * s));

        // With no item, only the centered placeholder text is drawn.
        if (_ultimo is null)
        {
            using var fVazio = new Font("Segoe UI Light", 22 * s);
            TextRenderer.DrawText(g, "Passe o primeiro produto", fVazio, area, PdvUi.Sub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // Totais à direita; o que sobra é do nome
        using var fNome  = new Font("Segoe UI Semibold", 32 * s, FontStyle.Bold);
        using var fQtd   = new Font("Segoe UI", 14 * s);
        using var fTotal = new Font("Segoe UI Semibold", 24 * s, FontStyle.Bold);
        using var fExtra = new Font("Segoe UI Semibold", 11 * s, FontStyle.Bold);

        var valor   = "R$ " + _ultimo.Total;
        int larguraTotal = TextRenderer.MeasureText(g, valor, fTotal).Width;
        // The narrow layout is used when the total would take more than 45% of the area. For
        // example, with area 500 and total 240, 260 < 275, so the narrow layout is chosen; with a
        // total of 200, 300 ≥ 275, so the wide layout is kept.
        if (area.Width - larguraTotal < area.Width * 0.55f)
        {
            PintarItemEstreito(g, area, s, acento);
            return;
        }
        // The total is right-aligned in a rectangle exactly as wide as its measured text and as
        // tall as the whole area.
        var rTotal = new Rectangle(area.Right - larguraTotal, area.Y, larguraTotal, area.Height);
        TextRenderer.DrawText(g, valor, fTotal, rTotal, Color.White,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

        // Bloco central: NOME (linha 1) + QTD×UNIT (linha 2) + EXTRA (linha 3).
        var rTexto = new Rectangle(area.X, area.Y, Math.Max(60, rTotal.X - area.X - (int)(24 * s)), area.Height);
        // The name block gets whatever is left to the left of the total minus a 24*s gap, but
        // never less than 60 px.
        const TextFormatFlags fmtCentral = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;

        // Mede as 3 linhas pra centralizar o bloco como um todo.
        int hNome  = TextRenderer.MeasureText(g, "Ag", fNome).Height;
        int hQtd   = TextRenderer.MeasureText(g, "Ag", fQtd).Height;
        int hExtra = _ultimo.Extra.Length > 0 ? TextRenderer.MeasureText(g, "Ag", fExtra).Height : 0;
        int espNome = (int)(4 * s), espExtra = (int)(8 * s);
        int blocoAltura = hNome + espNome + hQtd + (hExtra > 0 ? espExtra + hExtra : 0);
        // The two or three lines are centered as one block; when the block is taller than the
        // area, it is aligned to the top instead.
        int yCentral = rTexto.Y + Math.Max(0, (rTexto.Height - blocoAltura) / 2);

        TextRenderer.DrawText(g, _ultimo.Nome, fNome,
            new Rectangle(rTexto.X, yCentral, rTexto.Width, hNome), PdvUi.Txt, fmtCentral);
        yCentral += hNome + espNome;

        TextRenderer.DrawText(g, _ultimo.QtdUnit, fQtd,
            new Rectangle(rTexto.X, yCentral, rTexto.Width, hQtd), PdvUi.Sub, fmtCentral);

        if (hExtra > 0)
        {
            yCentral += hQtd + espExtra;
            PdvUi.TextoComIcone(g, _ultimo.Extra, fExtra,
                new Rectangle(rTexto.X, yCentral, rTexto.Width, hExtra), acento, false);
        }
    }

    /// <summary>
    /// Variante para quando o painel direito está estreito demais para nome + total na mesma linha.
    /// </summary>
    private void PintarItemEstreito(Graphics g, Rectangle area, float s, Color acento)
    {
        // This method is reached only from PintarCartaoItem after its null check, so _ultimo is
        // set here.
        var ultimo = _ultimo!;
        using var fNome  = new Font("Segoe UI Semibold", 19 * s, FontStyle.Bold);
        using var fQtd   = new Font("Segoe UI", 12.5f * s);
        using var fTotal = new Font("Segoe UI Semibold", 24 * s, FontStyle.Bold);
        using var fExtra = new Font("Segoe UI Semibold", 10.5f * s, FontStyle.Bold);

        var fmt = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        int hNome = TextRenderer.MeasureText(g, "Ag", fNome).Height;
        int hTotal = TextRenderer.MeasureText(g, "Ag", fTotal).Height;
        int hExtra = ultimo.Extra.Length > 0 ? TextRenderer.MeasureText(g, "Ag", fExtra).Height : 0;
        int gap = (int)(4 * s);
        // The narrow layout stacks the name, a shared quantity-and-total row, and the optional
        // Extra line, and centers the stack vertically.
        int altura = hNome + gap + hTotal + (hExtra > 0 ? gap + hExtra : 0);
        int y = area.Y + Math.Max(0, (area.Height - altura) / 2);

        TextRenderer.DrawText(g, ultimo.Nome, fNome,
            new Rectangle(area.X, y, area.Width, hNome), PdvUi.Txt, fmt);
        y += hNome + gap;

        string valor = "R$ " + ultimo.Total;
        // The total is right-aligned and capped at the area width. QtdUnit takes the remaining
        // space to its left, minus 12*s, but never less than 20 px.
        int largTotal = Math.Min(area.Width, TextRenderer.MeasureText(g, valor, fTotal).Width);
        TextRenderer.DrawText(g, valor, fTotal,
            new Rectangle(area.Right - largTotal, y, largTotal, hTotal), Color.White,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, ultimo.QtdUnit, fQtd,
            new Rectangle(area.X, y, Math.Max(20, area.Width - largTotal - (int)(12 * s)), hTotal), PdvUi.Sub,
            fmt);

        if (hExtra > 0)
        {
            y += hTotal + gap;
            PdvUi.TextoComIcone(g, ultimo.Extra, fExtra, new Rectangle(area.X, y, area.Width, hExtra), acento, false);
        }
    }

    /// <summary>
    /// Each indicator is a rounded card with a small label above a large coloured value; both are
    /// single lines, cut with an ellipsis, and inset 18*s on each side.
    /// </summary>
    private static void PintarIndicador(Graphics g, Rectangle r, Indicador ind, float s)
    {
        using (var p = PdvUi.Arredondar(r, (int)(16 * s)))
        using (var fundo = new SolidBrush(Color.FromArgb(170, PdvUi.Card)))
        {
            g.FillPath(fundo, p);
            using var pen = new Pen(PdvUi.LinhaSep);
            g.DrawPath(pen, p);
        }
        int pad = (int)(18 * s);
        using var fRot = new Font("Segoe UI Semibold", 9 * s, FontStyle.Bold);
        using var fVal = new Font("Segoe UI Semibold", 20 * s, FontStyle.Bold);
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        int altRot = TextRenderer.MeasureText(g, "Ag", fRot).Height;
        int altVal = TextRenderer.MeasureText(g, "Ag", fVal).Height;
        // The label, a 4*s gap and the value are centered as one block inside the card.
        int y = r.Y + (r.Height - altRot - altVal - (int)(4 * s)) / 2;
        TextRenderer.DrawText(g, ind.Rotulo, fRot,
            new Rectangle(r.X + pad, y, r.Width - 2 * pad, altRot), PdvUi.Sub, flags);
        TextRenderer.DrawText(g, ind.Valor, fVal,
            new Rectangle(r.X + pad, y + altRot + (int)(4 * s), r.Width - 2 * pad, altVal), ind.Cor, flags);
    }

    /// <summary>
    /// Each RGB channel is multiplied by 1 - t; for example, t = 0.25 turns R = 200 into 150.
    /// </summary>
    private static Color Escurecer(Color c, float t) =>
        Color.FromArgb((int)(c.R * (1 - t)), (int)(c.G * (1 - t)), (int)(c.B * (1 - t)));
}
