/*
 * Shows a modal message drawn in the app's theme: a coloured circle with a symbol, a bold title,
 * the wrapped text and an OK button that both Enter and Esc trigger. Atencao, Erro and Bloqueio
 * only set the emoji and colour and then call Mostrar. Mostrar builds a form that is disposed on
 * return, sizes it to the message height, places it over the owner inside the screen's working
 * area, plays a system sound and shows it modally. DesenharSimbolo paints the circle each time the
 * symbol panel repaints.
 */
using System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>Mensagens no visual do sistema (no lugar do MessageBox): símbolo num círculo colorido,
/// título, texto e o botão OK (Enter/Esc fecham).</summary>
public static class AvisoDialog
{
    /// <summary>
    /// Atencao, Erro and Bloqueio all pass false, so they play the Exclamation sound.
    /// </summary>
    public static void Atencao(IWin32Window? dono, string titulo, string mensagem) =>
        Mostrar(dono, titulo, mensagem, "⚠️", UiTheme.Laranja, false);

    public static void Erro(IWin32Window? dono, string titulo, string mensagem) =>
        Mostrar(dono, titulo, mensagem, "⛔", UiTheme.Vermelho, false);

    /// <summary>Ação barrada (permissão, regra de negócio).</summary>
    public static void Bloqueio(IWin32Window? dono, string titulo, string mensagem) =>
        Mostrar(dono, titulo, mensagem, "🔒", UiTheme.Vermelho, false);

    /// <summary>Aviso genérico: <paramref name="icone"/> (emoji) no círculo da <paramref name="cor"/>;
    /// <paramref name="sucesso"/> escolhe o som (informação x alerta).</summary>
    public static void Mostrar(IWin32Window? dono, string titulo, string mensagem, string icone, Color cor, bool sucesso)
    {
        // Gets a taskbar entry only when there is no owner.
        using var f = new Form
        {
            Text = titulo, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            StartPosition = FormStartPosition.Manual, ShowInTaskbar = dono is null, BackColor = Color.White, Font = UiTheme.Base,
        };
        // Keeps the default form icon when IconeApp returns null.
        if (UiTheme.IconeApp() is { } ic) f.Icon = ic;

        var simbolo = new Panel { Bounds = new Rectangle(24, 24, 48, 48), BackColor = Color.White };
        simbolo.Paint += (_, e) => DesenharSimbolo(e.Graphics, icone, cor);
        var lblTitulo = new Label
        {
            Text = titulo, AutoSize = true, Location = new Point(88, 24), ForeColor = UiTheme.Texto,
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
        };
        // UseMnemonic false shows "&" literally. The label is as wide as the text wrapped at 400
        // px, and its height is measured the same way.
        var lblMsg = new Label
        {
            Text = mensagem, Location = new Point(89, 56), ForeColor = UiTheme.Texto, UseMnemonic = false,
            // Altura medida com quebra em 400 px (o AutoSize com MaximumSize não quebra linha no Mono).
            Size = TextRenderer.MeasureText(mensagem, UiTheme.Base, new Size(400, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix),
        };
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Fundo };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var ok = UiTheme.BotaoPrimario("OK");
        ok.DialogResult = DialogResult.OK;
        rodape.Controls.Add(UiTheme.BarraDireita(ok));

        f.Controls.Add(simbolo);
        f.Controls.Add(lblTitulo);
        f.Controls.Add(lblMsg);
        f.Controls.Add(rodape);
        f.AcceptButton = ok;
        // The same button is both accept and cancel, so Enter and Esc both close with OK.
        f.CancelButton = ok;
        // Example: a message 40 px tall gives max(96, 120) + 60 = 180 px. A one-line message 15 px
        // tall gives 95, so the 96 minimum applies and the height is 156.
        f.ClientSize = new Size(520, Math.Max(96, 56 + lblMsg.Height + 24) + rodape.Height);

        // Centraliza sobre o dono, sem sair da área útil da tela.
        var sobre = (dono is Control c ? c.FindForm() ?? c : dono != null ? Control.FromHandle(dono.Handle) : null) as Control;
        // A Control owner resolves to its form, and any other window is looked up by handle.
        // Without an owner, the screen under the mouse is used and the form centres on its working
        // area.
        var area = (sobre != null ? Screen.FromControl(sobre) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        var centro = sobre != null ? sobre.RectangleToScreen(sobre.ClientRectangle) : area;
        // The form is first centred over the owner and then pushed back inside the working area:
        // near the right edge, Left becomes area.Right − f.Width.
        f.Location = new Point(
            Math.Max(area.Left, Math.Min(area.Right - f.Width, centro.Left + (centro.Width - f.Width) / 2)),
            Math.Max(area.Top, Math.Min(area.Bottom - f.Height, centro.Top + (centro.Height - f.Height) / 2)));

        // A failure to play the sound is ignored, and the message is shown anyway.
        try { (sucesso ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Exclamation).Play(); } catch { }
        f.ShowDialog(dono);
    }

    private static void DesenharSimbolo(Graphics g, string icone, Color cor)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Blends 82% toward white for a pale disk. The 47 px size keeps the edge inside the 48 px
        // panel.
        using (var fundo = new SolidBrush(UiTheme.Misturar(cor, Color.White, 0.82f))) g.FillEllipse(fundo, 0, 0, 47, 47);
        // Símbolos simples (fonte comum) para os emojis de sempre; os demais vêm do Icones.
        var sinal = icone.TrimEnd('\uFE0F') switch
        {
            "⚠" or "❗" or "❕" => "!",
            "⛔" or "❌" or "✖" => "✕",
            "✅" or "✔" => "✓",
            "🔒" => "⊘",
            "ℹ" => "i",
            _ => null,
        };
        // Trailing U+FE0F is trimmed before matching, so "⚠️" matches "⚠". Emojis without a
        // plain-text symbol are drawn as a 28 px image from Icones, 10 px in, which centres it in
        // the circle.
        if (sinal == null) { g.DrawImage(Icones.Obter(null, icone, 28), 10, 10, 28, 28); return; }
        using var fonte = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var pincel = new SolidBrush(cor);
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The 48 px box is shifted down 1 px, and the text is centred both ways inside it.
        g.DrawString(sinal, fonte, pincel, new RectangleF(0, 1, 48, 48), fmt);
    }
}
