/*
 * Describes a product lot with its lot number, manufacture and expiry dates kept as strings, a
 * decimal balance, an active flag defaulting to true, and the product's name.
 */
namespace QuaviVex.Core.Models;

/// <summary>Lote/validade de um produto.</summary>
public sealed class Lote
{
    public int Id { get; set; }
    public int ProdutoId { get; set; }
    public int VariacaoId { get; set; }
    public string Numero { get; set; } = "";
    public string Fabricacao { get; set; } = "";
    public string Validade { get; set; } = "";      // yyyy-MM-dd
    public decimal Saldo { get; set; }
    public string CriadoEm { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public string ProdutoNome { get; set; } = "";
}
