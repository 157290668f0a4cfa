// Substituto (stand-in): base comum dos servidores HTTP locais dos substitutos (SEFAZ, NCM, CNPJ, Loja Virtual, Pix dos
// bancos, backup na nuvem, atualizações): HttpListener num endereço em 127.0.0.1, laço que aceita os pedidos numa thread
// e entrega cada um ao servidor no ThreadPool, escrita da resposta e o Main dos executáveis. Compilado em cada projeto
// (Compile Include com Link), que o vê pelo global using abaixo.
global using Substitutos;
using System.Net;
using System.Text;

namespace Substitutos;

internal sealed class ServidorHttpLocal : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _nome;
    private readonly Action<HttpListenerContext> _atender;

    /// <param name="url">Endereço de escuta (ex.: http://127.0.0.1:7645).</param>
    /// <param name="nome">Nome da thread que aceita os pedidos.</param>
    /// <param name="atender">O que o servidor faz com cada pedido (e responde com <see cref="Responder(HttpListenerContext, int, string?, byte[])"/>).</param>
    public ServidorHttpLocal(string url, string nome, Action<HttpListenerContext> atender)
    {
        Url = url.TrimEnd('/');
        (_nome, _atender) = (nome, atender);
        _http.Prefixes.Add(Url + "/");
    }

    public string Url { get; }

    public void Iniciar()
    {
        _http.Start();
        new Thread(Ouvir) { IsBackground = true, Name = _nome }.Start();
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }

    private void Ouvir()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _http.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => _atender(ctx));
        }
    }

    public static void Responder(HttpListenerContext ctx, int status, string? tipo, string texto) => Responder(ctx, status, tipo, Encoding.UTF8.GetBytes(texto));

    /// <summary>Escreve a resposta (tipo nulo = sem Content-Type) e fecha o pedido; cliente que já desligou é ignorado.</summary>
    public static void Responder(HttpListenerContext ctx, int status, string? tipo, byte[] corpo)
    {
        try
        {
            ctx.Response.StatusCode = status;
            if (tipo is not null) ctx.Response.ContentType = tipo;
            ctx.Response.ContentLength64 = corpo.Length;
            ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
            ctx.Response.Close();
        }
        catch { }
    }

    /// <summary>Main dos executáveis: inicia, mostra o aviso e fica ouvindo até o processo ser encerrado;
    /// se não consegue ouvir no endereço (porta ocupada), diz isso e sai.</summary>
    public static void Rodar(Action iniciar, string url, string aviso)
    {
        try { iniciar(); }
        catch (Exception ex) when (ex is HttpListenerException or System.Net.Sockets.SocketException)
        {
            Console.WriteLine($"Não foi possível ouvir em {url} ({ex.Message}); já há um substituto rodando?");
            return;
        }
        Console.WriteLine(aviso);
        new ManualResetEvent(false).WaitOne();
    }
}
