/*
 * Checks a remote JSON document for a newer release of the running program. VerificarAsync
 * downloads the JSON and takes the version text from the first string property it finds among
 * several accepted names. It keeps only the digits and dots of that text, parses the result as a
 * Version and compares it against VersaoAtual. A VersaoInfo is returned only when the remote
 * version is strictly greater; otherwise the result is null.
 */
using System.Reflection;
using System.Text.Json;

namespace QuaviVex.Core.Servicos;

public sealed record VersaoInfo(Version Versao, string VersaoTexto, string Url, string Notas);

public static class AtualizacaoService
{
    /// <summary>URL pública do "versao.json" com a versão mais recente.</summary>
    public const string UrlPadrao = "https://atualizacoes.example/app/versao.json";

    /// <summary>
    /// Falls back to 1.0.0 when there is no entry assembly or its name carries no version.
    /// </summary>
    public static Version VersaoAtual => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>Consulta o JSON de versão. Retorna null se atualizado, url vazia ou versão ilegível.</summary>
    public static async Task<VersaoInfo?> VerificarAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuaviVex");
        // Network errors and malformed JSON are not caught here, so they reach the caller as
        // exceptions rather than as null.
        using var doc = JsonDocument.Parse(await http.GetStringAsync(url, ct));
        var root = doc.RootElement;

        var texto = Ler(root, "versao") ?? Ler(root, "version") ?? Ler(root, "tag_name");
        var link = Ler(root, "url") ?? Ler(root, "html_url") ?? "";
        var notas = Ler(root, "notas") ?? Ler(root, "body") ?? "";

        if (string.IsNullOrWhiteSpace(texto)) return null;
        // For example, "v1.4.2-beta" becomes "1.4.2", which parses; a bare "2" fails TryParse
        // because Version needs at least major.minor, so the method returns null.
        var digits = new string(texto.Where(c => char.IsDigit(c) || c == '.').ToArray());
        if (!Version.TryParse(digits, out var v)) return null;

        return v > VersaoAtual ? new VersaoInfo(v, texto, link, notas) : null;
    }

    /// <summary>
    /// Yields null unless the element is an object holding that property as a JSON string, so a
    /// numeric "version" value is ignored.
    /// </summary>
    private static string? Ler(JsonElement e, string nome)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
}
