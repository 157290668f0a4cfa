/*
 * Holds one charge as mutable properties. The text fields start empty or with the markers PIX,
 * MANUAL and PENDENTE, so a new instance reads as a pending manual PIX charge. Pago and EhPix are
 * computed from Status and Tipo on each read.
 */
namespace QuaviVex.Core.Models;

/// <summary>
/// Cobrança vinculada a uma conta (PIX ou boleto).
/// </summary>
public sealed class Cobranca
{
    public int Id { get; set; }
    public int ContaId { get; set; }
    public int TituloId { get; set; }
    public string Tipo { get; set; } = "PIX";
    public string Origem { get; set; } = "MANUAL";
    public string PagadorNome { get; set; } = "";
    public string PagadorDoc { get; set; } = "";
    public decimal Valor { get; set; }
    public string Vencimento { get; set; } = "";
    public string Status { get; set; } = "PENDENTE";
    public string Txid { get; set; } = "";
    public string LinhaDigitavel { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public string PixCopiaCola { get; set; } = "";
    public string E2eId { get; set; } = "";
    public string Mensagem { get; set; } = "";
    public string CriadoEm { get; set; } = "";
    public string PagoEm { get; set; } = "";
    /// <summary>
    /// The comparison is exact and case-sensitive, so a status of "pago" yields false.
    /// </summary>
    public bool Pago => Status == "PAGO";
    public bool EhPix => Tipo == "PIX";
}
