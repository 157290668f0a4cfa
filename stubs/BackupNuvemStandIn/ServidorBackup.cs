// Substituto (stand-in) do servidor de cópia de backup na nuvem: servidor HTTP (HttpListener) em 127.0.0.1.
// Recebe POST multipart/form-data em /api/backup.php (campos codigo, email, cnpj, manter e o arquivo),
// guarda o arquivo em <pasta>/<codigo>/, apaga os daquela instalação mais velhos que "manter" dias
// (sempre fica o mais novo) e responde {"ok":1,"mensagem":...}; sem código/e-mail ou sem arquivo, recusa.
using System.Net;
using System.Text;

namespace BackupNuvemStandIn;

public sealed class ServidorBackup : IDisposable
{
    public const string UrlPadrao = "http://127.0.0.1:7652";
    private readonly ServidorHttpLocal _http;
    private readonly string _pasta;

    public ServidorBackup(string url, string pasta)
    {
        _http = new(url, "BackupNuvemStandIn", Atender);
        _pasta = pasta;
    }

    public string Url => _http.Url;

    public void Iniciar() { Directory.CreateDirectory(_pasta); _http.Iniciar(); }

    public void Dispose() => _http.Dispose();

    private void Atender(HttpListenerContext ctx)
    {
        int status = 200;
        string json;
        try
        {
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url!.AbsolutePath.TrimEnd('/') != "/api/backup.php")
                (status, json) = (404, Resposta(false, "rota inexistente"));
            else
            {
                var limite = ctx.Request.ContentType?.Split(';').Select(p => p.Trim())
                    .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?.Substring(9).Trim('"')
                    ?? throw new InvalidOperationException("esperado multipart/form-data");
                using var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                var partes = Multipart(ms.ToArray(), limite);
                string Campo(string n) => partes.TryGetValue(n, out var p) ? Encoding.UTF8.GetString(p.Dados).Trim() : "";
                var codigo = new string(Campo("codigo").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
                if (codigo.Length == 0 || !Campo("email").Contains('@')) (status, json) = (403, Resposta(false, "instalação não identificada (código/e-mail)"));
                else if (!partes.TryGetValue("arquivo", out var arq) || arq.Nome.Length == 0 || arq.Dados.Length == 0)
                    (status, json) = (400, Resposta(false, "arquivo ausente"));
                else
                {
                    var dir = Path.Combine(_pasta, codigo);
                    Directory.CreateDirectory(dir);
                    var destino = Path.Combine(dir, Path.GetFileName(arq.Nome));
                    File.WriteAllBytes(destino, arq.Dados);
                    int.TryParse(Campo("manter"), out var manter);
                    if (manter > 0)
                        foreach (var f in new DirectoryInfo(dir).GetFiles().OrderByDescending(f => f.LastWriteTime).Skip(1))
                            if (f.LastWriteTime < DateTime.Now.AddDays(-manter)) f.Delete();
                    json = Resposta(true, $"recebido {Path.GetFileName(destino)} ({arq.Dados.Length / 1024.0:N0} KB)");
                }
            }
        }
        catch (Exception ex) { (status, json) = (400, Resposta(false, ex.Message)); }
        ServidorHttpLocal.Responder(ctx, status, "application/json; charset=utf-8", json);
    }

    private static string Resposta(bool ok, string msg)
        => $"{{\"ok\":{(ok ? 1 : 0)},\"mensagem\":\"{msg.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";

    /// <summary>Partes de um corpo multipart/form-data: nome do campo → (nome do arquivo, bytes).</summary>
    private static Dictionary<string, (string Nome, byte[] Dados)> Multipart(byte[] corpo, string limite)
    {
        var r = new Dictionary<string, (string, byte[])>();
        var sep = Encoding.ASCII.GetBytes("--" + limite);
        int i = Achar(corpo, sep, 0);
        while (i >= 0)
        {
            int ini = i + sep.Length;
            if (ini + 1 < corpo.Length && corpo[ini] == '-' && corpo[ini + 1] == '-') break;
            int fimCab = Achar(corpo, Encoding.ASCII.GetBytes("\r\n\r\n"), ini);
            int prox = Achar(corpo, sep, fimCab);
            if (fimCab < 0 || prox < 0) break;
            var cab = Encoding.UTF8.GetString(corpo, ini, fimCab - ini);
            string Atributo(string a)
            {
                var k = cab.IndexOf(a + "=", StringComparison.OrdinalIgnoreCase);
                if (k < 0) return "";
                var v = cab.Substring(k + a.Length + 1).Split(';', '\r', '\n')[0].Trim();
                return v.Trim('"');
            }
            var dados = new byte[Math.Max(0, prox - 2 - (fimCab + 4))];
            Array.Copy(corpo, fimCab + 4, dados, 0, dados.Length);
            r[Atributo(" name")] = (Atributo("filename"), dados);
            i = prox;
        }
        return r;
    }

    private static int Achar(byte[] s, byte[] p, int de)
    {
        for (int i = Math.Max(0, de); i <= s.Length - p.Length; i++)
        {
            int j = 0;
            while (j < p.Length && s[i + j] == p[j]) j++;
            if (j == p.Length) return i;
        }
        return -1;
    }
}
