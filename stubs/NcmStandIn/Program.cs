// Substituto (stand-in) do download da tabela NCM (Portal Único Siscomex): ponto de entrada do executável.
// Uso: NcmStandIn.exe [url] [arquivo-de-dados]; padrão: http://127.0.0.1:7646 (ou o endereço base de QUAVIVEX_NCM_URL)
// e "ncm.txt" ao lado do executável (ou QUAVIVEX_NCM_DADOS).
namespace NcmStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUAVIVEX_NCM_URL");
        var dados = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("QUAVIVEX_NCM_DADOS");
        url = string.IsNullOrWhiteSpace(url) ? ServidorNcm.UrlPadrao : new Uri(url).GetLeftPart(UriPartial.Authority);
        if (string.IsNullOrWhiteSpace(dados)) dados = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ncm.txt");
        using var servidor = new ServidorNcm(url!, dados!);
        ServidorHttpLocal.Rodar(servidor.Iniciar, servidor.Url, $"Tabela NCM (substituto) em {servidor.UrlDownload} — dados de {dados}");
    }
}
