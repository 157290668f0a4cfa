using System.Windows.Forms;

namespace QuaviVex.App.Infra;

/// <summary>
/// Registro de erros em arquivo, para diagnosticar problemas em campo sem precisar
/// ver a tela do cliente. Organizado por dia: logs\erros-AAAA-MM-DD.log na pasta de dados.
/// </summary>
public static class LogErros
{
    /// <summary>
    /// The lock serializes appends to the daily file from threads in this process.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>Pasta onde os logs são gravados (criada se não existir).</summary>
    public static string Pasta
    {
        get
        {
            // The folder is created on every read. If creation fails, the append throws and
            // Registrar's catch absorbs it.
            var pasta = Path.Combine(QuaviVex.Core.Data.Db.RaizDados, "logs");
            try { Directory.CreateDirectory(pasta); } catch { /* sem permissão aqui: o erro vai só pro MessageBox */ }
            return pasta;
        }
    }

    public static void Registrar(Exception ex, string origem = "")
    {
        if (ex is null) return;
        try
        {
            var usuario = string.IsNullOrWhiteSpace(QuaviVex.Core.Sessao.Usuario)
                ? "-" : QuaviVex.Core.Sessao.Usuario;
            var corpo = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] origem={origem} usuario={usuario}\r\n{ex}\r\n"
                        + new string('-', 70) + "\r\n";
            // The file is picked by local date at write time, so each day gets its own file.
            var arquivo = Path.Combine(Pasta, $"erros-{DateTime.Now:yyyy-MM-dd}.log");
            lock (_lock) File.AppendAllText(arquivo, corpo);
        }
        catch { /* não deixa o log quebrar o programa */ }
    }

    public static void Mostrar(Exception ex, string origem = "")
    {
        // The error is logged before the dialog, so the record exists even if MessageBox fails.
        Registrar(ex, origem);
        try
        {
            MessageBox.Show(
                "Ocorreu um erro inesperado, mas o sistema continua aberto e seus dados estão salvos.\n\n" +
                "Detalhe: " + ex.Message + "\n\nO erro foi registrado. Se acontecer de novo, envie ao suporte o arquivo em:\n" + Pasta,
                "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch { /* sem interface disponível (ex.: fora do Run) */ }
    }
}
