/*
 * Shows the user list and the edit form in turn inside the same panel. New (after the PodeInserir
 * check, with a null id) and Edit (with the user id) each create a form on top and hide the list.
 * On save or cancel the form is removed and disposed, and the list is shown again and reloaded.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Permissoes;

/// <summary>Módulo Usuários: navega entre a listagem e o formulário de edição dentro do mesmo painel.</summary>
public sealed class UsuariosView : UserControl
{
    private readonly UsuarioListaView _lista = new();

    public UsuariosView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Usuários")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new UsuarioEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(Control edit)
    {
        Controls.Remove(edit);
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        // The reload keeps the list's current filter and page while showing saved changes.
        _lista.Recarregar();
    }
}
