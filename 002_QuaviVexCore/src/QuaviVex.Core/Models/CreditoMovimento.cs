namespace QuaviVex.Core.Models;

/// <summary>
/// Movimento de um crédito de cliente — extrato do que gerar/usar do saldo (Repique: aba
/// Crédito da tela de Cliente). O saldo é a soma destes eventos:
/// <see cref="Valor"/> é sempre positivo; o que aumenta ou diminui o saldo fica em
/// <see cref="Tipo"/> — Gerado (+Valor), Usado e Estorno (−Valor).
/// </summary>
public sealed class CreditoMovimento
{
    public const string TipoGerado = "Gerado";
    public const string TipoUsado = "Usado";
    public const string TipoEstorno = "Estorno";

    public int Id { get; set; }
    public string ClienteNome { get; set; } = "";   // denormalizado
    public string Data { get; set; } = "";          // YYYY-MM-DD
    public decimal Valor { get; set; }
    public string Tipo { get; set; } = TipoGerado;
    public int RefId { get; set; }
    public string Documento { get; set; } = "";     // "VENDA 5" / "COMPRA 12" / "DEV 3"
    public string Itens { get; set; } = "";         // resumo para a auditoria
    public string CriadoEm { get; set; } = "";

    /// <summary>Valor com sinal: +Valor para Gerado, −Valor para Usado/Estorno.</summary>
    public decimal Sinal => Tipo == TipoGerado ? Valor : -Valor;
}
