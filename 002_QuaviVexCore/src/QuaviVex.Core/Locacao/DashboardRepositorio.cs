/*
 * Builds the dashboard summary for the month containing hoje. Invoice totals and the active
 * contract count come from FaturaRepositorio and ContratoRepositorio. Open, overdue and received
 * amounts come from a pass over LocacaoFinanceiro.TitulosLocacao, and the invoice count and item
 * ranking from direct queries.
 */
using System;
using System.Globalization;
using Dapper;
using QuaviVex.Core.Data;

namespace QuaviVex.Core.Locacao;

public sealed class DashboardRepositorio
{
    private readonly FaturaRepositorio _faturas = new();
    private readonly ContratoRepositorio _contratos = new();

    public DashboardResumo Resumo(DateTime hoje)
    {
        var mesIni = new DateTime(hoje.Year, hoje.Month, 1);
        // Month bounds are kept as yyyy-MM-dd text, whose string order matches date order, so
        // BETWEEN covers day 1 through the last day, such as day 30 in a 30-day month.
        var mesFim = mesIni.AddMonths(1).AddDays(-1);
        var a = mesIni.ToString("yyyy-MM-dd");
        var b = mesFim.ToString("yyyy-MM-dd");

        using var conn = Db.Abrir();

        var resumo = new DashboardResumo
        {
            MesReferencia = hoje.ToString("MM/yyyy"),
            FaturamentoMes = _faturas.SomaFaturamento(a, b),
            ContratosAtivos = _contratos.ContarAtivos(),
            FaturasMes = conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM LocFaturas WHERE DataEmissao BETWEEN @a AND @b", new { a, b })
        };

        // Em aberto = títulos ABERTO ou PARCIAL com saldo restante; Recebido só com data de pagamento no mês atual.
        double aReceber = 0, vencido = 0, recebidoMes = 0;
        foreach (var t in LocacaoFinanceiro.TitulosLocacao())
        {
            var restante = (double)(t.Valor - t.ValorPago);
            var status = t.Status;
            // Vencido is a share of AReceber: only the remaining balance of open or partial titles
            // counts, and the overdue part is what has a due date before today.
            if ((status == "ABERTO" || status == "PARCIAL") && restante > 0)
            {
                aReceber += restante;
                if (ParseBr(t.Vencimento) is { } v && v.Date < hoje.Date) vencido += restante;
            }
            // A paid amount counts toward RecebidoMes whatever the status, as long as its payment
            // date falls in the current month and year. Dates not in dd/MM/yyyy form are skipped
            // by ParseBr.
            if (t.ValorPago > 0 && ParseBr(t.DataPagamento) is { } p && p.Year == hoje.Year && p.Month == hoje.Month)
                recebidoMes += (double)t.ValorPago;
        }
        resumo.AReceber = aReceber;
        resumo.Vencido = vencido;
        resumo.RecebidoMes = recebidoMes;

        // Grouping is by description text, so items with the same description on different
        // equipment add up. Only active contracts and items without a return date count.
        resumo.TopItens = conn.Query<ItemRanking>(@"
SELECT ci.Descricao AS Descricao, SUM(ci.Quantidade) AS Quantidade
FROM LocContratoItens ci
JOIN LocContratos c ON c.Id = ci.ContratoId
WHERE c.Status = 'Ativo' AND (ci.DataDevolucao IS NULL OR ci.DataDevolucao = '')
GROUP BY ci.Descricao
ORDER BY SUM(ci.Quantidade) DESC
LIMIT 5").AsList();

        return resumo;
    }

    private static DateTime? ParseBr(string? s)
        => DateTime.TryParseExact(s, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}
