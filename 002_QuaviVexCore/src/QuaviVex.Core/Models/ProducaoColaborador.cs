/*
 * Records a quantity of a product produced by a collaborator on a date, linked to a MontagemId,
 * with unit and total values plus Apurado and TituloId.
 */
namespace QuaviVex.Core.Models;

public sealed class ProducaoColaborador
{
    public int     Id               { get; set; }
    public string  Data             { get; set; } = "";
    public int     ColaboradorId    { get; set; }
    public string  ColaboradorNome  { get; set; } = "";
    public int     MontagemId       { get; set; }
    public int     ProdutoId        { get; set; }
    public string  ProdutoNome      { get; set; } = "";
    public decimal Quantidade       { get; set; }
    public decimal ValorUnit        { get; set; }
    /// <summary>
    /// ValorTotal is stored, not computed from Quantidade and ValorUnit, so whoever sets them keeps
    /// them consistent.
    /// </summary>
    public decimal ValorTotal       { get; set; }
    public bool    Apurado          { get; set; }
    public int     TituloId         { get; set; }
    public string  CriadoEm         { get; set; } = "";
}
