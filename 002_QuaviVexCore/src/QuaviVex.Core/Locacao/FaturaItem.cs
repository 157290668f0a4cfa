/*
 * Represents one invoice line whose stored total changes only when Recalcular runs, which rounds
 * quantity times unit price to two decimals.
 */
namespace QuaviVex.Core.Locacao;

public sealed class FaturaItem
{
    public int Id { get; set; }
    public int FaturaId { get; set; }
    public int Ordem { get; set; }
    public string Descricao { get; set; } = "";
    public string Unidade { get; set; } = "DIÁRIA";
    public double Quantidade { get; set; }
    public double ValorUnitario { get; set; }
    public double ValorTotal { get; set; }

    public void Recalcular() => ValorTotal = Math.Round(Quantidade * ValorUnitario, 2);
}
