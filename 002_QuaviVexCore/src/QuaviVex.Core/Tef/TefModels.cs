/*
 * Defines the immutable outcome of a card transaction and the exception that providers throw on
 * failure.
 */
namespace QuaviVex.Core.Tef;

public sealed record TefResultado(
    bool Aprovada, string Nsu, string Autorizacao, string Bandeira, string Rede,
    int Parcelas, decimal Valor, TefTipoCartao Tipo, string Comprovante, string Mensagem);

public sealed class TefException(string msg) : Exception(msg);
