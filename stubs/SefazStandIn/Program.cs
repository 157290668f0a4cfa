// Substituto (stand-in) da SEFAZ e do Ambiente Nacional da NFS-e: ponto de entrada do executável.
// Uso: SefazStandIn.exe [url] [arquivo-de-estado]; padrão: QUAVIVEX_SEFAZ_URL ou http://127.0.0.1:7645,
// estado em QUAVIVEX_SEFAZ_DADOS ou "sefaz-standin.xml" ao lado do executável.
namespace SefazStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUAVIVEX_SEFAZ_URL");
        var dados = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("QUAVIVEX_SEFAZ_DADOS");
        if (string.IsNullOrWhiteSpace(url)) url = ServidorSefaz.UrlPadrao;
        if (string.IsNullOrWhiteSpace(dados)) dados = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sefaz-standin.xml");
        using var servidor = new ServidorSefaz(url!, dados);
        ServidorHttpLocal.Rodar(servidor.Iniciar, servidor.Url, $"SEFAZ / NFS-e (substituto) ouvindo em {servidor.Url} — estado em {dados}");
    }
}
