/*
 * Shows a fixed placeholder screen that fills its parent: a rounded card holding an emoji icon,
 * the title passed by the caller and a fixed under-construction message.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas;

public sealed class PlaceholderView : UserControl
{
    public PlaceholderView(string titulo)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        Padding = new Padding(28);
        // The card and labels use absolute positions: the title sits at x 90 to clear the 34 px
        // icon at x 28, and the message drops to y 100, below both.
        var card = new PainelArredondado
        {
            Location = new Point(28, 28), Size = new Size(560, 220), Padding = new Padding(28)
        };
        var icon = new Label
        {
            Text = "🚧", Font = new Font("Segoe UI Emoji", 34F, GraphicsUnit.Pixel), AutoSize = true, Location = new Point(28, 26)
        };
        var tit = new Label
        {
            Text = titulo, Font = UiTheme.TituloFonte, ForeColor = UiTheme.Texto, AutoSize = true, Location = new Point(90, 30)
        };
        var msg = new Label
        {
            Text = "Módulo em construção.\nEsta tela será entregue nas próximas fases do Horizon Gestão.",
            Font = UiTheme.Base, ForeColor = UiTheme.Sub, AutoSize = true, Location = new Point(30, 100)
        };
        card.Controls.Add(icon);
        card.Controls.Add(tit);
        card.Controls.Add(msg);
        Controls.Add(card);
    }
}
