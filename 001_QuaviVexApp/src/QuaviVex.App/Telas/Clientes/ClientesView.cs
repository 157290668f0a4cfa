/*
 * Swaps in place between the client list and a newly created edit view. New clients require insert
 * permission, while opening an existing one does not. Saving or cancelling removes and disposes
 * the edit view, then shows and reloads the list.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Clientes;

/// <summary>Cadastro de Clientes: lista e edição.</summary>
public sealed class ClientesView : UserControl
{
    private readonly ClienteListaView _lista = new();

    public ClientesView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _lista.AbrirNovo += () =>
        {
            if (PermUi.PodeInserir(this, "Clientes")) AbrirEdicao(null);
        };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        // A new edit view is created for each opening and lives only until Salvo or Cancelado.
        var edit = new ClienteEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void VoltarParaLista(Control edit)
    {
        Controls.Remove(edit);
        // Disposed after removal so each closed editor releases its controls.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        // Reloading picks up whatever the editor saved.
        _lista.Recarregar();
    }
}
