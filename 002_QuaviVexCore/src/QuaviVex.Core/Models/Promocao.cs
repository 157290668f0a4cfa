/*
 * Describes a promotion with validity dates and a type that is either a discount or a bag deal
 * shaped by the Sacola fields.
 */
namespace QuaviVex.Core.Models;

public sealed class Promocao
{
    public int    Id          { get; set; }
    public string Nome        { get; set; } = "";
    public bool   Ativa       { get; set; } = true;
    public string DataInicio  { get; set; } = "";
    public string DataFim     { get; set; } = "";
    public string Tipo        { get; set; } = "DESCONTO";
    public int    SacolaQtd          { get; set; }
    public decimal SacolaPreco       { get; set; }
    public string  SacolaModo        { get; set; } = "NORMAL";
    public int     SacolaMaxPorProduto { get; set; }
    public const string TipoDesconto = "DESCONTO";
    public const string TipoSacola   = "SACOLA";

    /// <summary>
    /// Compares exactly with TipoSacola, so "DESCONTO" or any other value is not a bag.
    /// </summary>
    public bool EhSacola => Tipo == TipoSacola;
}
