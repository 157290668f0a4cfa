using System.Drawing.Drawing2D;

namespace QuaviVex.App.Ui;

/// <summary>Acabamento dos diálogos do PDV: faixa de título ardósia com o ícone na cor do contexto,
/// e o tamanho limitado à área útil da tela.</summary>
public static class PdvModal
{
    private static readonly Color Ardosia = Color.FromArgb(30, 41, 59);
    private static readonly Font FonteTitulo = new("Segoe UI Semibold", 13f, FontStyle.Bold);

    /// <summary>Põe a faixa de título no topo do diálogo (chamado depois de montados os controles;
    /// a janela cresce a altura da faixa para o conteúdo não encolher).</summary>
    public static void Cabecalho(Form f, string titulo, string icone, Color cor)
    {
        const int altura = 60;
        var imagem = Icones.Obter(null, icone, 22, Color.White);
        var faixa = new Panel { Dock = DockStyle.Top, Height = altura, BackColor = Ardosia };
        faixa.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var caminho = BotaoArredondado.CaminhoF(new RectangleF(18, 12, 36, 36), 9))
            using (var pincel = new SolidBrush(cor))
                g.FillPath(pincel, caminho);
            g.DrawImage(imagem, 25, 19, 22, 22);
            TextRenderer.DrawText(g, titulo, FonteTitulo, new Rectangle(66, 0, Math.Max(0, faixa.Width - 80), altura - 3),
                Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using var linha = new SolidBrush(cor);
            g.FillRectangle(linha, 0, altura - 3, faixa.Width, 3);
        };
        f.Controls.Add(faixa);
        faixa.SendToBack();   // o último da ordem Z é acomodado primeiro: fica no topo de tudo
        f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + altura);
        if (string.IsNullOrEmpty(f.Text)) f.Text = titulo;
        Limitar(f);
    }

    /// <summary>Não deixa o diálogo passar da área útil da tela (agora e ao abrir, já na tela do dono).</summary>
    public static void LimitarATela(Form f)
    {
        Limitar(f);
        f.Load += (_, _) => Limitar(f);
    }

    private static void Limitar(Form f)
    {
        var area = (f.Owner != null ? Screen.FromControl(f.Owner) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        int w = Math.Min(f.Width, area.Width), h = Math.Min(f.Height, area.Height);
        if (f.MinimumSize.Width > w || f.MinimumSize.Height > h)
            f.MinimumSize = new Size(Math.Min(f.MinimumSize.Width, w), Math.Min(f.MinimumSize.Height, h));
        if (w != f.Width || h != f.Height) f.Size = new Size(w, h);
        if (f.IsHandleCreated)
            f.Location = new Point(Math.Max(area.Left, Math.Min(f.Left, area.Right - w)), Math.Max(area.Top, Math.Min(f.Top, area.Bottom - h)));
    }
}
