/*
 * Looks up a company's registration data by trying three public HTTP sources in a fixed order and
 * returning the first answer that carries a company name. Each source method downloads JSON
 * through one shared client, rejects error statuses in GarantirOk, and maps its own field names
 * onto DadosCnpj through the tolerant readers S and Str. A not-found answer from any source ends
 * the search at once, while every other failure is recorded and the next source is tried.
 */
using System.Net.Http;
using System.Text.Json;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Servicos;

/// <summary>
/// Consulta o CNPJ com fallback para 3 APIs públicas gratuitas (sem chave):
/// BrasilAPI → ReceitaWS → CNPJ.ws. Se todas estiverem fora, o chamador pode preencher manualmente.
/// </summary>
public static class ConsultaCnpj
{
    /// <summary>
    /// One static client serves every request, so its headers and 12-second timeout apply to all
    /// three sources; a timeout surfaces as an exception and is recorded like any other source
    /// failure.
    /// </summary>
    private static readonly HttpClient Http = CriarClient();

    private static HttpClient CriarClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("QuaviVex/1.0 (+gestao.example)");
        c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return c;
    }

    public static async Task<DadosCnpj> BuscarAsync(string cnpj)
    {
        string doc = Formatadores.LimparDocumento(cnpj);
        // The number is checked here, before any request, so a malformed input never reaches the
        // network.
        if (doc.Length != 14) throw new InvalidOperationException("Informe um CNPJ válido (14 caracteres) para consultar.");

        (string nome, Func<string, Task<DadosCnpj?>> chamar)[] fontes =
        {
            ("BrasilAPI", BrasilApi),
            ("ReceitaWS", ReceitaWs),
            ("CNPJ.ws", CnpjWs),
        };

        var erros = new List<string>();
        foreach (var (nome, chamar) in fontes)
        {
            try
            {
                var dados = await chamar(doc);
                // A reply without a company name is skipped silently and adds nothing to the error
                // list, so if every source answers that way the final message ends with no
                // per-source details.
                if (dados is not null && !string.IsNullOrWhiteSpace(dados.RazaoSocial)) return dados;
            }
            catch (CnpjNaoEncontradoException)
            {
                // Not-found is treated as a definitive answer, so the remaining sources are not
                // tried.
                throw new InvalidOperationException("CNPJ não encontrado na base pública.");
            }
            catch (Exception ex) { erros.Add($"{nome}: {ex.Message}"); }
        }

        throw new InvalidOperationException(
            "Não foi possível consultar o CNPJ agora (todos os serviços estão no limite ou indisponíveis).\n"
            + "Aguarde alguns segundos e tente de novo, ou preencha os dados manualmente.\n\n"
            + string.Join("\n", erros));
    }

    private static async Task<DadosCnpj> BrasilApi(string d)
    {
        var resp = await Http.GetAsync(Url($"https://brasilapi.com.br/api/cnpj/v1/{d}"));
        // The 404 is checked before GarantirOk, which would otherwise turn it into a generic HTTP
        // error and let the loop move on to the next source.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) throw new CnpjNaoEncontradoException();
        GarantirOk(resp);
        var r = (await LerJson(resp)).RootElement;
        return new DadosCnpj
        {
            RazaoSocial = S(r, "razao_social"), NomeFantasia = S(r, "nome_fantasia"),
            Logradouro = S(r, "logradouro"), Numero = Str(r, "numero"), Complemento = S(r, "complemento"),
            Bairro = S(r, "bairro"), Municipio = S(r, "municipio"), Uf = S(r, "uf"), Cep = Str(r, "cep"),
            Telefone = S(r, "ddd_telefone_1"), Email = S(r, "email"),
            Situacao = S(r, "descricao_situacao_cadastral"),
        };
    }

    private static async Task<DadosCnpj> ReceitaWs(string d)
    {
        var resp = await Http.GetAsync(Url($"https://receitaws.com.br/v1/cnpj/{d}"));
        GarantirOk(resp);
        var r = (await LerJson(resp)).RootElement;
        // This source can report errors inside a successful HTTP reply, so the status field must
        // be checked after parsing.
        if (S(r, "status").Equals("ERROR", StringComparison.OrdinalIgnoreCase))
        {
            var msg = S(r, "message");
            // A message containing "não" is read as not-found; any other error message becomes an
            // ordinary failure for this source.
            if (msg.Contains("não", StringComparison.OrdinalIgnoreCase)) throw new CnpjNaoEncontradoException();
            throw new InvalidOperationException(msg);
        }
        return new DadosCnpj
        {
            RazaoSocial = S(r, "nome"), NomeFantasia = S(r, "fantasia"),
            Logradouro = S(r, "logradouro"), Numero = Str(r, "numero"), Complemento = S(r, "complemento"),
            Bairro = S(r, "bairro"), Municipio = S(r, "municipio"), Uf = S(r, "uf"), Cep = Str(r, "cep"),
            Telefone = S(r, "telefone"), Email = S(r, "email"), Situacao = S(r, "situacao"),
        };
    }

    private static async Task<DadosCnpj> CnpjWs(string d)
    {
        var resp = await Http.GetAsync(Url($"https://publica.cnpj.ws/cnpj/{d}"));
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) throw new CnpjNaoEncontradoException();
        GarantirOk(resp);
        var r = (await LerJson(resp)).RootElement;
        // Without an establishment object the element stays default (Undefined kind), so every S
        // call on it returns an empty string.
        var est = r.TryGetProperty("estabelecimento", out var e) ? e : default;
        // Trim removes the joining space when either part is empty.
        var logradouro = (S(est, "tipo_logradouro") + " " + S(est, "logradouro")).Trim();
        var municipio = est.ValueKind == JsonValueKind.Object && est.TryGetProperty("cidade", out var cid)
            ? S(cid, "nome") : "";
        var uf = est.ValueKind == JsonValueKind.Object && est.TryGetProperty("estado", out var est2)
            ? S(est2, "sigla") : "";
        var ddd = S(est, "ddd1");
        var tel1 = S(est, "telefone1");
        return new DadosCnpj
        {
            RazaoSocial = S(r, "razao_social"), NomeFantasia = S(est, "nome_fantasia"),
            Logradouro = logradouro, Numero = S(est, "numero"), Complemento = S(est, "complemento"),
            Bairro = S(est, "bairro"), Municipio = municipio, Uf = uf, Cep = S(est, "cep"),
            Telefone = string.IsNullOrWhiteSpace(ddd) ? tel1 : $"({ddd}) {tel1}",
            Email = S(est, "email"), Situacao = S(est, "situacao_cadastral"),
        };
    }

    /// <summary>Endereço do serviço: com a variável QUAVIVEX_CNPJ_URL ou a chave "QuaviVex.CnpjUrl" do App.config
    /// (o substituto local em stubs/CnpjStandIn), troca o servidor e mantém o caminho; sem nenhuma, o próprio endereço.</summary>
    private static string Url(string padrao)
    {
        var url = Environment.GetEnvironmentVariable("QUAVIVEX_CNPJ_URL");
        if (string.IsNullOrWhiteSpace(url))
            try { url = System.Configuration.ConfigurationManager.AppSettings["QuaviVex.CnpjUrl"]; } catch { url = null; }
        // Only the host part is replaced: a base "X/" becomes "X", and the default path such as
        // "/api/cnpj/v1/{d}" is appended unchanged.
        return string.IsNullOrWhiteSpace(url) ? padrao : url!.TrimEnd('/') + new Uri(padrao).AbsolutePath;
    }

    private static void GarantirOk(HttpResponseMessage resp)
    {
        // Rate limiting is checked first so that the recorded error names the limit instead of a
        // bare status code.
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("limite de consultas atingido (429).");
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}.");
    }

    private static async Task<JsonDocument> LerJson(HttpResponseMessage resp)
    {
        var texto = await resp.Content.ReadAsStringAsync();
        return JsonDocument.Parse(texto);
    }

    private static string S(JsonElement r, string prop)
    {
        // A missing object, a missing property or a non-string value (number, null) all read as an
        // empty string, never null.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(prop, out var v)) return "";
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    /// <summary>Lê o campo aceitando string ou número (ex.: numero, cep).</summary>
    private static string Str(JsonElement r, string prop)
    {
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(prop, out var v)) return "";
        // Some sources send numero or cep as JSON numbers, so a number such as 123 is kept as its
        // text "123" rather than discarded.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => "",
        };
    }

    /// <summary>
    /// The exception is private, so it only carries the not-found signal from a source method to
    /// BuscarAsync and never leaves this class.
    /// </summary>
    private sealed class CnpjNaoEncontradoException : Exception { }
}
