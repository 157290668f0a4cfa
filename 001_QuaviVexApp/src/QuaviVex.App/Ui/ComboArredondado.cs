using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>ComboBox com cantos arredondados: o combo interno (DropDownList, FlatStyle Flat,
/// sem borda nativa) é centralizado verticalmente na caixa do PainelArredondado e redimensionado.</summary>
public sealed class ComboArredondado : PainelArredondado
{
    private readonly ComboBox _combo;

    /// <summary>Combo interno exposto para os chamadores lerem SelectedItem/SelectedIndex,
    /// popular Items, definir eventos ou DataSource.</summary>
    public ComboBox Combo => _combo;

    /// <summary>Atalho para Combo.Items (popula as opções a listar).</summary>
    public ComboBox.ObjectCollection Items => _combo.Items;

    /// <summary>Atalho para Combo.SelectedItem (item atualmente selecionado).</summary>
    public object? SelectedItem { get => _combo.SelectedItem; set => _combo.SelectedItem = value; }

    /// <summary>Atalho para Combo.SelectedIndex (índice do item selecionado).</summary>
    public int SelectedIndex { get => _combo.SelectedIndex; set => _combo.SelectedIndex = value; }

    public ComboArredondado()
    {
        Raio = 8;
        CorBorda = UiTheme.Borda;
        BackColor = Color.White;

        // DropDownList blocks typing. Flat style without a native border lets the rounded card
        // border stand in for it.
        _combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = UiTheme.CampoFonte,
            BackColor = Color.White,
            ForeColor = UiTheme.Texto
        };

        // Realça a borda do card no foco, como o CaixaArredondada.
        _combo.Enter += (_, _) => { CorBorda = UiTheme.Primaria; Invalidate(); };
        // Invalidate forces the card to repaint with the restored border colour.
        _combo.Leave += (_, _) => { CorBorda = UiTheme.Borda; Invalidate(); };

        Controls.Add(_combo);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Posicionar(); }
    /// <summary>
    /// Positioning also runs at handle creation, so the first layout does not wait for a later
    /// resize.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Posicionar(); }

    private void Posicionar()
    {
        // Inset 7 px on each side, with the width clamped at 0. The combo keeps its own height and
        // is centred vertically, but never less than 3 px from the top. For example, Height 36
        // with a 23 px combo gives top 6.
        _combo.SetBounds(7, Math.Max(3, (Height - _combo.Height) / 2), Math.Max(0, Width - 14), _combo.Height);
    }
}
