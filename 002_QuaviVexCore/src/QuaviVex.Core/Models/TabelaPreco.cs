/*
 * Defines price tables with a percentage adjustment and active and default flags, and their price
 * items per product and variation, joined by TabelaId.
 */
namespace QuaviVex.Core.Models;

public sealed class TabelaPreco
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public bool Ativa { get; set; } = true;
    public bool Padrao { get; set; }
    public decimal AjustePct { get; set; }
}

public sealed class TabelaPrecoItem
{
    public int Id { get; set; }
    public int TabelaId { get; set; }
    public int ProdutoId { get; set; }
    public int VariacaoId { get; set; }
    public decimal Preco { get; set; }
}
