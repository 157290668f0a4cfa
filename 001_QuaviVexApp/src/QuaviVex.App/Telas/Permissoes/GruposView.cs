/*
 * Hosts the group list and lays a new GrupoEditView over it, with a null id for creation or a
 * group id for editing. Creating a group first requires PermUi.PodeInserir. Cancel and save both
 * call Voltar, which brings the list back and reloads it.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Permissoes;

/// <summary>Contêiner das Configurações → Permissões → Grupos: lista ↔ edição dentro do mesmo espaço.</summary>
public sealed class GruposView : UserControl
{
    private readonly GrupoListaView _lista = new();

    public GruposView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Grupos")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new GrupoEditView(id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(Control edit)
    {
        Controls.Remove(edit);
        // Each open builds a new editor, so the closed one is disposed rather than kept.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
