/*
 * Hosts the invoice list and swaps it for an edit view when needed. List events open a
 * FaturaEditView that is new, loaded by id, or built from a prebuilt invoice, and the list is
 * hidden meanwhile. Either Cancelado or Salvo removes and disposes that editor, then shows and
 * reloads the list.
 */
using System.Collections.Generic;
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;
using QuaviVex.Core.Models;
using QuaviVex.Core.Relatorios;
using WinForms = System.Windows.Forms;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Navegação entre a lista de faturas e a emissão/detalhe.</summary>
public sealed class FaturasView : WinForms.UserControl
{
    private readonly FaturaListaView _lista = new();

    public FaturasView()
    {
        Dock = WinForms.DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _lista.AbrirNovo += () => AbrirEdicao(null);
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        _lista.AbrirPrebuilt += f => AbrirEdicao(null, f);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id, Fatura? prebuilt = null)
    {
        // A prebuilt invoice takes precedence: when one is passed, the id is ignored.
        var edit = prebuilt != null ? new FaturaEditView(prebuilt) : new FaturaEditView(id);
        edit.Dock = WinForms.DockStyle.Fill;
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(WinForms.Control edit)
    {
        Controls.Remove(edit);
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}
