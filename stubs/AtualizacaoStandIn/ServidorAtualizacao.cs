// Substituto (stand-in) do servidor de atualizações: servidor HTTP (HttpListener) em 127.0.0.1.
// GET /app/versao.json → {"versao","url","notas"} da versão publicada; GET /app/QuaviVex-<versão>.zip → o pacote,
// montado na hora com os arquivos da pasta publicada (o conteúdo atual dela).
using System.IO.Compression;
using System.Net;
using System.Text;

namespace AtualizacaoStandIn;

public sealed class ServidorAtualizacao : IDisposable
{
    public const string UrlPadrao = "http://127.0.0.1:7651";
    private readonly ServidorHttpLocal _http;
    private readonly string _versao, _pasta, _notas;

    public ServidorAtualizacao(string url, string versao, string pasta, string notas = "")
    {
        _http = new(url, "AtualizacaoStandIn", Atender);
        (_versao, _pasta, _notas) = (versao, pasta, notas);
    }

    public string Url => _http.Url;
    public string UrlVersao => Url + "/app/versao.json";
    public string UrlPacote => $"{Url}/app/QuaviVex-{_versao}.zip";

    public void Iniciar() => _http.Iniciar();

    public void Dispose() => _http.Dispose();

    private void Atender(HttpListenerContext ctx)
    {
        byte[] corpo;
        var caminho = ctx.Request.Url!.AbsolutePath;
        try
        {
            if (caminho == "/app/versao.json")
            {
                ctx.Response.ContentType = "application/json; charset=utf-8";
                corpo = Encoding.UTF8.GetBytes($"{{\"versao\":\"{_versao}\",\"url\":\"{UrlPacote}\",\"notas\":\"{_notas.Replace("\"", "'")}\"}}");
            }
            else if (caminho == new Uri(UrlPacote).AbsolutePath)
            {
                ctx.Response.ContentType = "application/zip";
                corpo = Pacote();
            }
            else { ctx.Response.StatusCode = 404; corpo = Encoding.UTF8.GetBytes("não encontrado"); }
        }
        catch (Exception ex) { ctx.Response.StatusCode = 500; corpo = Encoding.UTF8.GetBytes(ex.Message); }
        ServidorHttpLocal.Responder(ctx, ctx.Response.StatusCode, null, corpo);
    }

    /// <summary>Zip com todos os arquivos da pasta publicada (caminhos relativos a ela).</summary>
    private byte[] Pacote()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in Directory.GetFiles(_pasta, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(f, f.Substring(_pasta.TrimEnd('/', '\\').Length + 1).Replace('\\', '/'));
        return ms.ToArray();
    }
}
