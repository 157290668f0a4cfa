/*
 * Builds a full-size placeholder view with a 56 px header strip on top and, below it, a white
 * rounded card holding the module's icon, title and description. The card is re-centered whenever
 * the body panel resizes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas;

/// <summary>Tela de aviso de módulo ainda não disponível nesta fase.</summary>
public sealed class AvisoFaseView : UserControl
{
    public AvisoFaseView(string slug, string emoji, string titulo, string descricao)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cab = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        cab.Controls.Add(UiTheme.CabecalhoTitulo(slug, emoji, titulo));

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        var cartao = new PainelArredondado
        {
            Size = new Size(620, 260), Raio = 18, BackColor = Color.White, CorBorda = UiTheme.Borda,
        };
        var pic = new PictureBox
        {
            Image = Icones.Obter(slug, emoji, 56), SizeMode = PictureBoxSizeMode.CenterImage,
            Location = new Point(282, 34), BackColor = Color.Transparent,
        };
        // The 560 px width at x=30 leaves 30 px margins on both sides of the 620 px card.
        var lblT = new Label
        {
            Text = titulo, AutoSize = false, Size = new Size(560, 30), Location = new Point(30, 110),
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
            ForeColor = UiTheme.Texto, BackColor = Color.Transparent,
        };
        var lblD = new Label
        {
            Text = descricao, AutoSize = false, Size = new Size(560, 100), Location = new Point(30, 146),
            TextAlign = ContentAlignment.TopCenter, Font = UiTheme.Base, ForeColor = UiTheme.Sub,
            BackColor = Color.Transparent,
        };
        cartao.Controls.Add(pic);
        cartao.Controls.Add(lblT);
        cartao.Controls.Add(lblD);
        // Keeps at least 20 px of margin and sits the card 20 px above true center. For example, a
        // 1000x600 body gives (190, 150), and a body narrower than 660 px pins x at 20.
        EventHandler centralizar = (_, _) => cartao.Location = new Point(
            Math.Max(20, (corpo.Width - cartao.Width) / 2), Math.Max(20, (corpo.Height - cartao.Height) / 2 - 20));
        corpo.Resize += centralizar;
        corpo.Controls.Add(cartao);
        // Places the card once before the first Resize event fires.
        centralizar(null, EventArgs.Empty);

        // Adding the Fill body before the Top header lets the header claim its strip first, so the
        // body fills only the space left.
        Controls.Add(corpo);
        Controls.Add(cab);
    }
}
