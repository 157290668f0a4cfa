/*
 * Hosts a purchase list and swaps it for an edit view. List events open a new, existing or cloned
 * record (new and clone only after the insert-permission check). The edit view is stacked over the
 * hidden list. On save or cancel the edit view is removed and disposed, and the list is shown
 * again and reloaded. NovaDeXml opens a blank edit view and fills it from XML.
 */
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Compras;

/// <summary>Lista + edição de compras (pedidos de compra ou notas de entrada).</summary>
public sealed class ComprasView : UserControl
{
    private readonly string _tipo;
    private readonly CompraListaView _lista;

    public ComprasView(string tipo)
    {
        _tipo = tipo;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _lista = new CompraListaView(_tipo);
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, ModuloPerm())) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        _lista.Clonar += id => { if (PermUi.PodeInserir(this, ModuloPerm())) AbrirEdicao(null, id); };
        Controls.Add(_lista);
    }

    /// <summary>
    /// Any tipo other than "NOTA_ENTRADA" maps to the purchase-order permission module.
    /// </summary>
    private string ModuloPerm() => _tipo == "NOTA_ENTRADA" ? "Notas de Entrada" : "Pedidos de Compra";

    /// <summary>Abre uma Nota de Entrada nova já preenchida pelo XML da NF-e (importação do MD-e).</summary>
    public CompraEditView NovaDeXml(string xml)
    {
        // Opens directly through AbrirEdicao, without the PodeInserir check the list's new and
        // clone events apply.
        var edit = AbrirEdicao(null);
        edit.ImportarDeXml(xml);
        return edit;
    }

    private CompraEditView AbrirEdicao(int? id, int? clonarDeId = null)
    {
        var edit = new CompraEditView(_tipo, id, clonarDeId) { Dock = DockStyle.Fill };
        edit.Cancelado += () => VoltarParaLista(edit);
        edit.Salvo += () => VoltarParaLista(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
        return edit;
    }

    private void VoltarParaLista(Control edit)
    {
        // Reloading the list afterwards shows rows changed by the edit.
        Controls.Remove(edit);
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
