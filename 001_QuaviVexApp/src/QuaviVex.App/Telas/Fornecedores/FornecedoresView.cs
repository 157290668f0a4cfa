/*
 * Hosts the supplier list and swaps in a fresh FornecedorEditView for each edit. New records pass
 * the insert permission check first. Either Salvo or Cancelado removes and disposes the editor,
 * then shows and reloads the list.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Fornecedores;

/// <summary>Cadastro de Fornecedores: lista e edição.</summary>
public sealed class FornecedoresView : UserControl
{
    private readonly FornecedorListaView _lista = new();

    public FornecedoresView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _lista.AbrirNovo += () =>
        {
            if (PermUi.PodeInserir(this, "Fornecedores")) AbrirEdicao(null);
        };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new FornecedorEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void VoltarParaLista(Control edit)
    {
        Controls.Remove(edit);
        // Each open builds a new editor, so the closed one is disposed here.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
