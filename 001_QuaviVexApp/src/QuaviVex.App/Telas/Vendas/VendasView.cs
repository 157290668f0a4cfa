/*
 * Shows the sales-document list for one document type and swaps it for an editor on request. A new
 * document first needs insert permission for the module that matches the type; editing an existing
 * one opens directly. When the editor saves or cancels, it is removed and disposed, then the list
 * is shown and reloaded.
 */
namespace QuaviVex.App.Telas.Vendas;

public sealed class VendasView : UserControl
{
    private readonly string _tipo;
    private readonly VendaListaView _lista;

    public VendasView(string tipo)
    {
        _tipo = tipo;
        Dock = DockStyle.Fill;
        BackColor = Ui.UiTheme.Fundo;

        _lista = new VendaListaView(_tipo);
        _lista.AbrirNovo += () =>
        {
            // The null id opens the editor for a new record. For example, type "ORDEM_SERVICO" is
            // checked against module "Nota de Serviço".
            if (Ui.PermUi.PodeInserir(this, ModuloPerm())) AbrirEdicao(null);
        };
        _lista.AbrirEdicao += id => AbrirEdicao(id);

        Controls.Add(_lista);
    }

    /// <summary>Nome do módulo na tela Usuários → Grupos de acesso.</summary>
    private string ModuloPerm() => _tipo switch
    {
        "ORCAMENTO" => "Orçamentos",
        "FATURAMENTO" => "Faturamento",
        "NOTA_SERVICO" or "ORDEM_SERVICO" => "Nota de Serviço",
        _ => "Pedidos de Venda"
    };

    private void AbrirEdicao(int? id)
    {
        var edit = new VendaEditView(_tipo, id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);

        Controls.Add(edit);
        edit.BringToFront();
        // The list is only hidden, not removed, so it keeps its state while the editor is open.
        _lista.Visible = false;
    }

    private void VoltarParaLista(Control edit)
    {
        Controls.Remove(edit);
        // Removing a control does not dispose it, so the editor is disposed here.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        // The list reloads after both save and cancel.
        _lista.Recarregar();
    }
}
