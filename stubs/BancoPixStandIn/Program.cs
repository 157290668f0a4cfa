// Substituto (stand-in) das APIs Pix dos bancos: ponto de entrada do executável.
// Uso: BancoPixStandIn.exe [url] [arquivo-de-estado]; padrão: QUAVIVEX_BANCOS_PIX_URL ou http://127.0.0.1:7653,
// estado em QUAVIVEX_BANCOS_PIX_DADOS ou "bancopix-standin.json" ao lado do executável.
// O sistema usa este servidor no lugar dos endereços fixos dos bancos quando QUAVIVEX_BANCOS_PIX_URL está definida.
namespace BancoPixStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUAVIVEX_BANCOS_PIX_URL");
        var dados = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("QUAVIVEX_BANCOS_PIX_DADOS");
        if (string.IsNullOrWhiteSpace(url)) url = ServidorBancoPix.UrlPadrao;
        if (string.IsNullOrWhiteSpace(dados)) dados = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bancopix-standin.json");
        using var servidor = new ServidorBancoPix(url!, dados);
        ServidorHttpLocal.Rodar(servidor.Iniciar, servidor.Url, $"APIs Pix dos bancos (substituto) ouvindo em {servidor.Url} — pague um Pix em {servidor.Url}/ — estado em {dados}");
    }
}
