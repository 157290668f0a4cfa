using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;

namespace QuaviVex.App.Infra;

// Atualização automática: se o link for um .zip, baixa, extrai e instala sozinho (sem mexer no banco).
public static class Atualizador
{
    /// <summary>
    /// Only the URL suffix counts, so a URL with anything after ".zip" (such as a query string)
    /// returns false.
    /// </summary>
    public static bool EhPacoteAutomatico(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        return url.Trim().EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    // Baixa o zip, aplica e reinicia o sistema. Lança exceção se algo der errado.
    public static async Task BaixarEAplicarAsync(string url)
    {
        // Leftovers from an earlier attempt are removed first. If removing them fails,
        // ExtractToDirectory below throws on the first file that already exists.
        var baseTmp = Path.Combine(Path.GetTempPath(), "hg-update");
        try { if (Directory.Exists(baseTmp)) Directory.Delete(baseTmp, true); } catch { }
        Directory.CreateDirectory(baseTmp);
        var zip = Path.Combine(baseTmp, "update.zip");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuaviVex");
        using (var resp = await http.GetAsync(url))
        {
            resp.EnsureSuccessStatusCode();
            using var fs = File.Create(zip);
            await resp.Content.CopyToAsync(fs);
        }

        var extract = Path.Combine(baseTmp, "conteudo");
        ZipFile.ExtractToDirectory(zip, extract); // pasta recém-criada: nada a sobrescrever

        // QuaviVex.dll is searched for before QuaviVex.exe. The first match in any subfolder wins.
        var appDll = Directory.GetFiles(extract, "QuaviVex.dll", SearchOption.AllDirectories).FirstOrDefault()
            ?? Directory.GetFiles(extract, "QuaviVex.exe", SearchOption.AllDirectories).FirstOrDefault(); // build net48: o app é o .exe
        var coreDll = Directory.GetFiles(extract, "QuaviVex.Core.dll", SearchOption.AllDirectories).FirstOrDefault();
        if (appDll == null || coreDll == null)
            throw new InvalidOperationException("Pacote de atualização inválido (não achei as DLLs).");

        var dir = AppContext.BaseDirectory.TrimEnd('\\');
        var exe = Path.Combine(dir, "QuaviVex.exe");
        if (!File.Exists(exe))
            throw new InvalidOperationException("Executável do sistema não encontrado para reiniciar.");

        // Script .bat: espera o app fechar, copia as DLLs novas e reabre.
        var bat = Path.Combine(baseTmp, "aplicar.bat");
        // The wait loop polls tasklist every second until no QuaviVex.exe is listed, so the copy
        // runs only after this process has ended. Only the app binary and QuaviVex.Core.dll are
        // copied, and every other file in the package is ignored.
        var script = "@echo off\n" +
                     "timeout /t 1 /nobreak >nul\n" +
                     ":wait\n" +
                     "tasklist /fi \"imagename eq QuaviVex.exe\" | find /i \"QuaviVex.exe\" >nul\n" +
                     "if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )\n" +
                     $"copy /y \"{appDll}\" \"{Path.Combine(dir, Path.GetFileName(appDll))}\" >nul\n" +
                     $"copy /y \"{coreDll}\" \"{Path.Combine(dir, "QuaviVex.Core.dll")}\" >nul\n" +
                     $"start \"\" \"{exe}\"\n";
        // The script is written before the platform check so the path in that exception points to
        // a file that exists.
        File.WriteAllText(bat, script, Encoding.GetEncoding(850));
        // A troca dos arquivos com o programa fechado é feita pelo .bat (cmd do Windows): fora dele, para aqui.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            throw new PlatformNotSupportedException($"Pacote baixado e conferido em {extract}; a instalação ({bat}) só roda no Windows.");

        // The script is started through the shell as a separate process, so it keeps running after
        // this app exits.
        Process.Start(new ProcessStartInfo
        {
            FileName = bat,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        // This must come after starting the script, since the script waits for this process to
        // disappear.
        Application.Exit();
    }
}
