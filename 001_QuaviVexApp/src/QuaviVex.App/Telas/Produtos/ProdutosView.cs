/*
 * Hosts the product list and, for a new or an existing product, replaces it with a
 * ProdutoEditView. On save or cancel the editor is removed and disposed, and the list is shown
 * again and reloaded. Only "new" checks the insert permission here.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Cadastro de Produtos: lista e edição.</summary>
public sealed class ProdutosView : UserControl
{
    private readonly ProdutoListaView _lista = new();

    public ProdutosView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _lista.AbrirNovo += () =>
        {
            if (PermUi.PodeInserir(this, "Produtos")) AbrirEdicao(null);
        };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    /// <summary>
    /// A null id opens the editor for a new product.
    /// </summary>
    private void AbrirEdicao(int? id)
    {
        var edit = new ProdutoEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void VoltarParaLista(Control edit)
    {
        Controls.Remove(edit);
        // Each edit creates a new view, so the closed one is disposed.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
