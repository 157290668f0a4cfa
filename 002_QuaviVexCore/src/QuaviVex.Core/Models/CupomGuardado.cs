namespace QuaviVex.Core.Models;

/// <summary>
/// Cupom guardado em espera no PDV. Snapshot do "rascunho" do caixa no momento em que guarda —
/// itens, cliente e vendedor escolhidos. Não mexe em estoque nem fiscal: é um carrinho salvo para
/// retomar depois.
/// </summary>
public sealed class CupomGuardado
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";           // ex.: "Cupom 1"
    public int ClienteId { get; set; }               // 0 = Consumidor
    public string ClienteNome { get; set; } = "Consumidor";
    public int VendedorId { get; set; }              // 0 = sem vendedor
    public string VendedorNome { get; set; } = "";
    public decimal Total { get; set; }
    public string Observacao { get; set; } = "";
    /// <summary>
    /// The "[]" default lets a cupom with no items deserialize to an empty list instead of failing
    /// as an empty string would.
    /// </summary>
    public string ItensJson { get; set; } = "[]";    // itens serializados em JSON
    public string CriadoEm { get; set; } = "";
}
