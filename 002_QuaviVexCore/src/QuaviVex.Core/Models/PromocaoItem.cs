/*
 * One target of a promotion, linked by PromocaoId: a product or group, with a discount kind
 * defaulting to "PCT" and a value.
 */
namespace QuaviVex.Core.Models;

public sealed class PromocaoItem
{
    public int    Id           { get; set; }
    public int    PromocaoId   { get; set; }
    public string Alvo         { get; set; } = "PRODUTO";
    public int    ProdutoId    { get; set; }
    public string Grupo        { get; set; } = "";
    public string TipoDesconto { get; set; } = "PCT";
    public decimal Valor       { get; set; }
}
