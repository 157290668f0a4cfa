using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>Campo de texto (TextBox ou TextArea) com borda/caixa arredondada.
/// O visual vem do PainelArredondado; o TextBox interno fica por cima, sem borda nativa,
/// com fundo branco para se fundir à caixa.</summary>
public sealed class CaixaArredondada : PainelArredondado
{
    private readonly TextBox _inner;

    /// <summary>Campo editável interno (TextBox de uma linha ou várias, se multiline).</summary>
    public TextBox Campo => _inner;

    /// <summary>Limite de caracteres do campo (delegado ao TextBox interno).</summary>
    public int MaxLength { get => _inner.MaxLength; set => _inner.MaxLength = value; }

    public CaixaArredondada(bool multiline = false, bool multilinha = false, bool somenteLeitura = false,
        bool centralizado = false, bool minimalBorda = false)
    {
        // Either flag turns on multiline; the two parameters are interchangeable.
        multiline |= multilinha;
        Raio = minimalBorda ? 4 : 8;
        CorBorda = UiTheme.Borda;
        BackColor = Color.White;

        _inner = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = UiTheme.CampoFonte,
            BackColor = Color.White,
            ForeColor = UiTheme.Texto,
            Multiline = multiline,
            ReadOnly = somenteLeitura,
            TextAlign = centralizado ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        };
        if (multiline) _inner.ScrollBars = ScrollBars.Vertical;

        // Ao receber/perder foco, destaca a borda na cor primária.
        _inner.Enter += (_, _) => { CorBorda = UiTheme.Primaria; Invalidate(); };
        _inner.Leave += (_, _) => { CorBorda = UiTheme.Borda; Invalidate(); };

        Controls.Add(_inner);
    }

    /// <summary>Texto do campo (delegado ao TextBox interno).</summary>
    public override string Text
    {
        get => _inner.Text;
        // Null is turned into an empty string before it reaches the inner TextBox.
        set => _inner.Text = value ?? "";
    }

    /// <summary>Dá o foco ao campo editável interno.</summary>
    public new void Focus() => _inner.Focus();

    protected override void OnResize(EventArgs e) { base.OnResize(e); Posicionar(); }
    /// <summary>
    /// Also laid out when the handle is created, so the inner box is placed even if no resize comes
    /// after creation.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Posicionar(); }

    /// <summary>
    /// Multiline fills the box with 11 px side and 8 px top/bottom insets. Single-line is centred
    /// vertically at its preferred height, but never closer than 4 px to the top: Height 36 and
    /// PreferredHeight 20 give top 8. Widths are clamped at 0 for very small boxes.
    /// </summary>
    private void Posicionar()
    {
        if (_inner.Multiline)
            _inner.SetBounds(11, 8, Math.Max(0, Width - 22), Math.Max(0, Height - 16));
        else
            _inner.SetBounds(11, Math.Max(4, (Height - _inner.PreferredHeight) / 2),
                Math.Max(0, Width - 22), _inner.PreferredHeight);
    }
}
