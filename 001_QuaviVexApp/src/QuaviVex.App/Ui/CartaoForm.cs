namespace QuaviVex.App.Ui;

/// <summary>
/// Base dos diálogos em estilo cartão: janela responsiva (tamanho preferido limitado à tela, com mínimo),
/// fundo do tema e um <see cref="Cabecalho"/> branco com o título, que a tela derivada acomoda no topo.
/// </summary>
public class CartaoForm : Form
{
    /// <summary>Faixa do título (Dock = Top); a derivada faz <c>Controls.Add(Cabecalho)</c> na ordem dela.</summary>
    protected Control Cabecalho { get; }

    public CartaoForm() : this("", 560, 400, 420, 300) { }

    public CartaoForm(string titulo, int largura, int altura, int minW, int minH)
    {
        Text = titulo;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        MaximizeBox = false;
        UiTheme.TornarResponsivo(this, largura, altura, minW, minH);

        var cab = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.White };
        var rotulo = UiTheme.TituloTela(titulo);
        rotulo.Location = new Point(22, 15);
        cab.Controls.Add(rotulo);
        cab.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        Cabecalho = cab;
    }
}
