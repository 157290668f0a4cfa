namespace QuaviVex.Core.Models;

/// <summary>
/// Parcela (vencimento) da compra.
/// </summary>
public sealed class CompraParcela
{
    public int Id { get; set; }
    public int CompraId { get; set; }
    public int Ordem { get; set; }                       // parcela 1, 2, 3…
    /// <summary>
    /// Vencimento is dd/MM/yyyy text, unlike the YYYY-MM-DD dates elsewhere. It does not sort as a
    /// string and must be parsed before comparing.
    /// </summary>
    public string Vencimento { get; set; } = "";         // dd/MM/yyyy
    public decimal Valor { get; set; }
    public string Especie { get; set; } = "";            // texto livre ("Boleto", "50% entrada"…)
    public string ContaBancaria { get; set; } = "";      // texto livre: banco/caixa de destino
    public string PlanoContas { get; set; } = "";        // texto livre
    public string CentroCusto { get; set; } = "";        // texto livre
}

/// <summary>Página de compras (listagem paginada): itens da página e total de registros.</summary>
public sealed record PaginaCompras(IReadOnlyList<Compra> Itens, int Total);
