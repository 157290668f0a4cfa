/*
 * Wraps a FaturaEditView in a window that opens maximised. Salvo sets DialogResult.OK and
 * Cancelado sets Cancel before closing, so the caller reads the outcome from DialogResult.
 */
namespace QuaviVex.App.Telas.Locacao;

/// <summary>Janela de edição de uma fatura de locação.</summary>
public sealed class FaturaEditDialog : Form
{
    public FaturaEditDialog(Core.Locacao.Fatura prebuilt)
    {
        Text = "Fatura de Locação";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = QuaviVex.App.Ui.UiTheme.Fundo;
        Font = QuaviVex.App.Ui.UiTheme.Base;
        ClientSize = new Size(1000, 680);
        MinimumSize = new Size(880, 560);
        // ClientSize and MinimumSize take effect only after the user restores the window from
        // maximised.
        WindowState = FormWindowState.Maximized;

        var view = new FaturaEditView(prebuilt) { Dock = DockStyle.Fill };
        view.Salvo += () => { DialogResult = DialogResult.OK; Close(); };
        view.Cancelado += () => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(view);
    }
}
