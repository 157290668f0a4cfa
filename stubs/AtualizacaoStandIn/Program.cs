// Substituto (stand-in) do servidor de atualizações: ponto de entrada do executável.
// Uso: AtualizacaoStandIn.exe <versão> <pasta-do-pacote> [url] [notas]; url padrão: QUAVIVEX_ATUALIZACAO_URL
// (sem o caminho) ou http://127.0.0.1:7651. Publica <url>/app/versao.json e <url>/app/QuaviVex-<versão>.zip.
namespace AtualizacaoStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("Uso: AtualizacaoStandIn <versão> <pasta-do-pacote> [url] [notas]"); return 2; }
        var url = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("QUAVIVEX_ATUALIZACAO_URL");
        url = string.IsNullOrWhiteSpace(url) ? ServidorAtualizacao.UrlPadrao : new Uri(url).GetLeftPart(UriPartial.Authority);
        using var servidor = new ServidorAtualizacao(url!, args[0], args[1], args.Length > 3 ? args[3] : "");
        servidor.Iniciar();
        Console.WriteLine($"Atualizações (substituto) ouvindo em {servidor.UrlVersao} — versão {args[0]}, pacote da pasta {args[1]}");
        new ManualResetEvent(false).WaitOne();
        return 0;
    }
}
