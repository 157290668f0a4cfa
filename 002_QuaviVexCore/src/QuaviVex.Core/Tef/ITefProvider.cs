namespace QuaviVex.Core.Tef;

/// <summary>
/// Provedor de TEF: pagamento e cancelamento com cartão.
/// </summary>
public interface ITefProvider
{
    /// <summary>Nome do provedor.</summary>
    string Nome { get; }

    /// <summary>Executa um pagamento com cartão.</summary>
    TefResultado Pagar(TefPagamentoReq req);

    /// <summary>Cancela a transação identificada pelo NSU.</summary>
    bool Cancelar(string nsu, decimal valor);
}

/// <summary>
/// Tipo de cartão para a operação TEF (crédito ou débito).
/// </summary>
public enum TefTipoCartao
{
    /// <summary>
    /// Explicit numbers keep converted values stable if members are reordered or new ones are
    /// added.
    /// </summary>
    Credito = 0,
    Debito = 1,
}
