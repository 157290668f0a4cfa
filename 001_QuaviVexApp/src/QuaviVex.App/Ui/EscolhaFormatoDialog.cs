/*
 * Modal dialog that asks whether to print as an A4 PDF sheet or on an 80mm receipt roll. Each
 * format button stores its choice in Escolha, sets DialogResult to OK and closes the dialog, while
 * Cancel or Esc returns Cancel. ImpressaoVenda.Escolher reads Escolha only after ShowDialog
 * returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>Pergunta como imprimir (folha A4 ou bobina 80mm) antes de gerar o PDF/impressão.</summary>
public sealed class EscolhaFormatoDialog : Form
{
    public enum Formato { A4, Termico }
    /// <summary>
    /// Starts as A4, so after a cancel it still reads A4 and must not be taken as a choice.
    /// </summary>
    public Formato Escolha { get; private set; } = Formato.A4;

    public EscolhaFormatoDialog()
    {
        Text = "Imprimir documento";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        BackColor = Color.White;
        Font = UiTheme.Base;
        ClientSize = new Size(420, 176);

        var lblPergunta = new Label { Text = "Como deseja imprimir?", Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = UiTheme.Texto, AutoSize = true, Location = new Point(24, 22) };

        var btnA4 = UiTheme.BotaoPrimario("Folha A4 (PDF)");
        btnA4.SetBounds(24, 66, 180, 52);
        btnA4.Click += (_, _) => { Escolha = Formato.A4; DialogResult = DialogResult.OK; Close(); };

        var btnTermico = UiTheme.BotaoSecundario("Bobina 80mm");
        btnTermico.SetBounds(216, 66, 180, 52);
        btnTermico.Click += (_, _) => { Escolha = Formato.Termico; DialogResult = DialogResult.OK; Close(); };

        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnCancelar.SetBounds(296, 130, 100, 34);
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(lblPergunta); Controls.Add(btnA4); Controls.Add(btnTermico); Controls.Add(btnCancelar);
        // Lets the Esc key act as the Cancel button, which yields DialogResult.Cancel.
        CancelButton = btnCancelar;
    }
}
