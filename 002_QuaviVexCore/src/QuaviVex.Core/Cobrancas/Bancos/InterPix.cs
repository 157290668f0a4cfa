/*
 * Reads the Pix credits received in a Banco Inter account from its full statement. SolicitarToken
 * posts the account's client credentials as a form and returns the token with its expiry;
 * ListarPixRecebidos takes a token from ObterToken, opens an mTLS HttpClient from the same account
 * settings, fetches the statement for the date range and keeps only Pix credits with a valid
 * end-to-end id.
 */
using System.Net.Http;
using System.Text.Json;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Cobrancas.Bancos;

/// <summary>
/// Banco Inter como IBancoPix (leitura de PIX recebidos pelo extrato).
/// </summary>
public sealed class InterPix : BancoPixBase
{
    public InterPix(ContaBancaria conta) : base(conta) { }

    public override string Nome => "Banco Inter";
    protected override string BaseUrlPadrao => "https://cdpj.partners.bancointer.com.br";

    // -------- BancoPixBase --------
    protected override (string Token, DateTime Expira) SolicitarToken(HttpClient http)
    {
        var form = new Dictionary<string, string>
        { ["client_id"] = C.ApiClientId, ["client_secret"] = C.ApiClientSecret,
          ["scope"] = "extrato.read", ["grant_type"] = "client_credentials" };
        var r = PostForm(http, BaseUrl + "/oauth/v2/token", form);
        string tok = Str(r, "access_token");
        if (tok.Length == 0) throw new InvalidOperationException("Inter: token não retornado.");
        // Falls back to 900 seconds when expires_in is absent or not an int; for example,
        // expires_in 3600 sets the expiry one hour after the local clock's now.
        int seg = r.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out int x) ? x : 900;
        return (tok, DateTime.Now.AddSeconds(seg));
    }

    public override IReadOnlyList<PixRecebido> ListarPixRecebidos(DateTime inicio, DateTime fim)
    {
        string tok = ObterToken();
        using var http = HttpMtls.Criar(C);
        // Only the date part is sent, so the time of day in inicio and fim is dropped and whole
        // days are queried.
        string url = $"{BaseUrl}/banking/v2/extrato/completo?dataInicio={inicio:yyyy-MM-dd}&dataFim={fim:yyyy-MM-dd}";
        var r = GetJson(http, url, tok);
        var lista = new List<PixRecebido>();
        // A response without a transacoes array gives an empty list, not an error.
        if (!r.TryGetProperty("transacoes", out var txs) || txs.ValueKind != JsonValueKind.Array) return lista;
        foreach (var t in txs.EnumerateArray())
        {
            // Só créditos (C) de PIX; ignora débito. Sem detalhes.endToEndId iniciado por 'E'
            // a transação é pulada sem erro.
            if (!Str(t, "tipoTransacao").Equals("PIX", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Str(t, "tipoOperacao").Equals("C", StringComparison.OrdinalIgnoreCase)) continue;
            // Without detalhes, det stays default with ValueKind Undefined, so e2e is empty and
            // the entry is skipped before det is read again.
            var det = t.TryGetProperty("detalhes", out var d) ? d : default;
            string e2e = det.ValueKind == JsonValueKind.Object ? Str(det, "endToEndId") : "";
            if (string.IsNullOrEmpty(e2e) || e2e[0] != 'E') continue;
            lista.Add(new PixRecebido(e2e, Str(det, "txId"), Dec(t, "valor"), DataDe(Str(t, "dataInclusao")),
                                      Str(det, "nomePagador"), Str(det, "cpfCnpjPagador"), Str(det, "descricaoPix")));
        }
        return lista;
    }
}
