using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Tela de Contratos de Locação. Apresenta a lista e abre a edição do contrato (cabeçalho + itens
/// locados) em uma view interna, que volta à lista ao salvar ou cancelar.
/// </summary>
public sealed class ContratosView : UserControl
{
    private readonly ContratoListaView _lista = new();

    public ContratosView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _lista.AbrirNovo += () => AbrirEdicao(null);
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        _lista.AbrirClone += id => AbrirEdicao(id, clonar: true);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id, bool clonar = false)
    {
        // Each opening builds a new view. A null id means a new contract, and clonar starts from a
        // copy of id.
        var edit = new ContratoEditView(id, clonar) { Dock = DockStyle.Fill };
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(Control edit)
    {
        // The edit view is disposed after each use. The list is reloaded on both save and cancel.
        Controls.Remove(edit);
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
