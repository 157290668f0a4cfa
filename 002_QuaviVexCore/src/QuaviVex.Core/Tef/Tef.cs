/*
 * Declares an immutable request carrying a payment amount, card type and instalment count.
 */
namespace QuaviVex.Core.Tef;

public sealed record TefPagamentoReq(decimal Valor, TefTipoCartao Tipo, int Parcelas);
