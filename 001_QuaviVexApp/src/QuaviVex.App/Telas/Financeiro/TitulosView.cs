/*
 * Hosts a list of receivable or payable titles and swaps it for a full-size edit panel when a
 * title is created or opened, then brings back a reloaded list once the edit is saved or
 * cancelled.
 */
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Tela compartilhada Receber/Pagar. Lista + edição embutida (troca para a tela cheia).</summary>
public sealed class TitulosView : UserControl
{
    private readonly string _tipo;
    private readonly TituloListaView _lista;

    public TitulosView(string tipo)
    {
        _tipo = tipo;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _lista = new TituloListaView(_tipo);
        // Creating a title is checked against insert permission first, while opening an existing
        // id is not.
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, ModuloPerm())) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    /// <summary>
    /// Any type other than "RECEBER" maps to the payable module.
    /// </summary>
    private string ModuloPerm() => _tipo == "RECEBER" ? "Contas a Receber" : "Contas a Pagar";

    private void AbrirEdicao(int? id)
    {
        var edit = new TituloEditView(_tipo, id) { Dock = DockStyle.Fill };
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(Control edit)
    {
        Controls.Remove(edit);
        // Each edit opens a fresh panel, so the removed one is disposed.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
