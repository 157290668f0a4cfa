using System.Text;

namespace QuaviVex.App;

/// <summary>
/// APIs do .NET 6+ que o código usa e que o net48 não tem — um só lugar, visível em todo o
/// QuaviVex.App (o namespace é ancestral de todas as telas, e ganha de qualquer polyfill público em System).
/// </summary>
internal static class Compat
{
    private const StringSplitOptions Aparar = (StringSplitOptions)2;   // TrimEntries (polyfill do núcleo, Compat/Net48.cs)

    extension(string s)
    {
        public string[] Split(string separador, StringSplitOptions opcoes = StringSplitOptions.None) =>
            Dividir(s.Split(new[] { separador }, opcoes & ~Aparar), opcoes);

        /// <summary>Maiúsculas sem depender da cultura (UF, siglas).</summary>
        public string ToUpperSafe() => (s ?? "").ToUpperInvariant();
    }

    private static string[] Dividir(string[] partes, StringSplitOptions opcoes)
    {
        if ((opcoes & Aparar) == 0) return partes;
        var aparadas = partes.Select(p => p.Trim());
        return ((opcoes & StringSplitOptions.RemoveEmptyEntries) != 0 ? aparadas.Where(p => p.Length > 0) : aparadas).ToArray();
    }

    /// <summary>Graphics de medida da impressora (unidade 1/100 pol.); no Mono, que não implementa
    /// CreateMeasurementGraphics, um de 100 dpi, na mesma unidade.</summary>
    extension(System.Drawing.Printing.PrinterSettings ps)
    {
        public Graphics GraficosDeMedida()
        {
            try { return ps.CreateMeasurementGraphics(); }
            catch (NotImplementedException) { var b = new Bitmap(1, 1); b.SetResolution(100, 100); return Graphics.FromImage(b); }
        }
    }

    /// <summary>Texto de dica (cue banner) do TextBox, como o PlaceholderText do WinForms novo:
    /// cinza, só com o campo vazio e sem foco (ver <see cref="DicaTexto"/>).</summary>
    extension(TextBox t)
    {
        public string PlaceholderText
        {
            get => DicaTexto.Obter(t);
            set => DicaTexto.Definir(t, value ?? "");
        }
    }
}

/// <summary>Marca-d'água dos TextBox: um rótulo cinza por cima da área do texto, visível só com o campo
/// vazio e sem foco (então não esconde o cursor). Funciona igual no Windows e no Mono.</summary>
internal static class DicaTexto
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> _dicas = new();

    public static string Obter(TextBox t) => _dicas.TryGetValue(t, out var l) ? l.Text : "";

    public static void Definir(TextBox t, string texto)
    {
        var l = _dicas.GetValue(t, Criar);
        l.Text = texto;
        Atualizar(t, l);
    }

    private static Label Criar(TextBox t)
    {
        var l = new Label
        {
            Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
            ForeColor = Color.FromArgb(148, 163, 184), Cursor = Cursors.IBeam, Padding = new Padding(1, 0, 0, 0),
        };
        l.MouseDown += (_, _) => t.Focus();
        EventHandler atualizar = (_, _) => Atualizar(t, l);
        t.TextChanged += atualizar;
        t.GotFocus += atualizar;
        t.LostFocus += atualizar;
        t.BackColorChanged += atualizar;
        t.FontChanged += atualizar;
        t.TextAlignChanged += atualizar;
        t.Controls.Add(l);
        return l;
    }

    private static void Atualizar(TextBox t, Label l)
    {
        l.Font = t.Font;
        l.BackColor = t.BackColor;
        l.TextAlign = (t.TextAlign, t.Multiline) switch
        {
            (HorizontalAlignment.Center, false) => ContentAlignment.MiddleCenter,
            (HorizontalAlignment.Center, true) => ContentAlignment.TopCenter,
            (HorizontalAlignment.Right, false) => ContentAlignment.MiddleRight,
            (HorizontalAlignment.Right, true) => ContentAlignment.TopRight,
            (_, false) => ContentAlignment.MiddleLeft,
            _ => ContentAlignment.TopLeft,
        };
        l.Visible = l.Text.Length > 0 && t.TextLength == 0 && !t.Focused;
    }
}
