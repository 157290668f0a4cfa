/*
 * Builds the figures for the home screen from sales, purchases, products, customers,
 * payables/receivables and cash movements, each method opening its own connection through Db.Abrir
 * and disposing it on return. Obter and Painel filter stored dd/MM/yyyy text dates in C# through
 * NoMes, and FaturamentoPorMes splits those dates the same way. Dre and TopPor instead rewrite the
 * column to yyyy-MM-dd in SQL with DataIso and compare it against IsoDe strings using BETWEEN. No
 * state is shared between calls, so the methods can be called in any order.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>Agregações da tela Início — um único round-trip por grandeza.</summary>
public static class Indicadores
{
    // Re-escreve dd/MM/yyyy como yyyy-MM-dd, comparável como texto.
    private const string DataIso = "(substr(Data,7,4)||'-'||substr(Data,4,2)||'-'||substr(Data,1,2))";

    /// <summary>KPIs do mês corrente para a tela Início.</summary>
    public static IndicadoresHome Obter(int ano, int mes)
    {
        using var conn = Db.Abrir();
        int clientes = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Clientes");
        int produtos = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Produtos");
        // SUM over an empty table yields NULL, so COALESCE turns it into 0 instead of failing the
        // decimal conversion.
        decimal valorEstoque = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Saldo * Custo), 0) FROM Produtos");
        int orcAbertos = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Vendas WHERE Tipo='ORCAMENTO' AND Status='ABERTO'");
        int pedAbertos = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Vendas WHERE Tipo='PEDIDO' AND Status='ABERTO'");

        // O filtro por período é aplicado em C#: a coluna Data pode vir como "dd/MM/yyyy" ou "dd/MM/yyyy HH:mm:ss".
        decimal faturamentoMes = 0; int vendasAtivas = 0;
        // Every non-cancelled invoiced sale is loaded and filtered here, and each match adds its
        // total and counts as one sale.
        foreach (var v in conn.Query<LinhaValor>("SELECT Data, ValorTotal FROM Vendas WHERE Tipo='FATURAMENTO' AND Status<>'CANCELADO'"))
            if (NoMes(v.Data, ano, mes)) { faturamentoMes += v.ValorTotal; vendasAtivas++; }

        decimal comprasMes = 0;
        foreach (var c in conn.Query<LinhaValor>("SELECT Emissao AS Data, ValorTotal FROM Compras WHERE Tipo='NOTA_ENTRADA'"))
            if (NoMes(c.Data, ano, mes)) comprasMes += c.ValorTotal;

        // The count guard avoids division by zero, so a month with no sales reports a ticket of 0.
        decimal ticketMedio = vendasAtivas > 0 ? faturamentoMes / vendasAtivas : 0m;
        return new IndicadoresHome(clientes, produtos, valorEstoque, orcAbertos, pedAbertos, faturamentoMes, vendasAtivas, ticketMedio, comprasMes);
    }

    /// <summary>
    /// Purchases alias Emissao as Data so that one row shape and the same NoMes check serve both
    /// sales and purchases.
    /// </summary>
    private sealed class LinhaValor { public string Data { get; set; } = ""; public decimal ValorTotal { get; set; } }

    /// <summary>Confere ano/mês extraindo as peças da data (dd/mm/aaaa[ HH:mm:ss]).</summary>
    private static bool NoMes(string data, int ano, int mes)
    {
        if (string.IsNullOrWhiteSpace(data)) return false;
        // Only the text before the first space is split on '/'. For example, "05/03/2024 10:00:00"
        // becomes ["05","03","2024"], so it matches ano 2024 and mes 3, while "2024-03-05" yields
        // one part and returns false.
        var partes = data.Trim().Split(' ')[0].Split('/');
        return partes.Length == 3 && int.TryParse(partes[1], out var m) && int.TryParse(partes[2], out var a) && m == mes && a == ano;
    }

    /// <summary>Painel gerencial completo (1 volta) para o Início.</summary>
    public static PainelGerencial Painel(int ano, int mes)
    {
        using var conn = Db.Abrir();
        // January wraps to December of the previous year, so (2024, 1) gives (2023, 12).
        var (anoAnt, mesAnt) = mes == 1 ? (ano - 1, 12) : (ano, mes - 1);
        decimal fat = 0, fatAnt = 0; int vendas = 0;
        foreach (var v in conn.Query<LinhaValor>("SELECT Data, ValorTotal FROM Vendas WHERE Tipo='FATURAMENTO' AND Status<>'CANCELADO'"))
        {
            // The else branch means a sale counts toward the previous month only when it did not
            // match the current one.
            if (NoMes(v.Data, ano, mes)) { fat += v.ValorTotal; vendas++; }
            else if (NoMes(v.Data, anoAnt, mesAnt)) fatAnt += v.ValorTotal;
        }
        decimal compras = 0;
        foreach (var c in conn.Query<LinhaValor>("SELECT Emissao AS Data, ValorTotal FROM Compras WHERE Tipo='NOTA_ENTRADA'"))
            if (NoMes(c.Data, ano, mes)) compras += c.ValorTotal;
        decimal ticket = vendas > 0 ? fat / vendas : 0m;

        decimal estoque = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Saldo * Custo), 0) FROM Produtos");
        int clientes = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Clientes");
        int produtos = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Produtos");
        int orc = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Vendas WHERE Tipo='ORCAMENTO' AND Status='ABERTO'");
        int ped = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Vendas WHERE Tipo='PEDIDO' AND Status='ABERTO'");

        // Both summaries come from TituloRepositorio and are read only for their EmAberto and
        // Vencido values.
        var rec = TituloRepositorio.Resumo("RECEBER", TituloTipo.Receber);
        var pag = TituloRepositorio.Resumo("PAGAR", TituloTipo.Pagar);

        // The LIKE prefix on today's dd/MM/yyyy matches movements stored with or without a time.
        // ENTRADA rows add and every other type subtracts.
        var hoje = DateTime.Now.ToString("dd/MM/yyyy");
        decimal caixaHoje = conn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(CASE WHEN Tipo='ENTRADA' THEN Valor ELSE -Valor END),0) FROM MovimentosCaixa WHERE Data LIKE @d",
            new { d = hoje + "%" });

        return new PainelGerencial(fat, vendas, ticket, compras, fatAnt,
                                   rec.EmAberto, rec.Vencido, pag.EmAberto, pag.Vencido,
                                   estoque, clientes, produtos, orc, ped, caixaHoje);
    }

    /// <summary>Série dos últimos N meses do faturamento (ativo).</summary>
    public static IReadOnlyList<(string Mes, decimal Valor, int Qtd)> FaturamentoPorMes(int ano, int mes, int meses = 6)
    {
        using var conn = Db.Abrir();
        // Constrói a lista dos meses desejados (do mais antigo para o atual)
        var janela = new (int Ano, int Mes, decimal Valor, int Qtd)[meses];
        // The window runs from oldest to current. For ano 2024, mes 2 and meses 6, index 0 is Sep
        // 2023 and index 5 is Feb 2024.
        var atual = new DateTime(ano, mes, 1);
        for (int i = 0; i < meses; i++)
        { var d = atual.AddMonths(-(meses - 1 - i)); janela[i] = (d.Year, d.Month, 0m, 0); }

        // Agrupa em C# por ano/mês extraídos da data
        foreach (var v in conn.Query<LinhaValor>("SELECT Data, ValorTotal FROM Vendas WHERE Tipo='FATURAMENTO' AND Status<>'CANCELADO'"))
        {
            var p = v.Data.Trim().Split(' ')[0].Split('/');
            // Rows whose date cannot be split into three numeric parts are skipped. Rows from
            // months outside the window match no slot and are ignored.
            if (p.Length != 3 || !int.TryParse(p[1], out var m) || !int.TryParse(p[2], out var a)) continue;
            for (int i = 0; i < meses; i++)
                if (janela[i].Ano == a && janela[i].Mes == m)
                { janela[i].Valor += v.ValorTotal; janela[i].Qtd++; break; }
        }

        // Rótulo no formato mmm/aa
        string[] meses3 = { "", "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };
        // The empty first entry lets a month number index the array directly, so Feb 2024 becomes
        // "fev/24".
        return janela.Select(b => ($"{meses3[b.Mes]}/{b.Ano % 100:00}", b.Valor, b.Qtd)).ToList();
    }

    /// <summary>
    /// The time of day is dropped, so a BETWEEN range built from these strings includes the whole
    /// of its last day.
    /// </summary>
    private static string IsoDe(DateTime d) => d.ToString("yyyy-MM-dd");

    public static IReadOnlyList<(string Nome, decimal Valor, int Qtd)> TopVendedores(DateTime de, DateTime ate, int top = 5)
        => TopPor("VendedorNome", de, ate, top);

    public static IReadOnlyList<(string Nome, decimal Valor, int Qtd)> TopClientes(DateTime de, DateTime ate, int top = 5)
        => TopPor("ClienteNome", de, ate, top);

    /// <summary>DRE simplificada do período: faturamento bruto, CMV (custo das vendas), lucro bruto e despesas (títulos a pagar).</summary>
    public static ResultadoDre Dre(DateTime de, DateTime ate)
    {
        using var conn = Db.Abrir();
        // Both bounds are inclusive. DataIso uses character positions 1 to 10 only, so "07/03/2024
        // 09:00" compares as "2024-03-07".
        string isoDe = IsoDe(de), isoAte = IsoDe(ate);

        decimal receita = conn.ExecuteScalar<decimal>(
            $"SELECT COALESCE(SUM(ValorTotal),0) FROM Vendas WHERE Tipo='FATURAMENTO' AND Status<>'CANCELADO' AND {DataIso} BETWEEN @de AND @ate",
            new { de = isoDe, ate = isoAte });

        // The cost of goods sold multiplies sold quantity by the product's current Custo, limited
        // to items with TipoItem 'P'. The LEFT JOIN with COALESCE counts items with no matching
        // product at zero cost.
        decimal cmv = conn.ExecuteScalar<decimal>(
            $@"SELECT COALESCE(SUM(vi.Quantidade * COALESCE(p.Custo,0)),0)
                 FROM VendaItens vi
                 JOIN Vendas v ON v.Id = vi.VendaId
                 LEFT JOIN Produtos p ON p.Id = vi.RefId
                WHERE v.Tipo='FATURAMENTO' AND v.Status<>'CANCELADO' AND vi.TipoItem='P'
                  AND {DataIso.Replace("Data", "v.Data")} BETWEEN @de AND @ate",
            new { de = isoDe, ate = isoAte });

        // Replace rewrites all three Data references to Emissao. Payables from NOTA_ENTRADA are
        // excluded from expenses, and the rest are filtered by issue date.
        decimal despesas = conn.ExecuteScalar<decimal>(
            $@"SELECT COALESCE(SUM(Valor),0) FROM Titulos
               WHERE Tipo='PAGAR' AND OrigemTipo<>'NOTA_ENTRADA'
                 AND {DataIso.Replace("Data", "Emissao")} BETWEEN @de AND @ate",
            new { de = isoDe, ate = isoAte });

        decimal lucroBruto = receita - cmv;
        decimal resultado = lucroBruto - despesas;
        // The margin is a percentage of revenue. For example, revenue 1000 and result 150 give 15,
        // and zero revenue gives 0.
        decimal margem = receita > 0 ? resultado / receita * 100 : 0;
        return new ResultadoDre(receita, cmv, lucroBruto, despesas, resultado, margem);
    }

    /// <summary>
    /// The column name is placed directly into the SQL, while the dates and limit are parameters.
    /// Rows with a null or empty name are excluded, and groups are ranked by summed total, highest
    /// first, keeping at most top of them.
    /// </summary>
    private static IReadOnlyList<(string Nome, decimal Valor, int Qtd)> TopPor(string coluna, DateTime de, DateTime ate, int top)
    {
        using var conn = Db.Abrir();
        // Rows come back as dynamic, so Convert normalises the sum and count to decimal and int,
        // and a null name becomes "".
        return conn.Query($@"
            SELECT {coluna} AS ""Nome"", COALESCE(SUM(ValorTotal),0) AS ""Valor"", COUNT(*) AS ""Qtd""
              FROM Vendas
             WHERE Tipo='FATURAMENTO' AND Status<>'CANCELADO' AND COALESCE({coluna},'')<>''
               AND {DataIso} BETWEEN @de AND @ate
             GROUP BY {coluna} ORDER BY ""Valor"" DESC LIMIT @top",
            new { de = IsoDe(de), ate = IsoDe(ate), top })
            .Select<dynamic, (string, decimal, int)>(r => ((string)(r.Nome ?? ""), Convert.ToDecimal(r.Valor), Convert.ToInt32(r.Qtd))).ToList();
    }
}

/// <summary>Painel gerencial — KPIs operacionais e financeiros agregados em uma única chamada.</summary>
public sealed record PainelGerencial(
    decimal FaturamentoMes, int VendasMes, decimal TicketMedio,
    decimal ComprasMes, decimal FaturamentoMesAnterior,
    decimal ReceberAberto, decimal ReceberVencido, decimal PagarAberto, decimal PagarVencido,
    decimal ValorEstoque, int Clientes, int Produtos, int OrcamentosAbertos, int PedidosAbertos,
    decimal CaixaHoje);
