namespace QuaviVex.Core.Models;

/// <summary>
/// Produto de uma compra — quantidade, valores, variação e lote do item.
/// </summary>
public sealed class CompraItem
{
    public int Id { get; set; }
    public int CompraId { get; set; }
    public int Ordem { get; set; }
    public int RefId { get; set; }
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public decimal Quantidade { get; set; }
    public string Unidade { get; set; } = "UN";
    public decimal Conversao { get; set; } = 1;
    public decimal ValorUnitario { get; set; }
    public decimal DescontoPct { get; set; }
    public decimal ValorTotal { get; set; }

    public string Cfop { get; set; } = "";
    public int VariacaoId { get; set; }                  // variação resolvida (0 = sem grade / produto simples)
    public string VariacaoDescricao { get; set; } = "";  // snapshot da descrição da variação (exibição)
    public int LoteId { get; set; }                      // lote resolvido
    /// <summary>Lote da nota de entrada.</summary>
    public string LoteNumero { get; set; } = "";
    public string LoteFabricacao { get; set; } = "";     // dd/MM/yyyy
    public string LoteValidade { get; set; } = "";       // dd/MM/yyyy

    /// <summary>
    /// DescontoPct is a percentage, not a fraction. For example, 2 × 50.00 with DescontoPct 10
    /// gives 100.00 − 10.00 = 90.00. Conversao is not applied. A discount above 100 would go
    /// negative, so the total is floored at 0.
    /// </summary>
    public void Recalcular()
    {
        var bruto = Quantidade * ValorUnitario;
        ValorTotal = bruto - (bruto * (DescontoPct / 100m));
        if (ValorTotal < 0) ValorTotal = 0;
    }
}
