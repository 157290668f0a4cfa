/*
 * Shows a borderless, topmost notice in the lower right of the owner's screen without taking
 * focus. Mostrar creates and positions it and returns the instance so the caller can close it
 * later; unless fixo is set, a 12-second timer closes it. A click anywhere closes it and runs the
 * callback, except a click on the enlarged close area, which only closes it.
 */
using System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>Aviso flutuante (canto inferior direito, sem roubar o foco) de pedido novo da loja virtual:
/// clicar executa a ação e fecha; o "×" só fecha.</summary>
public class ToastPedido : Form
{
    private static readonly Font FonteTitulo = new("Segoe UI Semibold", 10.5f, FontStyle.Bold);
    private readonly string _titulo, _corpo;
    private readonly Action _aoClicar;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread, where calling Close is allowed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 12000 };
    private readonly Rectangle _fechar;

    /// <summary>
    /// Returning true shows the window without activating it, so typing in the main screen is not
    /// interrupted.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    private ToastPedido(string titulo, string corpo, Action aoClicar, bool fixo)
    {
        _titulo = titulo;
        _corpo = corpo;
        _aoClicar = aoClicar;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        Size = new Size(380, 98);
        // The close box is computed from the width just set; it is both where the × is drawn and
        // the basis of the click test.
        _fechar = new Rectangle(Width - 30, 8, 22, 22);
        // Sem "fixo", some sozinho depois de alguns segundos.
        _timer.Tick += (_, _) => Close();
        // With fixo the timer never starts and the notice stays until it is clicked or its owner
        // closes it.
        if (!fixo) _timer.Start();
    }

    /// <summary>Mostra o aviso sobre a tela do <paramref name="dono"/>; <paramref name="fixo"/> = fica até ser
    /// clicado ou fechado (o dono o fecha quando outro chega).</summary>
    public static ToastPedido Mostrar(Form dono, string titulo, string corpo, Action aoClicar, bool fixo)
    {
        var t = new ToastPedido(titulo, corpo, aoClicar, fixo);
        var area = Screen.FromControl(dono).WorkingArea;
        // 18 pixels in from the right and bottom of the working area, which excludes the taskbar.
        t.Location = new Point(area.Right - t.Width - 18, area.Bottom - t.Height - 18);
        t.Show(dono);
        return t;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var fechar = _fechar;
        // The hit area grows four pixels on each side, 30 by 30 instead of the drawn 22 by 22.
        fechar.Inflate(4, 4);
        // The notice closes before the callback runs, so the action happens with the notice
        // already gone.
        Close();
        if (!fechar.Contains(e.Location)) _aoClicar();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var borda = new Pen(UiTheme.BordaForte)) g.DrawRectangle(borda, 0, 0, Width - 1, Height - 1);
        // A five-pixel accent stripe along the left edge.
        using (var faixa = new SolidBrush(UiTheme.Acento)) g.FillRectangle(faixa, 0, 0, 5, Height);
        using (var circulo = new SolidBrush(UiTheme.Misturar(UiTheme.Acento, Color.White, 0.85f))) g.FillEllipse(circulo, 20, 26, 44, 44);
        g.DrawImage(Icones.Obter("loja", "🛍️", 24, UiTheme.Acento), 30, 36, 24, 24);
        TextRenderer.DrawText(g, _titulo, FonteTitulo, new Rectangle(78, 20, Width - 116, 24), UiTheme.Texto,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _corpo, UiTheme.Base, new Rectangle(78, 46, Width - 92, 40), UiTheme.Sub,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "×", FonteTitulo, _fechar, UiTheme.Sub,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed together with the form, which also stops it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
