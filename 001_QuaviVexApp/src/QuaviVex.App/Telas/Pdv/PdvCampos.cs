using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>Campos dos diálogos do PDV: a busca com lupa, a quantidade e a dica do rodapé.</summary>
public static class PdvCampos
{
    /// <summary>Caixa de busca arredondada (lupa + o TextBox, com a dica por dentro) ocupando o espaço do pai.</summary>
    public static Control Busca(TextBox txt, string placeholder)
    {
        var caixa = Moldura(txt);
        var lupa = new Label { Text = "\U0001F50E", AutoSize = false, Size = new Size(30, 30), TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Emoji", 11f), ForeColor = UiTheme.Sub, BackColor = Color.White };
        caixa.Controls.Add(lupa);
        DicaTexto.Definir(txt, placeholder);
        caixa.Resize += (_, _) =>
        {
            lupa.Location = new Point(10, (caixa.Height - lupa.Height) / 2);
            txt.SetBounds(46, (caixa.Height - txt.Height) / 2, Math.Max(40, caixa.Width - 60), txt.Height);
        };
        return caixa;
    }

    /// <summary>Campo "QTD" (rótulo pequeno + a caixa com o número à direita).</summary>
    public static Control Quantidade(TextBox txt)
    {
        txt.TextAlign = HorizontalAlignment.Right;
        var caixa = Moldura(txt);
        var rot = new Label { Text = "QTD", AutoSize = true, Font = UiTheme.Caption, ForeColor = UiTheme.Sub, BackColor = Color.White };
        caixa.Controls.Add(rot);
        caixa.Resize += (_, _) =>
        {
            rot.Location = new Point(12, (caixa.Height - rot.Height) / 2);
            txt.SetBounds(rot.Right + 8, (caixa.Height - txt.Height) / 2, Math.Max(30, caixa.Width - rot.Right - 22), txt.Height);
        };
        return caixa;
    }

    /// <summary>Texto de ajuda (atalhos) em cinza, alinhado à esquerda.</summary>
    public static Control Dica(string texto) => new Label
    {
        Text = texto, AutoSize = false, AutoEllipsis = true, Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub,
        TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.White
    };

    private static PainelArredondado Moldura(TextBox txt)
    {
        txt.BorderStyle = BorderStyle.None;
        txt.BackColor = Color.White;
        var caixa = new PainelArredondado { Dock = DockStyle.Fill, Raio = 12, CorBorda = UiTheme.BordaForte, BackColor = Color.White };
        caixa.Controls.Add(txt);
        txt.Enter += (_, _) => { caixa.CorBorda = UiTheme.Primaria; caixa.Invalidate(); };
        txt.Leave += (_, _) => { caixa.CorBorda = UiTheme.BordaForte; caixa.Invalidate(); };
        return caixa;
    }
}

/// <summary>Item do cupom guardado (serializado em JSON em <c>CupomGuardado.ItensJson</c>).</summary>
public sealed class PdvItemDto
{
    public int ProdutoId { get; set; }
    public int VariacaoId { get; set; }
    public string VariacaoDescricao { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Unidade { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
}
