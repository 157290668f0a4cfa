/*
 * Models an inventory count session and its lines. The header ties a count to a deposit and date
 * and tracks progress with a status string. Each item holds the system balance next to the counted
 * balance, plus a flag that marks whether the item was counted.
 */
namespace QuaviVex.Core.Models;

public sealed class Inventario
{
    public const string StatusAberto = "Aberto";
    public const string StatusFinalizado = "Finalizado";

    public int Id { get; set; }
    public string Data { get; set; } = "";
    public int DepositoId { get; set; }
    public string Descricao { get; set; } = "";
    public string Status { get; set; } = StatusAberto;
    public string Usuario { get; set; } = "";
    public string CriadoEm { get; set; } = "";
    /// <summary>
    /// True only when Status equals StatusFinalizado exactly, so any other text, including
    /// different casing, reads as not finished.
    /// </summary>
    public bool Finalizado => Status == StatusFinalizado;
}

public sealed class InventarioItem
{
    public int Id { get; set; }
    public int InventarioId { get; set; }
    public int ProdutoId { get; set; }
    public int VariacaoId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoBarras { get; set; } = "";   // do produto ou da variação (não é gravado no item)
    public string Descricao { get; set; } = "";
    public decimal SaldoSistema { get; set; }
    public decimal SaldoContado { get; set; }
    public bool Contado { get; set; }
    /// <summary>
    /// Counted minus system. For example, 8 counted against 10 in the system gives -2, and a
    /// surplus gives a positive value.
    /// </summary>
    public decimal Diferenca => SaldoContado - SaldoSistema;
}
