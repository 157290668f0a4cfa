/*
 * Hosts the carrier list and swaps a TransportadoraEditView over it when the user creates or edits
 * a record. The list is hidden while the editor is open. Cancelling or saving removes the editor
 * and reloads the list.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Transportadoras;

/// <summary>Container da tela Transportadoras: lista + edição embutidos.</summary>
public sealed class TransportadorasView : UserControl
{
    private readonly TransportadoraListaView _lista = new();

    public TransportadorasView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Creating a record first passes PermUi.PodeInserir; a null id opens an empty editor.
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Transportadoras")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        // A new editor is built on each open and disposed in VoltarParaLista.
        var edit = new TransportadoraEditView(id) { Dock = DockStyle.Fill };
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
        // Reloads so that a record just saved appears with its current values.
        _lista.Recarregar();
    }
}
