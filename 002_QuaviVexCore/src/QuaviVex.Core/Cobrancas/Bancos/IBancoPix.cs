namespace QuaviVex.Core.Cobrancas.Bancos;

/// <summary>Uma cobrança PIX recebida no extrato do banco (conciliável). Compartilhado entre bancos.</summary>
public sealed record PixRecebido(string E2eId, string Txid, decimal Valor, DateTime Quando,
                                 string PagadorNome = "", string PagadorDoc = "", string Info = "");

/// <summary>
/// Interface para bancos que enxergam os próprios PIX recebidos — conciliação por endToEndId.
/// Não herda IProvedorCobranca: são interfaces disjuntas.
/// </summary>
/// <seealso cref="PixRecebido"/>
/// <seealso cref="IProvedorCobranca"/>
public interface IBancoPix
{
    /// <summary>Nome comercial do banco.</summary>
    string Nome { get; }

    /// <summary>
    /// Os PIX recebidos no intervalo [inicio, fim]. Débitos ficam de fora.
    /// </summary>
    IReadOnlyList<PixRecebido> ListarPixRecebidos(DateTime inicio, DateTime fim);

    /// <summary>Prova que a configuração recebida faz login/autenticação de fato — lança em caso de falha.</summary>
    void TestarConexao();
}
