// Substituto (stand-in) da plataforma da Loja Virtual: ponto de entrada do executável.
// Uso: LojaVirtualStandIn.exe [url] [arquivo-de-estado]; padrão: QUAVIVEX_LOJA_URL ou http://127.0.0.1:7650,
// estado em QUAVIVEX_LOJA_DADOS ou "loja-standin.json" ao lado do executável.
namespace LojaVirtualStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUAVIVEX_LOJA_URL");
        var dados = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("QUAVIVEX_LOJA_DADOS");
        if (string.IsNullOrWhiteSpace(url)) url = ServidorLoja.UrlPadrao;
        if (string.IsNullOrWhiteSpace(dados)) dados = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loja-standin.json");
        using var servidor = new ServidorLoja(url!, dados);
        servidor.Iniciar();
        Console.WriteLine($"Loja Virtual (substituto) ouvindo em {servidor.Url} — painel em {servidor.Url}/painel, código de ativação {servidor.CodigoAtivacao}");
        new ManualResetEvent(false).WaitOne();
    }
}
