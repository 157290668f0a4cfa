using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Servicos;

/// <summary>
/// Trava de limite de crédito no PDV (venda a prazo). O saldo devedor do cliente somado ao novo
/// valor a prazo não pode passar do limite; a tolerância de 0,005 evita travar por centavos de arredondamento.
/// </summary>
public static class CreditoService
{
    /// <summary>Saldo devedor do cliente = soma do Saldo de todos os seus títulos a receber que não
    /// estão pagos nem cancelados, com saldo &gt; 0.</summary>
    public static decimal SaldoDevedor(string clienteNome)
    {
        if (string.IsNullOrWhiteSpace(clienteNome)) return 0m;
        return TituloRepositorio.ReceberDoCliente(clienteNome)
            .Where(t => t.Status != "PAGO" && t.Status != "CANCELADO" && t.Saldo > 0m)
            .Sum(t => t.Saldo);
    }

    /// <summary>Verifica se um cliente pode comprar <paramref name="novoAPrazo"/> a mais sem
    /// estourar o limite. <c>clienteId</c> &lt;= 0 = consumidor avulso → sempre Pode (sem limite).
    /// Quando o cliente não tem limite (0 ou menos), trata como ilimitado.</summary>
    public static SituacaoCredito Verificar(int clienteId, decimal novoAPrazo)
    {
        var cli = clienteId > 0 ? ClienteRepositorio.Obter(clienteId) : null;
        // An id that finds no client also passes, the same as a walk-in buyer.
        if (cli is null || cli.LimiteCredito <= 0m)
            return new SituacaoCredito(true, cli?.LimiteCredito ?? 0m, 0m, 0m, novoAPrazo);

        // Debt is looked up by RazaoSocial, so a blank name yields zero debt.
        var devedor = SaldoDevedor(cli.RazaoSocial);
        // Goes negative when the debt already exceeds the limit; it is only reported, and Pode
        // does not use it.
        var disponivel = cli.LimiteCredito - devedor;
        // Example: limit 1000, debt 999.998, new 0.006 gives 1000.004 ≤ 1000.005, so the sale
        // passes.
        var pode = devedor + novoAPrazo <= cli.LimiteCredito + 0.005m;
        return new SituacaoCredito(pode, cli.LimiteCredito, devedor, disponivel, novoAPrazo);
    }

    /// <summary>Resultado da verificação. <c>Pode</c> = a venda a prazo cabe dentro do limite.</summary>
    public readonly record struct SituacaoCredito(
        bool Pode, decimal Limite, decimal Devedor, decimal Disponivel, decimal NovoAPrazo);
}
