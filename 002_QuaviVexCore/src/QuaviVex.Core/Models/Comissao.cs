namespace QuaviVex.Core.Models;

/// <summary>
/// Cálculo / pagamento da comissão de vendas de um vendedor num período — o equivalente ao
/// "Comissão" do Repique. O cálculo soma as vendas do vendedor no período em
/// <see cref="BaseValor"/> e aplica o <see cref="Percentual"/> → <see cref="Valor"/>. O pagamento
/// registra em <see cref="TituloId"/> o título (a pagar) gerado para o vendedor.
/// </summary>
public sealed class Comissao
{
    public int Id { get; set; }
    public int VendedorId { get; set; }
    public string VendedorNome { get; set; } = "";

    /// <summary>
    /// De, Ate and Competencia are ISO-ordered text, so they sort and compare correctly as plain
    /// strings with no date parsing.
    /// </summary>
    public string De { get; set; } = "";              // YYYY-MM-DD (início do período apurado)
    public string Ate { get; set; } = "";              // YYYY-MM-DD (fim do período apurado)
    public string Competencia { get; set; } = "";       // YYYY-MM — o mês a que a comissão se refere

    public int QtdVendas { get; set; }                  // nº de vendas/baixas considerado no cálculo
    public decimal BaseValor { get; set; }               // valor-base sobre o qual incide o %
    /// <summary>
    /// The rate is stored on each record, so changing a seller's rate later does not alter
    /// commissions already calculated.
    /// </summary>
    public decimal Percentual { get; set; }              // % de comissão aplicado no momento do cálculo
    public decimal Valor { get; set; }                   // BaseValor × Percentual

    public string Status { get; set; } = "ABERTO";       // ABERTO | PAGO
    /// <summary>
    /// Stays 0 until a payment generates a título.
    /// </summary>
    public int TituloId { get; set; }                    // título (pagar) gerado pelo pagamento
    public string Observacao { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}
