/*
 * Computes a product's selling price from a loaded price table and a list of promotions. Internal
 * code creates the object empty and fills it through CarregarTabela, AdicionarPromo and
 * AdicionarSacola. Resolver then reads only that in-memory state and makes no database call
 * itself.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public sealed class PrecoContexto
{
    /// <summary>
    /// Fixed table prices keyed by (ProdutoId, VariacaoId). A VariacaoId of 0 holds the
    /// product-level price that variations fall back to.
    /// </summary>
    private readonly Dictionary<(int, int), decimal> _fixos = new();
    private readonly List<(int ProdutoId, string Grupo, string Tipo, decimal Valor)> _promos = new(); // ProdutoId>0 ou Grupo preenchido
    private readonly List<SacolaCalculo.Regra> _sacolas = new();
    internal PrecoContexto() { }

    public int TabelaId { get; init; }
    public string TabelaNome { get; init; } = "";

    /// <summary>
    /// Keeps the table's percentage adjustment and indexes its items. A later item with the same
    /// key overwrites an earlier one.
    /// </summary>
    internal void CarregarTabela(Models.TabelaPreco t)
    {
        _ajustePct = t.AjustePct;
        foreach (var i in TabelaPrecoRepositorio.Itens(t.Id)) _fixos[(i.ProdutoId, i.VariacaoId)] = i.Preco;
    }
    /// <summary>True se há tabela de preço (senão o preço-base é o padrão do produto).</summary>
    public bool TemTabela => TabelaId > 0;
    public bool TemPromocao => _promos.Count > 0;

    /// <summary>Sacolas promocionais.</summary>
    public IReadOnlyList<SacolaCalculo.Regra> Sacolas => _sacolas;
    internal void AdicionarSacola(SacolaCalculo.Regra r) => _sacolas.Add(r);
    private decimal _ajustePct;
    internal void AdicionarPromo(int produtoId, string grupo, string tipo, decimal valor)
        => _promos.Add((produtoId, (grupo ?? "").Trim().ToLowerInvariant(), tipo, valor));

    public decimal Resolver(int produtoId, int variacaoId, decimal precoBase, string grupo, out bool emPromocao, out string etiqueta)
    {
        // 1) preço-base pela tabela (ou o padrão do produto, com % se a tabela tiver ajuste)
        decimal preco;
        if (TabelaId > 0)
        {
            // Lookup order is the exact variation price, then the product price stored under
            // variation 0, then the base price adjusted by the table percentage. Example: base
            // 10.00 with AjustePct 15 gives 11.50.
            if (_fixos.TryGetValue((produtoId, variacaoId), out var fixo)) preco = fixo;
            else if (variacaoId > 0 && _fixos.TryGetValue((produtoId, 0), out var fixoPai)) preco = fixoPai;
            else preco = Math.Round(precoBase * (1 + _ajustePct / 100m), 2);
        }
        else preco = precoBase;

        // 2) promo (menor preço entre as aplicáveis)
        emPromocao = false;
        decimal melhorPromo = decimal.MaxValue;
        var gNorm = (grupo ?? "").Trim().ToLowerInvariant();
        foreach (var p in _promos)
        {
            bool aplica = (p.ProdutoId > 0 && p.ProdutoId == produtoId) || (p.Grupo.Length > 0 && p.Grupo == gNorm);
            if (!aplica) continue;
            // A FIXO promo sets the price directly. Any other type takes a percentage off the
            // product base price, not the table price; e.g. base 20.00 with value 10 gives 18.00.
            // The lowest candidate wins.
            decimal np = p.Tipo == "FIXO" ? p.Valor : Math.Round(precoBase * (1 - p.Valor / 100m), 2);
            if (np < melhorPromo) melhorPromo = np;
            emPromocao = true;
        }

        // A promo replaces the table price only when cheaper, yet the label is OFERTA whenever any
        // promo matched. Negative results are clamped to zero.
        var final = emPromocao ? Math.Min(preco, melhorPromo) : preco;
        if (final < 0) final = 0;
        etiqueta = emPromocao ? "OFERTA" : (TabelaId > 0 ? TabelaNome : "");
        return Math.Round(final, 2);
    }

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
