/*
 * Offers a modal dialog to choose between printing an NFC-e on an 80 mm roll or as A4. For A4, it
 * builds the DANFE document from the note's XML and shows it in a viewer dialog. The two methods
 * share no state, and AbrirA4 does not call Escolher.
 */
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>Diálogo de formato para imprimir/exibir a NFC-e:
/// Bobina 80 mm (cupom) ou A4 (DANFE NFC-e em PDF, abre no visualizador).</summary>
public static class NfceImpressaoUi
{
    public enum Formato { Bobina, A4 }

    public static Formato? Escolher(IWin32Window owner)
    {
        using var form = new Form
        {
            Text = "Imprimir NFC-e",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 196),
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
        };
        // Any failure loading the app icon is ignored, so the dialog still opens.
        try { form.Icon = UiTheme.IconeApp(); } catch { }
        form.Controls.Add(new Label
        {
            Text = "Como deseja imprimir a NFC-e?",
            AutoSize = true,
            Location = new Point(20, 16),
            Font = UiTheme.Base,
        });

        // The click handlers capture this variable. It stays null if the window closes any other
        // way.
        Formato? escolha = null;
        var btnBobina = UiTheme.BotaoPrimario("Bobina 80 mm (cupom)", UiTheme.Primaria);
        // The minimum size is cleared so that SetBounds alone sets the button size.
        btnBobina.MinimumSize = new Size(0, 0);
        btnBobina.SetBounds(20, 48, 380, 50);
        btnBobina.TextAlign = ContentAlignment.MiddleCenter;
        btnBobina.Click += (_, _) => { escolha = Formato.Bobina; form.DialogResult = DialogResult.OK; form.Close(); };

        var btnA4 = UiTheme.BotaoPrimario("A4 / PDF (DANFE NFC-e)", UiTheme.Acento);
        btnA4.MinimumSize = new Size(0, 0);
        btnA4.SetBounds(20, 104, 380, 50);
        btnA4.TextAlign = ContentAlignment.MiddleCenter;
        btnA4.Click += (_, _) => { escolha = Formato.A4; form.DialogResult = DialogResult.OK; form.Close(); };

        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnCancelar.MinimumSize = new Size(0, 0);
        btnCancelar.SetBounds(300, 160, 100, 32);
        btnCancelar.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };

        form.Controls.Add(btnBobina);
        form.Controls.Add(btnA4);
        form.Controls.Add(btnCancelar);
        // Pressing Esc triggers Cancel.
        form.CancelButton = btnCancelar;

        // Only the two format buttons set OK. Cancel, Esc or the title-bar close all return null.
        return form.ShowDialog(owner) == DialogResult.OK ? escolha : null;
    }

    /// <summary>Gera a DANFE NFC-e (A4) a partir do XML da nota e abre no visualizador.</summary>
    public static void AbrirA4(IWin32Window owner, NotaFiscal nota)
    {
        // The authorized XML is preferred, and the signed XML is used when it is blank.
        string xml = !string.IsNullOrWhiteSpace(nota.XmlAutorizado) ? nota.XmlAutorizado : nota.XmlAssinado;
        if (string.IsNullOrWhiteSpace(xml))
        {
            MessageBox.Show(owner, "Esta NFC-e não possui XML autorizado para gerar o A4/PDF.", "NFC-e em A4",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            bool cancelada = nota.Status == "CANCELADA";
            // A null key counts as empty and everything but digits is dropped. A full 44-digit key
            // becomes the file name; otherwise, for note 15, the name is "NFCe-15".
            string chave = new string((nota.Chave ?? "").Where(char.IsDigit).ToArray());
            string nomeArq = chave.Length == 44 ? chave : $"NFCe-{nota.Numero}";
            var doc = DanfeNfceA4Pdf.Documento(xml, cancelada);
            // The viewer is disposed as soon as ShowDialog returns.
            using var viewer = new DanfeViewerDialog(doc, xml, $"NFC-e {nota.Numero}", nomeArq, "DANFE NFC-e");
            viewer.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            // Errors from building or showing the document appear as a warning instead of being
            // thrown to the caller.
            MessageBox.Show(owner, "Não foi possível gerar a DANFE NFC-e em A4:\n\n" + ex.Message, "NFC-e em A4",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
