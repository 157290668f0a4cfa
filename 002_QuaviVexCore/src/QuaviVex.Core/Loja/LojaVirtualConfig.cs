using QuaviVex.Core.Data;

namespace QuaviVex.Core.Loja;

/// <summary>
/// Configuração da integração com a Loja Virtual com Ofertas.
/// Preenchida automaticamente quando você ativa a loja com o código do painel.
/// É a loja na internet, onde o cliente faz o pedido e ele cai como orçamento aqui.
/// </summary>
public static class LojaVirtualConfig
{
    public const string UrlPadrao = "https://minhaloja.example";

    /// <summary>URL da plataforma (preenchida pela ativação).</summary>
    public static string Url
    {
        get { var v = (ParametroRepositorio.Obter("loja.url") ?? "").Trim().TrimEnd('/'); return v.Length > 0 ? v : UrlPadrao; }
        set => ParametroRepositorio.Salvar("loja.url", (value ?? "").Trim().TrimEnd('/'));
    }

    /// <summary>Token desta loja (preenchido pela ativação).</summary>
    public static string Token
    {
        get => (ParametroRepositorio.Obter("loja.token") ?? "").Trim();
        set => ParametroRepositorio.Salvar("loja.token", (value ?? "").Trim());
    }

    public static bool Ativo
    {
        // Only the exact text "1" counts as active. A missing value or anything else reads as
        // false.
        get => ParametroRepositorio.Obter("loja.ativo") == "1";
        set => ParametroRepositorio.Salvar("loja.ativo", value ? "1" : "0");
    }

    public static string Slug
    {
        get => (ParametroRepositorio.Obter("loja.slug") ?? "").Trim();
        set => ParametroRepositorio.Salvar("loja.slug", (value ?? "").Trim());
    }
    public static string NomeLoja
    {
        get => (ParametroRepositorio.Obter("loja.nome") ?? "").Trim();
        set => ParametroRepositorio.Salvar("loja.nome", (value ?? "").Trim());
    }
    public static string LinkLoja
    {
        get => (ParametroRepositorio.Obter("loja.link") ?? "").Trim();
        set => ParametroRepositorio.Salvar("loja.link", (value ?? "").Trim());
    }

    /// <summary>
    /// De quanto em quanto tempo (minutos) o catálogo e o estoque são sincronizados
    /// automaticamente. Mínimo 5 min; padrão 15 min.
    /// </summary>
    public static int IntervaloMin
    {
        get
        {
            // A stored "3" reads as 15, not 5. The setter clamps to at least 5, so this fallback
            // mainly covers missing or unparsable values.
            return int.TryParse(ParametroRepositorio.Obter("loja.intervalo"), out var i) && i >= 5 ? i : 15;
        }
        set => ParametroRepositorio.Salvar("loja.intervalo", Math.Max(5, value).ToString());
    }

    /// <summary>
    /// Intervalo (em segundos) entre as buscas de pedidos. Mínimo 20s e
    /// máximo 300s; padrão 60s.
    /// </summary>
    public static int IntervaloPedidosSeg
    {
        // A stored value below 20 or one that isn't a number falls back to 60, not 20. Values
        // above 300 are capped: "10" reads as 60, and "900" reads as 300.
        get => int.TryParse(ParametroRepositorio.Obter("loja.intervalo_pedidos"), out var i) && i >= 20 ? Math.Min(i, 300) : 60;
        set => ParametroRepositorio.Salvar("loja.intervalo_pedidos", Math.Clamp(value, 20, 300).ToString());
    }

    /// <summary>
    /// Url is never empty, because it falls back to UrlPadrao, which starts with "http". So in
    /// practice only Ativo and a non-empty Token decide this.
    /// </summary>
    public static bool Pronta => Ativo && Url.StartsWith("http") && Token.Length > 0;

    /// <summary>Última sincronização bem-sucedida (catálogo/estoque).</summary>
    public static string UltimaSync
    {
        get => ParametroRepositorio.Obter("loja.ult_sync") ?? "";
        set => ParametroRepositorio.Salvar("loja.ult_sync", value);
    }

    public static string UltimoPull
    {
        get => ParametroRepositorio.Obter("loja.ult_pull") ?? "";
        set => ParametroRepositorio.Salvar("loja.ult_pull", value);
    }
}
