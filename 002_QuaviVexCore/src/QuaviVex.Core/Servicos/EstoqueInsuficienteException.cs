namespace QuaviVex.Core.Servicos;

/// <summary>Lançada quando algum produto não tem estoque suficiente; a mensagem lista as faltas.</summary>
public sealed class EstoqueInsuficienteException : InvalidOperationException
{
    public IReadOnlyList<EstoqueTrava.Falta> Faltas { get; }
    /// <summary>
    /// Faltas holds the same list the message was built from, so callers can read it without
    /// parsing text.
    /// </summary>
    public EstoqueInsuficienteException(IReadOnlyList<EstoqueTrava.Falta> faltas)
        : base(EstoqueTrava.Mensagem(faltas)) => Faltas = faltas;
}
