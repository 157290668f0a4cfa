namespace QuaviVex.Core.Models;

/// <summary>
/// Cabeçalho de uma devolução de venda (Repique — tela Devolução).
/// </summary>
public sealed class Devolucao
{
    public int Id { get; set; }
    /// <summary>
    /// VendaOrigemId is the sale's id, while VendaNumero is its display number, so the two are not
    /// interchangeable.
    /// </summary>
    public int VendaOrigemId { get; set; }
    public int VendaNumero { get; set; }             // denormalizado
    public string Data { get; set; } = "";           // YYYY-MM-DD
    public int ClienteId { get; set; }
    public string VendaTipo { get; set; } = "";      // snapshot do tipo ORIGINAL da venda, p/ o relatório
    public string ClienteNome { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Motivo { get; set; } = "";
    public decimal ValorTotal { get; set; }
    public int DepositoId { get; set; }              // snapshot do depósito da venda
    /// <summary>
    /// Status values carry an accent, so comparisons must match "Concluída" exactly, accent
    /// included.
    /// </summary>
    public string Status { get; set; } = "Concluída"; // Concluída | Cancelada
    public string Usuario { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}
