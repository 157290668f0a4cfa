/*
 * Lists the Pix payments received on a Banco do Brasil account. SolicitarToken exchanges the
 * client id and secret for an OAuth2 token, and the base class's cached ObterToken is what calls
 * it. ListarPixRecebidos then pages through the received-Pix endpoint over the account's mTLS
 * client, starting at page 1 and following paginacao.proximaPagina. AdicionarPix maps each
 * returned item into a PixRecebido. Period bounds are sent as local time with a UTC offset.
 */
using System.Globalization;
using System.Text.Json;

namespace QuaviVex.Core.Cobrancas.Bancos;

/// <summary>
/// API Pix do Banco do Brasil (pix/v2) com OAuth2 client_credentials.
/// Endpoint usado:
///   GET {base}/pix/v2/pix?inicio=&fim=&paginacao=  — Pix recebidos (paginação por paginacao.proximaPagina)
/// O app key (gw-app-key) é enviado nas consultas.
/// </summary>
public sealed class BancoDoBrasilPix : BancoPixBase
{
    public BancoDoBrasilPix(Models.ContaBancaria conta) : base(conta) { }

    public override string Nome => "Banco do Brasil";

    private const string TokenUrl = "https://oauth.bb.com.br/oauth/token";

    protected override string BaseUrlPadrao => "https://api-pix.bb.com.br";

    protected override (string Token, DateTime Expira) SolicitarToken(HttpClient http)
    {
        // The token call goes through its own HttpClient without a client certificate, not the
        // mTLS client that ObterToken passes in.
        using var http2 = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // HTTP Basic credentials are "clientId:secret", UTF-8 encoded and then Base64 encoded.
        var basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{C.ApiClientId}:{C.ApiClientSecret}"));
        var form = new Dictionary<string, string> { ["grant_type"] = "client_credentials" };
        var r = PostForm(http2, Redirecionar(TokenUrl), form, ("Authorization", "Basic " + basic));
        var token = Str(r, "access_token");
        if (token.Length == 0) throw new InvalidOperationException("BB: token não retornado.");
        // A missing or non-integer expires_in falls back to 900 seconds. Expiry is in local time,
        // matching the comparison in ObterToken.
        int exp = r.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var v) ? v : 900;
        return (token, DateTime.Now.AddSeconds(exp));
    }

    public override IReadOnlyList<PixRecebido> ListarPixRecebidos(DateTime inicio, DateTime fim)
    {
        // The token comes from the per-account cache when it still has more than 60 seconds left,
        // so repeated listings reuse it.
        var tok = ObterToken();
        using var http = HttpMtls.Criar(C);
        var lista = new List<PixRecebido>();
        int pag = 1;
        const int limite = 100;
        // Caps the loop at 100 page requests even if the server keeps offering more pages.
        while (pag <= limite)
        {
            var url = $"{BaseUrl}/pix/v2/pix?inicio={Uri.EscapeDataString(Rfc3339(inicio))}&fim={Uri.EscapeDataString(Rfc3339(fim))}&paginacao={pag}";
            // The chave filter is added only when the account has a Pix key configured.
            if (!string.IsNullOrWhiteSpace(C.ChavePix)) url += "&chave=" + Uri.EscapeDataString(C.ChavePix);
            // GetJson leaves out the gw-app-key header when ApiChaveApp is empty.
            var r = GetJson(http, url, tok, ("gw-app-key", C.ApiChaveApp));
            if (r.TryGetProperty("pix", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var px in arr.EnumerateArray()) AdicionarPix(lista, px);

            int? proxima = null;
            // Only a next page strictly greater than the current one is followed. From page 1,
            // proximaPagina 2 continues, while 1 or a missing value stops, so a repeated value
            // cannot loop forever.
            if (r.TryGetProperty("paginacao", out var pg) && pg.TryGetProperty("proximaPagina", out var pp)
                && pp.TryGetInt32(out var p2) && p2 > pag) proxima = p2;
            if (proxima is null) break;
            pag = proxima.Value;
        }
        return lista;
    }

    /// <summary>
    /// Items without endToEndId are dropped. The payer document prefers cpf, falls back to cnpj,
    /// and is empty when pagador is absent, because a default JsonElement is not an Object.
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
    /// Keeps the local time and appends its offset. For example, 10:00 in a UTC-3 zone becomes
    /// "...T10:00:00-03:00".
    /// </summary>
    private static string Rfc3339(DateTime dt) => dt.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
}
