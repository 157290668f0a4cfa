namespace QuaviVex.Core.Models;

/// <summary>
/// Saldo de estoque de um produto (e variação) num depósito, com o custo.
/// </summary>
public sealed class EstoqueSaldo
{
    public int ProdutoId { get; set; }
    /// <summary>
    /// Saldo and Custo apply to one combination of ProdutoId, VariacaoId and DepositoId. The name
    /// fields are display copies.
    /// </summary>
    public int VariacaoId { get; set; }
    public int DepositoId { get; set; }
    public string DepositoNome { get; set; } = "";
    public string ProdutoNome { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string VariacaoDescricao { get; set; } = "";
    public decimal Saldo { get; set; }
    public decimal Custo { get; set; }
}
