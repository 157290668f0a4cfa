/*
 * Provides a scroll container that moves its single child, Conteudo, instead of relying on
 * AutoScroll. Conteudo's height is kept at the lowest Bottom of its children, and scrolling sets
 * Conteudo.Top to minus the offset, which is clamped to between 0 and MaxOffset on every layout
 * pass. The panel paints its own thumb and handles thumb drags and clicks on the track. While its
 * handle exists it is registered as an application-wide message filter, so it takes mouse-wheel
 * messages whenever the cursor is inside it, including over child controls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>
/// Painel com rolagem própria: o Conteudo é deslocado verticalmente pelo offset e
/// uma barra cinza arredondada é desenhada à direita quando o conteúdo transborda.
/// A roda do mouse é capturada por filtro de mensagens enquanto o cursor está
/// sobre o painel, inclusive sobre os controles filhos.
/// A altura do Conteudo acompanha o maior Bottom entre os filhos.
/// </summary>
public sealed class PainelRolavel : Panel, IMessageFilter
{
    /// <summary>
    /// Space reserved from Conteudo's width while the content overflows; the 6 px thumb is drawn
    /// inside it.
    /// </summary>
    const int LarguraBarra = 12;
    const int LarguraThumb = 6;
    const int ThumbMin = 40;
    /// <summary>
    /// Pixels scrolled per standard wheel notch of 120.
    /// </summary>
    const int Passo = 60;

    /// <summary>
    /// Pixels scrolled down; always kept between 0 and MaxOffset.
    /// </summary>
    int _offset;
    bool _hover;
    bool _arrastando;
    /// <summary>
    /// The mouse Y and the offset at the moment a thumb drag starts; moves are measured from these.
    /// </summary>
    int _dragY0;
    int _dragOff0;
    /// <summary>
    /// Guard flag used by AjustarLayout to ignore calls made while it is already running.
    /// </summary>
    bool _reentrante;

    public PainelRolavel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = UiTheme.Fundo;
        Conteudo.BackColor = UiTheme.Fundo;
        Conteudo.Location = Point.Empty;
        // Hooking each new child's SizeChanged makes a child that grows later also grow Conteudo
        // and the scroll range.
        Conteudo.ControlAdded += (_, e) =>
        {
            if (e.Control != null)
                e.Control.SizeChanged += (_, _) => RecalcularAltura();
            RecalcularAltura();
        };
        Controls.Add(Conteudo);
    }

    /// <summary>Filho interno - onde o conteúdo fica controlado pelo offset.</summary>
    public Panel Conteudo { get; } = new Panel();

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The filter is added when the handle is created and removed when it is destroyed, so a
        // closed panel stops taking wheel messages.
        Application.AddMessageFilter(this);
        RecalcularAltura();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Application.RemoveMessageFilter(this);
        base.OnHandleDestroyed(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        AjustarLayout();
        Invalidate();
    }

    /// <summary>
    /// Example: content 1000 px high in a 400 px view gives 600; content that fits gives 0.
    /// </summary>
    int MaxOffset => Math.Max(0, Conteudo.Height - ClientSize.Height);

    bool Transborda => Conteudo.Height > ClientSize.Height;

    void RecalcularAltura()
    {
        int alturaReal = 0;
        foreach (Control ctrl in Conteudo.Controls)
            alturaReal = Math.Max(alturaReal, ctrl.Bottom);
        if (Conteudo.Height != alturaReal) Conteudo.Height = alturaReal;
        AjustarLayout();
        Invalidate();
    }

    void AjustarLayout()
    {
        // Changing Conteudo's width can raise events that lead back here; the flag stops that
        // nested call.
        if (_reentrante) return; // evita reentrada ao redimensionar o Conteudo
        _reentrante = true;
        try
        {
            // When the content overflows, it narrows by 12 px so the scrollbar never covers it.
            int w = ClientSize.Width - (Transborda ? LarguraBarra : 0);
            if (w < 0) w = 0;
            if (Conteudo.Width != w) Conteudo.Width = w;
            if (_offset > MaxOffset) _offset = MaxOffset;
            if (_offset < 0) _offset = 0;
            Conteudo.Top = -_offset;
        }
        finally { _reentrante = false; }
    }

    void Rolar(int px)
    {
        int novo = Math.Min(MaxOffset, Math.Max(0, _offset - px));
        if (novo == _offset) return;
        _offset = novo;
        Conteudo.Top = -_offset;
        Invalidate();
    }

    public bool PreFilterMessage(ref Message m)
    {
        // Returning false leaves the message to its normal target. This happens when the panel is
        // hidden, has nothing to scroll, or the message is not a wheel message.
        if (m.Msg != 0x20A /* WM_MOUSEWHEEL */ || !IsHandleCreated || !Visible || MaxOffset == 0)
            return false;
        // The screen cursor position is used, so the check also works when the wheel message is
        // aimed at a child control.
        var cur = PointToClient(System.Windows.Forms.Cursor.Position);
        if (!ClientRectangle.Contains(cur)) return false;
        // The high word of WParam is the signed wheel delta. +120 (one notch up) becomes
        // Rolar(60), which lowers the offset by 60.
        int delta = unchecked((short)((long)m.WParam >> 16));
        Rolar(delta * Passo / 120);
        // Returning true consumes the message, so the child under the cursor does not also scroll.
        return true;
    }

    Rectangle RetThumb()
    {
        int viz = ClientSize.Height, total = Conteudo.Height;
        if (total <= viz) return Rectangle.Empty;
        // The thumb height is proportional to the visible share, with a minimum of 40. A 400 px
        // view over 1000 px gives 160; at offset 300 the top is 240·300/600 = 120.
        int th = Math.Max(ThumbMin, (int)((long)viz * viz / total));
        int trecho = viz - th;
        int top = MaxOffset == 0 ? 0 : (int)((long)trecho * _offset / MaxOffset);
        return new Rectangle(ClientSize.Width - LarguraBarra + 3, top + 2, LarguraThumb, th - 4);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var th = RetThumb();
        if (th.IsEmpty) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Thumb opacity rises from idle (80) to hover (130) to dragging (170).
        int alpha = _arrastando ? 170 : _hover ? 130 : 80;
        using var path = BotaoArredondado.CaminhoF(th, LarguraThumb / 2f);
        using var brush = new SolidBrush(Color.FromArgb(alpha, UiTheme.Sub));
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Transborda) return;
        var th = RetThumb();
        // A press on the thumb starts a drag. A press elsewhere in the bar pages one full view up
        // if above the thumb, or down if below it.
        if (th.Contains(e.Location)) { _arrastando = true; _dragY0 = e.Y; _dragOff0 = _offset; Invalidate(); return; }
        if (e.X >= ClientSize.Width - LarguraBarra)
            Rolar(e.Y < th.Y ? ClientSize.Height : -ClientSize.Height);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_arrastando)
        {
            int viz = ClientSize.Height;
            var th = RetThumb();
            int trecho = viz - th.Height;
            if (trecho > 0)
            {
                int delta = e.Y - _dragY0;
                // Mouse travel is scaled by MaxOffset over the free track. With 600 and 240,
                // moving 24 px scrolls 60 px.
                int novo = (int)((long)delta * MaxOffset / trecho) + _dragOff0;
                if (novo < 0) novo = 0;
                if (novo > MaxOffset) novo = MaxOffset;
                if (novo != _offset) { _offset = novo; Conteudo.Top = -_offset; Invalidate(); }
            }
            return;
        }
        bool novoHover = Transborda && RetThumb().Contains(e.Location);
        if (novoHover != _hover) { _hover = novoHover; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_arrastando) { _arrastando = false; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover) { _hover = false; Invalidate(); }
    }
}
