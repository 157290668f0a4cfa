/*
 * Uploads one local backup file to a backup server as a multipart form, identifying the
 * installation by license code, license email and company CNPJ, and reports the outcome as an (ok,
 * message) pair instead of throwing. The target is the QUAVIVEX_BACKUP_NUVEM_URL environment
 * variable when set, otherwise a built-in address. The server's JSON reply decides success through
 * its "ok" and "mensagem" fields.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Infra;

// Envia o arquivo de backup local para a nuvem (painel web do suporte).
// Identifica o cliente pela licença e pelo CNPJ. É opcional e falha em silêncio
// quando não há licença ativa ou sem internet (o backup local nunca é afetado).
public static class BackupNuvem
{
    /// <summary>
    /// One shared client for every upload; its 6-minute timeout bounds each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(6) };

    // Retorna (ok, mensagem). Nunca lança exceção.
    public static (bool ok, string msg) Enviar(string arquivo, int manter)
    {
        try
        {
            if (!File.Exists(arquivo)) return (false, "arquivo não encontrado");

            var lic = LicencaServidorRepositorio.Obter();
            var codigo = lic?.CodigoInstalacao ?? "";
            var email = lic?.Email ?? "";
            // Both code and email are required, so an unactivated license fails before any network
            // use.
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(email))
                return (false, "licença não ativada (a cópia na nuvem é para clientes ativos)");

            var cnpj = "";
            // A failed company lookup still lets the upload go on, sending an empty cnpj field.
            try { cnpj = EmpresaRepositorio.Atual().Cnpj ?? ""; } catch { }

            using var form = new MultipartFormDataContent
            {
                { new StringContent(codigo), "codigo" },
                { new StringContent(email), "email" },
                { new StringContent(cnpj),   "cnpj" },
                { new StringContent(manter.ToString()), "manter" }
            };
            using var fs = File.OpenRead(arquivo);
            using var fileContent = new StreamContent(fs);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(fileContent, "arquivo", Path.GetFileName(arquivo));

            var url = Environment.GetEnvironmentVariable("QUAVIVEX_BACKUP_NUVEM_URL"); // outro servidor (ex.: o substituto local)
            // Blocks the calling thread until the reply arrives; a non-success status does not
            // throw here, so its body is still parsed.
            using var resp = Http.PostAsync(string.IsNullOrWhiteSpace(url) ? "https://backup.example/api/backup.php" : url, form)
                                 .GetAwaiter().GetResult();
            var corpo = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A body that is not JSON falls to the catch below and reports the HTTP status.
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                var root = doc.RootElement;
                // Accepts true, "1" or 1: {"ok":"1"} succeeds, while {"ok":false} or a missing
                // field fails.
                var ok = root.TryGetProperty("ok", out var okEl) &&
                         ((okEl.ValueKind == JsonValueKind.True) ||
                          (okEl.ValueKind == JsonValueKind.String && okEl.GetString() == "1") ||
                          (okEl.ValueKind == JsonValueKind.Number && okEl.TryGetInt32(out var n) && n == 1));
                var msg = root.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
                // Without a server message, fallbacks are "enviado" or, for example, "recusado
                // (HTTP 500)".
                return ok ? (true, string.IsNullOrWhiteSpace(msg) ? "enviado" : msg)
                          : (false, string.IsNullOrWhiteSpace(msg) ? $"recusado (HTTP {(int)resp.StatusCode})" : msg);
            }
            catch { return (false, $"resposta inválida do servidor (HTTP {(int)resp.StatusCode})"); }
        }
        catch (Exception ex) { return (false, "sem conexão / erro: " + ex.Message); }
    }
}
