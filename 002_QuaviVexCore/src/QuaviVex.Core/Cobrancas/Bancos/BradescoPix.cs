/*
 * Lists the Pix payments received at Bradesco. An OAuth2 token is requested from a sandbox or
 * production host, chosen from ApiAmbiente, using the account's mTLS client. The period query then
 * pages from zero, asking 100 items per page and reading parametros.paginacao, for at most 200
 * pages. Each item is mapped into a PixRecebido. Period bounds are converted to UTC.
 */
using System.Globalization;
using System.Text.Json;

namespace QuaviVex.Core.Cobrancas.Bancos;

/// <summary>
/// API Pix do Bradesco. OAuth2 client_credentials. Consulta por PERÍODO.
///
/// ⚠ As consultas usam o certificado A1 da conta (mTLS).
/// A homologação usa outro host de autenticação.
/// </summary>
public sealed class BradescoPix : BancoPixBase
{
    public BradescoPix(Models.ContaBancaria conta) : base(conta) { }

    public override string Nome => "Bradesco";

    /// <summary>
    /// The match is case-insensitive. "HOMOLOGACAO" or "sandbox" selects the sandbox token host,
    /// and any other value selects production.
    /// </summary>
    private bool Sandbox => C.ApiAmbiente.Equals("HOMOLOGACAO", StringComparison.OrdinalIgnoreCase)
                         || C.ApiAmbiente.Equals("sandbox", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The default base already includes the /v2/pix path, so listing appends only the query
    /// string.
    /// </summary>
    protected override string BaseUrlPadrao => "https://qrpix.bradesco.com.br/v2/pix";

    private string TokenUrl => Sandbox
        ? "https://openapisandbox.prebanco.com.br/auth/server/oauth/token"
        : "https://qrpix.bradesco.com.br/auth/server/oauth/token";

    protected override (string Token, DateTime Expira) SolicitarToken(HttpClient http)
    {
        var basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{C.ApiClientId}:{C.ApiClientSecret}"));
        // scope is sent as an empty form field.
        var form = new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["scope"] = "" };
        // This token call uses the mTLS client supplied by ObterToken, so the account certificate
        // is presented.
        var r = PostForm(http, Redirecionar(TokenUrl), form, ("Authorization", "Basic " + basic));
        var token = Str(r, "access_token");
        if (token.Length == 0) throw new InvalidOperationException("Bradesco: token não retornado.");
        // A missing or non-integer expires_in falls back to 3600 seconds.
        int exp = r.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var v) ? v : 3600;
        return (token, DateTime.Now.AddSeconds(exp));
    }

    public override IReadOnlyList<PixRecebido> ListarPixRecebidos(DateTime inicio, DateTime fim)
    {
        var tok = ObterToken();
        using var http = HttpMtls.Criar(C);
        var inicioU = Rfc3339(inicio);
        var fimU = Rfc3339(fim);
        var lista = new List<PixRecebido>();
        int pagina = 0;
        const int limitePaginas = 200;
        // Page numbers are zero-based here. The cap of 200 pages bounds the loop whatever the
        // server reports.
        while (pagina < limitePaginas)
        {
            var url = $"{BaseUrl}?inicio={Uri.EscapeDataString(inicioU)}&fim={Uri.EscapeDataString(fimU)}&paginacao.paginaAtual={pagina}&paginacao.itensPorPagina=100";
            var r = GetJson(http, url, tok);
            if (r.TryGetProperty("pix", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var px in arr.EnumerateArray()) AdicionarPix(lista, px);

            // A response without parametros.paginacao is treated as the last page.
            if (!r.TryGetProperty("parametros", out var pr) || !pr.TryGetProperty("paginacao", out var pg)) break;
            var atual = pg.TryGetProperty("paginaAtual", out var pa) && pa.TryGetInt32(out var a1) ? a1 : pagina;
            var total = pg.TryGetProperty("quantidadeDePaginas", out var pt) && pt.TryGetInt32(out var t1) ? t1 : 0;
            // With paginaAtual 0 and quantidadeDePaginas 3, the next request is page 1, and after
            // page 2 the loop stops. A missing total counts as 0 and ends the loop after the first
            // page.
            if (atual + 1 >= total) break;
            pagina = atual + 1;
        }
        return lista;
    }

    /// <summary>
    /// Items without endToEndId are skipped. The payer document is cpf, otherwise cnpj, otherwise
    /// empty.
    /// </summary>
    private static void AdicionarPix(List<PixRecebido> lista, JsonElement px)
    {
        var e2e = Str(px, "endToEndId");
        if (e2e.Length == 0) return;
        var pagador = px.TryGetProperty("pagador", out var pg) ? pg : default;
        string cpfCnpj = pagador.ValueKind == JsonValueKind.Object
            ? (Str(pagador, "cpf").Length > 0 ? Str(pagador, "cpf") : Str(pagador, "cnpj")) : "";
        lista.Add(new PixRecebido(
            E2eId: e2e,
            Txid: Str(px, "txid"),
            Valor: Dec(px, "valor"),
            Quando: DataDe(Str(px, "horario")),
            PagadorNome: pagador.ValueKind == JsonValueKind.Object ? Str(pagador, "nome") : "",
            PagadorDoc: cpfCnpj,
            Info: Str(px, "infoPagador")));
    }

    /// <summary>
    /// Converts to UTC, treating an unspecified Kind as local, and always writes zero milliseconds.
    /// For example, 10:00 in UTC-3 becomes "...T13:00:00.000Z".
    /// </summary>
    private static string Rfc3339(DateTime dt) => dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", CultureInfo.InvariantCulture);
}
