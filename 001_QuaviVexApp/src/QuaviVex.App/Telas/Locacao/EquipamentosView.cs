/*
 * Keeps the catalogue list docked and swaps in a new EquipamentoEditView for New or Edit, hiding
 * the list meanwhile. Either a save or a cancel removes and disposes that editor, shows the list
 * again and reloads it, so the list reflects saves and deletes.
 */
namespace QuaviVex.App.Telas.Locacao;

/// <summary>Tela combinada: listagem do catálogo de itens locáveis + edição.</summary>
public sealed class EquipamentosView : UserControl
{
    private readonly EquipamentoListaView _lista = new();

    public EquipamentosView()
    {
        Dock = DockStyle.Fill;
        BackColor = QuaviVex.App.Ui.UiTheme.Fundo;

        _lista.AbrirNovo += () => AbrirEdicao(null);
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new EquipamentoEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit); edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(Control edit)
    {
        // Each edit gets a fresh view, so the old one is disposed instead of reused.
        Controls.Remove(edit); edit.Dispose();
        _lista.Visible = true; _lista.BringToFront();
        _lista.Recarregar();
    }
}
