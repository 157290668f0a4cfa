/*
 * Reads the fiscal configuration, asks SefazService for the certificate's expiry and shows a
 * warning dialog when 30 days or fewer remain or it has expired. At most one dialog per calendar
 * day is shown, tracked by a stored date, and any error is swallowed.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;

namespace QuaviVex.App.Infra;

// Avisa quando o certificado digital da empresa está perto de vencer (ou já venceu),
// para o cliente renovar a tempo e não parar de emitir nota. Avisa 1x por dia.
public static class CertificadoAviso
{
    private const string KUltimoAviso = "cert.avisoem";
    private const int DiasAlerta = 30;

    public static void VerificarEAvisar(IWin32Window? dono)
    {
        try
        {
            var cfg = ConfiguracaoFiscalRepositorio.Atual();
            // For type A1 a file path must be set; any other type is checked by its serial.
            var temCert = string.Equals(cfg.CertificadoTipo, "A1", StringComparison.OrdinalIgnoreCase)
                ? !string.IsNullOrWhiteSpace(cfg.CertificadoArquivo)
                : !string.IsNullOrWhiteSpace(cfg.CertificadoSerial);
            if (!temCert) return;

            var (ok, validade, titular, _) = SefazService.ValidadeCertificado(cfg);
            // An unreadable certificate produces no warning.
            if (!ok) return;

            // Compares whole days: expiry on the 10th seen on the 8th gives 2, expiry yesterday
            // gives -1.
            var dias = (int)Math.Ceiling((validade.Date - DateTime.Now.Date).TotalDays);
            if (dias > DiasAlerta) return;
            if (ParametroRepositorio.Obter(KUltimoAviso) == DateTime.Now.ToString("yyyy-MM-dd")) return;
            // The date is stored before the dialog opens, so later calls the same day, even after
            // a restart, stay silent.
            ParametroRepositorio.Salvar(KUltimoAviso, DateTime.Now.ToString("yyyy-MM-dd"));

            string msg;
            if (dias < 0)
            {
                msg = $"O certificado digital da empresa VENCEU em {validade:dd/MM/yyyy}.\n\n" +
                      "A emissão de NF-e / NFC-e fica bloqueada até a renovação.";
            }
            else if (dias == 0)
            {
                msg = $"O certificado digital da empresa vence HOJE ({validade:dd/MM/yyyy}).\n\n" +
                      "Renove o quanto antes para não parar de emitir notas.";
            }
            else
            {
                msg = $"O certificado digital da empresa vence em {dias} dia(s) — {validade:dd/MM/yyyy}.\n\n" +
                      "Providencie a renovação para não parar de emitir notas.";
            }

            MessageBox.Show(dono, msg + "\n\nTitular: " + titular, "Certificado digital",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch { }
    }
}
