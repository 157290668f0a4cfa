/*
 * Shared plumbing for the bank Pix connectors: a per-account OAuth token cache, resolution of the
 * API base URL, optional redirection to a local substitute through an environment variable, and
 * synchronous JSON HTTP helpers. Subclasses supply the bank name, default URL, token request and
 * listing, and call ObterToken before querying. On a cache miss, ObterToken opens an mTLS client
 * and calls the subclass's SolicitarToken. The helpers throw HttpRequestException on non-success
 * with at most 300 characters of the body. Str, Dec and DataDe read JSON leniently, returning "",
 * 0 or the current time when a value is missing.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Cobrancas.Bancos;

/// <summary>
/// Base comum das integrações Pix bancárias: OAuth2 client_credentials,
/// consultas com mTLS (certificado da conta) e cache de token por conta.
/// </summary>
public abstract class BancoPixBase : IBancoPix
{
    /// <summary>
    /// Static, so the cache is shared by every connector instance and bank, and keyed only by
    /// ContaBancaria.Id. Every read and write goes through _lock.
    /// </summary>
    private static readonly Dictionary<int, (string Token, DateTime Expira)> _tokens = new();
    private static readonly object _lock = new();

    protected readonly ContaBancaria C;

    protected BancoPixBase(ContaBancaria conta) => C = conta;

    public abstract string Nome { get; }
    public abstract IReadOnlyList<PixRecebido> ListarPixRecebidos(DateTime inicio, DateTime fim);

    /// <summary>
    /// forcar skips the cache, so a connection test always performs a real token request and stores
    /// the new token.
    /// </summary>
    public virtual void TestarConexao() => ObterToken(forcar: true);

    /// <summary>Base da API. Se o usuário digitou uma URL própria na conta, ela sobrepõe a padrão do banco.</summary>
    protected string BaseUrl
    {
        get
        {
            var custom = C.ApiBaseUrl;
            // A custom URL only has its trailing slashes trimmed and is not passed through
            // Redirecionar. Only the bank default is redirected.
            return !string.IsNullOrWhiteSpace(custom) ? custom.TrimEnd('/') : Redirecionar(BaseUrlPadrao);
        }
    }

    /// <summary>Endereço fixo do banco; nesta máquina, se QUAVIVEX_BANCOS_PIX_URL estiver definida, o do substituto
    /// local das APIs Pix: <c>{substituto}/{host do banco}{caminho}</c>.</summary>
    public static string Redirecionar(string urlFixa)
    {
        var local = Environment.GetEnvironmentVariable("QUAVIVEX_BANCOS_PIX_URL");
        if (string.IsNullOrWhiteSpace(local)) return urlFixa;
        var u = new Uri(urlFixa);
        return local.TrimEnd('/') + "/" + u.Host + u.PathAndQuery.TrimEnd('/');
    }
    protected abstract string BaseUrlPadrao { get; }

    /// <summary>Obtém token OAuth (cacheia com margem de 60s).</summary>
    protected string ObterToken(bool forcar = false)
    {
        lock (_lock)
        {
            // A token counts as valid only while it expires more than 60 seconds from now. A
            // 900-second token is reused for about 840 seconds.
            if (!forcar && _tokens.TryGetValue(C.Id, out var cache) && cache.Expira > DateTime.Now.AddSeconds(60))
                return cache.Token;
        }
        // The lock is not held during the network request, so concurrent callers for one account
        // may each fetch a token. Whichever result is stored last stays cached.
        using var http = HttpMtls.Criar(C);
        var novo = SolicitarToken(http);
        lock (_lock) _tokens[C.Id] = novo;
        return novo.Token;
    }

    protected abstract (string Token, DateTime Expira) SolicitarToken(HttpClient http);

    // ─────────────── Helpers HTTP ───────────────

    protected static JsonElement GetJson(HttpClient http, string url, string token, params (string k, string v)[] headers)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // Headers with null or empty values are skipped entirely.
        foreach (var (k, v) in headers) if (!string.IsNullOrEmpty(v)) req.Headers.TryAddWithoutValidation(k, v);
        using var resp = http.Send(req);
        var corpo = LerCorpo(resp);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)resp.StatusCode} em {url}: {Resumir(corpo)}");
        // Clone returns an element independent of the parsed document. A non-JSON body makes Parse
        // throw.
        return JsonDocument.Parse(corpo).RootElement.Clone();
    }

    protected static JsonElement PostForm(HttpClient http, string url, IDictionary<string, string> form, params (string k, string v)[] headers)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(form)
        };
        foreach (var (k, v) in headers) if (!string.IsNullOrEmpty(v)) req.Headers.TryAddWithoutValidation(k, v);
        using var resp = http.Send(req);
        var corpo = LerCorpo(resp);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)resp.StatusCode} ao autenticar: {Resumir(corpo)}");
        return JsonDocument.Parse(corpo).RootElement.Clone();
    }

    private static string LerCorpo(HttpResponseMessage resp)
    {
        using var s = resp.Content.ReadAsStream();
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    private static string Resumir(string corpo) => corpo.Length <= 300 ? corpo : corpo[..300];

    /// <summary>
    /// Non-string values come back as their raw JSON text, so the number 10.5 gives "10.5". A
    /// missing property or a non-object element gives "".
    /// </summary>
    protected static string Str(JsonElement e, string prop)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v)
            ? (v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString())
            : "";

    /// <summary>
    /// A "150.00" string or number parses to 150.00. Anything unparseable yields 0.
    /// </summary>
    protected static decimal Dec(JsonElement e, string prop)
        => decimal.TryParse(Str(e, prop), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// An input with an offset or "Z" is converted to local time. An unparseable or empty input
    /// yields DateTime.Now.
    /// </summary>
    protected static DateTime DataDe(string iso)
        => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Now;
}
