/*
 * Records one stock movement for a product, variation, deposit and lot. It keeps the quantity, the
 * balances before and after, and the unit cost, along with origin, reason, user and document text.
 * TipoTexto turns the single-letter type code into a readable label.
 */
namespace QuaviVex.Core.Models;

public sealed class MovimentacaoEstoque
{
    public int Id { get; set; }
    public string Data { get; set; } = "";
    public string Tipo { get; set; } = "";
    public int ProdutoId { get; set; }
    public int VariacaoId { get; set; }
    public int DepositoId { get; set; }
    public int LoteId { get; set; }
    public decimal Quantidade { get; set; }
    public decimal SaldoAnterior { get; set; }
    public decimal SaldoNovo { get; set; }
    public decimal CustoUnitario { get; set; }
    public string Origem { get; set; } = "";
    public string Motivo { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Documento { get; set; } = "";
    public string VariacaoDescricao { get; set; } = "";

    /// <summary>
    /// Maps E, S and A to labels; any other value, including an empty string, is returned
    /// unchanged.
    /// </summary>
    public string TipoTexto => Tipo switch
    {
        "E" => "Entrada",
        "S" => "Saída",
        "A" => "Ajuste",
        _ => Tipo,
    };
}
