/*
 * Hosts the service list and swaps it for a ServicoEditView when adding or editing: the list is
 * hidden and the editor is brought to the front. On save or cancel the editor is removed and
 * disposed, and the list is shown and reloaded. A new record opens only if PermUi.PodeInserir
 * allows it.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Servicos;

/// <summary>Cadastro de Serviços — listagem + tela de edição.</summary>
public sealed class ServicosView : UserControl
{
    private readonly ServicoListaView _lista = new();

    public ServicosView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Serviços")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);

        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new ServicoEditView(id) { Dock = DockStyle.Fill };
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
