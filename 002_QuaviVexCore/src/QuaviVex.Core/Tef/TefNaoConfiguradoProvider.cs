namespace QuaviVex.Core.Tef;

/// <summary>
/// Both operations always throw a TefException carrying the message given at construction.
/// </summary>
public sealed class TefNaoConfiguradoProvider : ITefProvider
{
    private readonly string _msg;
    public string Nome { get; }

    public TefNaoConfiguradoProvider(string nome, string msg) { Nome = nome; _msg = msg; }

    public TefResultado Pagar(TefPagamentoReq req) => throw new TefException(_msg);
    public bool Cancelar(string nsu, decimal valor) => throw new TefException(_msg);
}
