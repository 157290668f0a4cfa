using System.Windows.Forms;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>Um jeito só de imprimir uma venda, qualquer que seja a tela: pergunta o formato
/// (folha A4 ou bobina) e imprime.</summary>
public static class ImpressaoVenda
{
    public static void Escolher(Control owner, Venda venda, IReadOnlyList<VendaItem> itens)
    {
        using var dlg = new EscolhaFormatoDialog();
        // Cancel or closing the window returns without printing anything.
        if (dlg.ShowDialog(owner.FindForm()) != DialogResult.OK) return;
        try
        {
            if (dlg.Escolha == EscolhaFormatoDialog.Formato.A4)
                VendaDocumentoPdf.GerarEAbrir(venda, itens);
            else
                VendaDocumentoTermico.Imprimir(venda, itens, false, false);
        }
        catch (Exception ex)
        {
            // Any exception from either output is shown as a warning and not rethrown.
            MessageBox.Show(owner.FindForm(), "Erro ao imprimir:\n" + ex.Message, "Imprimir",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
