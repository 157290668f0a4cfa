// Substituto (stand-in) das consultas públicas de CNPJ: ponto de entrada do executável.
// Uso: CnpjStandIn.exe [url] [arquivo-de-dados]; padrão: QUAVIVEX_CNPJ_URL ou http://127.0.0.1:7654,
// e "empresas.txt" ao lado do executável (ou QUAVIVEX_CNPJ_DADOS).
namespace CnpjStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUAVIVEX_CNPJ_URL");
        var dados = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("QUAVIVEX_CNPJ_DADOS");
        url = string.IsNullOrWhiteSpace(url) ? ServidorCnpj.UrlPadrao : new Uri(url).GetLeftPart(UriPartial.Authority);
        if (string.IsNullOrWhiteSpace(dados)) dados = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "empresas.txt");
        using var servidor = new ServidorCnpj(url!, dados!);
        ServidorHttpLocal.Rodar(servidor.Iniciar, servidor.Url, $"Consulta de CNPJ (substituto) ouvindo em {servidor.Url} — dados de {dados}");
    }
}
