// Substituto (stand-in) do servidor de backup na nuvem: ponto de entrada do executável.
// Uso: BackupNuvemStandIn.exe [url] [pasta]; padrão: QUAVIVEX_BACKUP_NUVEM_URL (sem o caminho) ou http://127.0.0.1:7652,
// arquivos em QUAVIVEX_BACKUP_NUVEM_PASTA ou "backups-nuvem" ao lado do executável.
namespace BackupNuvemStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUAVIVEX_BACKUP_NUVEM_URL");
        var pasta = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("QUAVIVEX_BACKUP_NUVEM_PASTA");
        url = string.IsNullOrWhiteSpace(url) ? ServidorBackup.UrlPadrao : new Uri(url).GetLeftPart(UriPartial.Authority);
        if (string.IsNullOrWhiteSpace(pasta)) pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backups-nuvem");
        using var servidor = new ServidorBackup(url!, pasta!);
        servidor.Iniciar();
        Console.WriteLine($"Backup na nuvem (substituto) ouvindo em {servidor.Url}/api/backup.php — arquivos em {pasta}");
        new ManualResetEvent(false).WaitOne();
    }
}
