namespace QuaviVex.Core.Loja;

/// <summary>
/// Item de carrinho vindo da loja online, possivelmente com identificação externa do produto.
/// </summary>
public sealed class PedidoItemLojaDto
{
    /// <summary>
    /// Quantity and price are decimal, unlike the double used in the rental classes.
    /// </summary>
    public decimal Quantidade { get; set; }
    public decimal PrecoUnitario { get; set; }
    /// <summary>
    /// Text fields default to empty strings, not null, and the unit to UN.
    /// </summary>
    public string CodigoExterno { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Unidade { get; set; } = "UN";
    public string Variacao { get; set; } = "";
}
