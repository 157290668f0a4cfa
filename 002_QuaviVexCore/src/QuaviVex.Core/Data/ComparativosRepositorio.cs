using System.Data.Common;
using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>
/// Agregações para o módulo Comparativos. Lê as tabelas Vendas e VendaPagamentos
/// — dinheiro em decimal, contagens em int.
/// </summary>
public static class ComparativosRepositorio
{
    public sealed record Linha(string Rotulo, decimal Total, int Qtd)
    {
        /// <summary>
        /// Average value per sale. A zero count gives 0 instead of dividing by zero. For example,
        /// Total 300 and Qtd 4 give 75.
        /// </summary>
        public decimal Ticket => Qtd > 0 ? Total / Qtd : 0m;
    }

    // Converte a coluna "Data" (DD/MM/YYYY) para o formato ISO (YYYY-MM-DD).
    private const string DataIso = "(substr(Data,7,4)||'-'||substr(Data,4,2)||'-'||substr(Data,1,2))";

    /// <summary>
    /// Must produce the same zero-padded yyyy-MM-dd text that DataIso builds, because the bounds
    /// are compared as strings.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>Totais do mês (faturadas, excluindo canceladas).</summary>
    public static Linha TotaisMes(int ano, int mes)
    {
        // Produces sales aggregates for comparison screens by querying Vendas, and VendaPagamentos
        // for payment means, through Dapper. Each method opens its own connection from Db.Abrir
        // and disposes it on return. Every query keeps only rows with Tipo FATURAMENTO and Status
        // other than CANCELADO. Dates are filtered by rewriting the text column Data into ISO
        // form, so that BETWEEN compares strings in calendar order. Each result row becomes a
        // Linha of label, total and count, and Linha derives the average ticket from them.
        var de = new DateTime(ano, mes, 1); var ate = de.AddMonths(1).AddDays(-1);
        using var conn = Db.Abrir();
        // An aggregate without GROUP BY always returns one row, so QueryFirst works even for a
        // month with no sales. COALESCE then turns the null SUM into 0.
        var r = conn.QueryFirst(
            $@"SELECT COALESCE(SUM(ValorTotal),0) AS ""Total"", COUNT(*) AS ""Qtd""
              FROM Vendas WHERE Tipo=@t AND Status<>@c AND {DataIso} BETWEEN @de AND @ate",
            new { t = "FATURAMENTO", c = "CANCELADO", de = Iso(de), ate = Iso(ate) });
        return new Linha(new DateTime(ano, mes, 1).ToString("MMM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
            Convert.ToDecimal(r.Total), Convert.ToInt32(r.Qtd));
    }

    /// <summary>Faturamento por caixa (PDV), vendas faturadas.</summary>
    public static IReadOnlyList<Linha> PorCaixa(DateTime de, DateTime ate)
    {
        using var conn = Db.Abrir();
        return conn.Query(
            $@"SELECT Estacao AS ""E"", COALESCE(SUM(ValorTotal),0) AS ""Total"", COUNT(*) AS ""Qtd""
              FROM Vendas WHERE Tipo=@t AND Status<>@c AND OrigemTipo=@pdv AND {DataIso} BETWEEN @de AND @ate
              GROUP BY Estacao ORDER BY Estacao",
            new { t = "FATURAMENTO", c = "CANCELADO", pdv = "PDV", de = Iso(de), ate = Iso(ate) })
            .Select(r =>
            {
                var cod = Convert.ToInt32(r.E);
                // Station code 0 is given its own label instead of a caixa number.
                var nome = cod == 0 ? "Não identificado" : $"Caixa {cod}";
                return new Linha(nome, Convert.ToDecimal(r.Total), Convert.ToInt32(r.Qtd));
            })
            .ToList();
    }

    /// <summary>Faturamento por vendedor (top N por total).</summary>
    public static IReadOnlyList<Linha> PorVendedor(DateTime de, DateTime ate, int top = 20)
    {
        using var conn = Db.Abrir();
        // Null or empty vendor names are merged into one group. LIMIT @top then keeps the groups
        // with the highest totals.
        return conn.Query(
            $@"SELECT COALESCE(NULLIF(VendedorNome,''),'(sem vendedor)') AS ""Nome"",
                     COALESCE(SUM(ValorTotal),0) AS ""Total"", COUNT(*) AS ""Qtd""
              FROM Vendas WHERE Tipo=@t AND Status<>@c AND {DataIso} BETWEEN @de AND @ate
              GROUP BY COALESCE(NULLIF(VendedorNome,''),'(sem vendedor)') ORDER BY ""Total"" DESC LIMIT @top",
            new { t = "FATURAMENTO", c = "CANCELADO", de = Iso(de), ate = Iso(ate), top })
            .Select(r => new Linha((string)r.Nome, Convert.ToDecimal(r.Total), Convert.ToInt32(r.Qtd)))
            .ToList();
    }

    /// <summary>Faturamento por forma de pagamento (rateio das vendas em pagamentos múltiplos).</summary>
    public static IReadOnlyList<Linha> PorFormaPagamento(DateTime de, DateTime ate)
    {
        using var conn = Db.Abrir();
        // Qtd counts payment rows, not sales, so a sale paid two ways adds to two groups. The
        // Replace call qualifies every Data reference with v.
        return conn.Query(
            $@"SELECT COALESCE(NULLIF(p.Meio,''),'(outros)') AS ""Meio"",
                     COALESCE(SUM(p.Valor),0) AS ""Total"", COUNT(*) AS ""Qtd""
              FROM VendaPagamentos p JOIN Vendas v ON v.Id=p.VendaId
              WHERE v.Tipo=@t AND v.Status<>@c
                AND {DataIso.Replace("Data,", "v.Data,")} BETWEEN @de AND @ate
              GROUP BY COALESCE(NULLIF(p.Meio,''),'(outros)') ORDER BY ""Total"" DESC",
            new { t = "FATURAMENTO", c = "CANCELADO", de = Iso(de), ate = Iso(ate) })
            .Select(r => new Linha((string)r.Meio, Convert.ToDecimal(r.Total), Convert.ToInt32(r.Qtd)))
            .ToList();
    }
}
