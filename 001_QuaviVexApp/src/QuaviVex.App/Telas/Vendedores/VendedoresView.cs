/*
 * Swaps between the salesperson list and an edit view within one container. Each edit opens a
 * fresh VendedorEditView over the hidden list. On Salvo or Cancelado that view is removed and
 * disposed, and the list is shown and reloaded.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Vendedores;

public sealed class VendedoresView : UserControl
{
    private readonly VendedorListaView _lista = new();

    public VendedoresView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        // Only new records pass an insert-permission check here; edits are checked when saved.
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Vendedores")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new VendedorEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void VoltarParaLista(Control edit)
    {
        Controls.Remove(edit);
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
