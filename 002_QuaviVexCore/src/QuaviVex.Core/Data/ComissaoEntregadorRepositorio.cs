using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>Comissao de entregador: calculada sobre as vendas entregues ainda NAO pagas.
/// O valor entra na DRE de Entregas quando o pagamento (comissao) é marcado como PAGO.</summary>
public static class ComissaoEntregadorRepositorio
{
    /// <summary>
    /// FIXO pays ValorComissao per delivery. Any other type is a percentage of TaxaEntrega: a fee
    /// of 8.00 at 10 gives 0.80, rounded to 2 decimals.
    /// </summary>
    private const string ValorComissaoSql =
        "CASE WHEN e.TipoComissao='FIXO' THEN COALESCE(e.ValorComissao,0) " +
        "ELSE ROUND(COALESCE(v.TaxaEntrega,0) * COALESCE(e.ValorComissao,0) / 100.0, 2) END";

    // Data de venda em texto 'DD/MM/YYYY HH:MM' -> chave 'YYYYMMDD'.
    private const string Janela =
        "length(v.Data)>=10 AND substring(v.Data,7,4)||substring(v.Data,4,2)||substring(v.Data,1,2) BETWEEN @de AND @ate";

    /// <summary>
    /// Only the day is kept, so both ends of the period include their whole day.
    /// </summary>
    private static string Key(DateTime d) => d.ToString("yyyyMMdd");

    /// <summary>Resumo por entregador (Id, Nome, qtd entregas, total) das entregas nao pagas no periodo.</summary>
    public static List<(int Id, string Nome, int Entregas, decimal Total)> ResumoNaoPago(DateTime de, DateTime ate)
    {
        using var conn = Db.Abrir();
        var sql =
            "SELECT e.Id AS Id, e.Nome AS Nome, COUNT(*) AS Entregas, " +
            "SUM(" + ValorComissaoSql + ") AS Total " +
            "FROM Vendas v JOIN Entregadores e ON e.Id = v.EntregadorId " +
            "WHERE v.Entrega=1 AND v.EntregadorId>0 AND v.Status<>'CANCELADO' " +
            "  AND COALESCE(v.EntregaComissaoPaga,0)=0 AND COALESCE(e.ValorComissao,0)>0 AND " + Janela + " " +
            "GROUP BY e.Id, e.Nome " +
            "HAVING SUM(" + ValorComissaoSql + ") > 0 " +
            "ORDER BY e.Nome";
        // COUNT(*) comes back as a 64-bit value, hence the long in Row and the cast to int here.
        return conn.Query<Row>(sql, new { de = Key(de), ate = Key(ate) })
            .Select(r => (r.Id, r.Nome, (int)r.Entregas, r.Total)).ToList();
    }

    /// <summary>Marca as entregas nao pagas do entregador no periodo como PAGO. A DRE passa a exibir o valor.</summary>
    public static void MarcarPago(int entregadorId, DateTime de, DateTime ate)
    {
        using var conn = Db.Abrir();
        // The date filter is a copy of Janela and must change along with it. Unlike the summary,
        // this also marks deliveries whose commission is zero.
        conn.Execute(@"UPDATE Vendas SET EntregaComissaoPaga=1
            WHERE EntregadorId=@eid AND Entrega=1 AND Status<>'CANCELADO' AND COALESCE(EntregaComissaoPaga,0)=0
              AND length(Data)>=10 AND substring(Data,7,4)||substring(Data,4,2)||substring(Data,1,2) BETWEEN @de AND @ate",
            new { eid = entregadorId, de = Key(de), ate = Key(ate) });
    }

    private sealed class Row
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public long Entregas { get; set; }
        public decimal Total { get; set; }
    }
}
