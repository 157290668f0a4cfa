/*
 * Builds a sales-volume summary for a date range. It reads non-cancelled sales, keeps their
 * product items, and costs each item with that product's most recent assembly sheet to get profit.
 * It then adds expenses, payroll and prorated recurring bills read from the Titulos and
 * ContasRecorrentes tables. Apurar drives the whole calculation, and each private helper opens its
 * own connection. Calcular values a saved adjustment row against a finished summary, while
 * ListarRateio and SalvarRateio read and replace the adjustment rows whose Semana is '*' for one
 * Tipo.
 */
using System.Globalization;
using Dapper;
using QuaviVex.Core.Models;
using QuaviVex.Core.Services;

namespace QuaviVex.Core.Data;

/// <summary>
/// Volume de vendas × custo dos insumos: receita − custo da ficha = lucro de cada item.
/// As vendas são apenas lidas, nunca alteradas.
/// </summary>
public static class VolumeVendasRepositorio
{
    /// <summary>
    /// Used as the page size with page 1 in VendaRepositorio.Buscar, so a single call returns up to
    /// this many sales.
    /// </summary>
    private const int Tudo = 1000000;

    /// <summary>Origem das despesas que entram no rateio de volume = despesas do Sistema (contas a pagar).</summary>
    public const string OrigemDespesa = "DESPESA";

    public static VolumeResumo Apurar(DateTime de, DateTime ate)
    {
        // Cache de custo por produto = ficha MAIS RECENTE.
        var fichaCusto = new Dictionary<int, (decimal Custo, bool TemFicha)>();
        (decimal Custo, bool TemFicha) CustoDo(int produtoId)
        {
            // The memo means each product's sheet is read at most once per Apurar call, however
            // many sale items reference it.
            if (fichaCusto.TryGetValue(produtoId, out var memo)) return (memo.Custo, memo.TemFicha);
            decimal c = 0;
            bool tem = false;
            // Unit cost is the sum of quantity × unit cost over lines with a positive product id
            // and quantity, e.g. 2 × 1.50 + 0.5 × 4.00 = 5.00. A sheet with no valid line gives
            // cost 0 and TemFicha false, and that result is cached too.
            foreach (var fi in MontagemRepositorio.FichaMaisRecente(produtoId))
            {
                if (fi.ProdutoId <= 0 || fi.QuantidadeUn <= 0) continue;
                c += fi.QuantidadeUn * fi.CustoUn;
                tem = true;
            }
            fichaCusto[produtoId] = (c, tem);
            return (c, tem);
        }

        // Sales are compared by day only, through Periodo, so a sale whose Data is blank or
        // unparsable is left out.
        bool NoPeriodo(Venda v) =>
            v.Status != "CANCELADO" && Periodo(v.Data, de, ate);

        // Only Itens of the result is used, and it is filtered in memory by NoPeriodo rather than
        // by the query.
        var q = VendaRepositorio.Buscar("FATURAMENTO", "", "Todos", 1, Tudo, null, true);
        var vendas = q.Itens.Where(NoPeriodo).ToList();

        var porProduto = new Dictionary<int, (string Nome, decimal Qtd, decimal Receita, decimal Custo, bool TemFicha)>();
        foreach (var v in vendas)
        {
            // Only items of type "P" are counted, and RefId is the product key used for both the
            // cost lookup and the grouping.
            foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P"))
            {
                var (custoUn, temFicha) = CustoDo(it.RefId);
                // On a product's first item the tuple starts at zeros and takes that item's
                // description as the name. Later items keep that first name.
                if (!porProduto.TryGetValue(it.RefId, out var acc))
                    acc.Nome = it.Descricao;
                acc.Qtd += it.Quantidade;
                acc.Receita += it.ValorTotal;
                acc.Custo += it.Quantidade * custoUn;
                acc.TemFicha = temFicha;
                porProduto[it.RefId] = acc;
            }
        }

        // Profit is revenue minus ingredient cost. The list is ordered by revenue, largest first.
        var itens = porProduto
            .Select(kv => new VolumeItem(kv.Key, kv.Value.Nome, kv.Value.Qtd,
                                         kv.Value.Custo, kv.Value.Receita,
                                         kv.Value.Receita - kv.Value.Custo, kv.Value.TemFicha))
            .OrderByDescending(x => x.Receita)
            .ToList();

        // These products were sold without a usable sheet, so their cost is 0 and their profit
        // equals their whole revenue.
        var semFicha = itens.Where(i => !i.TemFicha && i.Qtd > 0).Select(i => i.Nome).ToList();

        // Despesas / Folha vêm do Sistema (contas a pagar), com a mesma base da aba Despesas.
        var despesas = DespesasSistema(de, ate);
        var recorrentes = RecorrentesSemana(de, ate);
        var folha = FolhaSistema(de, ate);

        // Revenue, cost, profit and quantity are summed from the item list. Delivery fees and the
        // delivery count are taken from the sales list, where a sale counts as a delivery if
        // Entrega is set or its fee is positive.
        return new VolumeResumo(
            itens,
            semFicha,
            itens.Sum(i => i.Receita),
            itens.Sum(i => i.CustoInsumo),
            itens.Sum(i => i.Lucro),
            vendas.Sum(v => v.TaxaEntrega),
            vendas.Count(v => v.Entrega || v.TaxaEntrega > 0m),
            itens.Sum(i => i.Qtd),
            despesas,
            despesas.Sum(d => d.Valor),
            folha,
            recorrentes,
            recorrentes.Sum(d => d.Valor));
    }

    /// <summary>
    /// Despesas fixas recorrentes rateadas pelo período: o valor × dias do período, dividido
    /// conforme a periodicidade (mensal = 30,44 dias).
    /// </summary>
    private static List<VolumeDespesa> RecorrentesSemana(DateTime de, DateTime ate)
    {
        // The day count is inclusive, so a range from day 1 to day 7 gives 7. An end date before
        // the start falls back to 7 days.
        int dias = ((ate.Date - de.Date).Days) + 1;
        if (dias <= 0) dias = 7;
        using var cn = Db.Abrir();
        var rows = cn.Query("SELECT Descricao, Valor, Periodicidade FROM ContasRecorrentes WHERE Ativo=1").ToList();
        var outr = new List<VolumeDespesa>();
        foreach (dynamic r in rows)
        {
            string desc = (string)(r.descricao ?? "");
            decimal val = Convert.ToDecimal(r.valor ?? 0);
            var per = ((string?)r.periodicidade ?? "MENSAL").ToUpperInvariant();
            // Example: a monthly bill of 304.40 over 7 days gives 304.40 × 7 / 30.44 = 70.00.
            decimal r2 = per switch
            {
                "SEMANAL" => val * dias / 7m,
                "QUINZENAL" => val * dias / 15m,
                "ANUAL" => val * dias / 365m,
                "DIARIA" or "DIAS" => val * dias,
                _ => val * dias / 30.44m  // mensal (padrão) e desconhecidas
            };
            // Results of zero or less are dropped, and the rest are rounded to two decimals.
            if (r2 > 0) outr.Add(new VolumeDespesa(desc + " (fixa — rateio do período)", Math.Round(r2, 2)));
        }
        return outr.OrderByDescending(x => x.Valor).ToList();
    }

    /// <summary>Despesas (OrigemTipo=DESPESA) cujo vencimento cai no período — mesma base da aba Despesas.</summary>
    private static List<VolumeDespesa> DespesasSistema(DateTime de, DateTime ate)
    {
        using var cn = Db.Abrir();
        // The dates are sent as dd/MM/yyyy text because PeriodoVenc parses both the parameters and
        // Vencimento with to_date in that layout.
        var (de6, ate6) = (de.ToString("dd/MM/yyyy"), ate.ToString("dd/MM/yyyy"));
        return cn.Query<VolumeDespesa>(
            @"SELECT Descricao, Valor FROM Titulos
               WHERE Tipo='PAGAR' AND OrigemTipo=@o AND COALESCE(Vencimento,'') <> '' AND " + PeriodoVenc + @"
               ORDER BY Valor DESC", new { de = de6, ate = ate6, o = OrigemDespesa }).ToList();
    }

    /// <summary>Folha do Pessoal no período — soma dos títulos a pagar de folha (OrigemTipo=FOLHA...). Mesma base das Despesas do sistema.</summary>
    private static decimal FolhaSistema(DateTime de, DateTime ate)
    {
        using var cn = Db.Abrir();
        var (de6, ate6) = (de.ToString("dd/MM/yyyy"), ate.ToString("dd/MM/yyyy"));
        // This uses the same due-date filter as DespesasSistema but matches every OrigemTipo
        // starting with FOLHA. COALESCE returns 0 when no row matches.
        return cn.ExecuteScalar<decimal>(
            @"SELECT COALESCE(SUM(Valor),0) FROM Titulos
               WHERE Tipo='PAGAR' AND OrigemTipo LIKE 'FOLHA%' AND COALESCE(Vencimento,'') <> '' AND " + PeriodoVenc, new { de = de6, ate = ate6 });
    }

    /// <summary>
    /// Only the first 10 characters of Vencimento are parsed, so any time part is ignored. BETWEEN
    /// includes both ends of the range.
    /// </summary>
    private const string PeriodoVenc =
        "to_date(substr(Vencimento,1,10),'DD/MM/YYYY') BETWEEN to_date(@de,'DD/MM/YYYY') AND to_date(@ate,'DD/MM/YYYY')";

    /// <summary>Valor do ajuste conforme a base (fixo vale no período; % calcula na hora da apuração).</summary>
    public static decimal Calcular(AjusteSemana a, VolumeResumo r) => a.Base switch
    {
        "PACOTE" => a.Fator * r.QtdPacotes,
        "LUCRO_PCT" => (a.Fator / 100m) * r.LucroBruto,
        "ENTREGA_PCT" => (a.Fator / 100m) * r.TaxaEntrega,
        _ => a.Fator
    };

    /// <summary>Dentro do período? (dd/MM/yyyy; a hora, se houver, é ignorada.)</summary>
    private static bool Periodo(string? data, DateTime de, DateTime ate)
    {
        if (string.IsNullOrWhiteSpace(data)) return false;
        // Only the text before the first space is parsed, with pt-BR rules, so a value such as
        // dd/MM/yyyy hh:mm is read as just its day.
        if (!DateTime.TryParse(data.Trim().Split(' ')[0], PtBr, DateTimeStyles.None, out var d))
            return false;
        return d.Date >= de.Date && d.Date <= ate.Date;
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Returns the rows of the given Tipo whose Semana is '*', ordered by Ordem and then by Id.
    /// </summary>
    public static IReadOnlyList<AjusteSemana> ListarRateio(string tipo)
    {
        using var cn = Db.Abrir();
        return cn.Query<AjusteSemana>(
            "SELECT * FROM AjustesSemana WHERE Semana='*' AND Tipo=@tipo ORDER BY Ordem, Id",
            new { tipo }).ToList();
    }

    /// <summary>
    /// Replaces all '*' rows of the type inside one transaction. Lines with a blank Descricao are
    /// skipped, Ordem is renumbered from 0 in input order, and a blank Base is stored as FIXO.
    /// </summary>
    public static void SalvarRateio(string tipo, IEnumerable<AjusteSemana> linhas)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM AjustesSemana WHERE Semana='*' AND Tipo=@tipo", new { tipo }, tx);
        int ordem = 0;
        foreach (var g in linhas)
        {
            if (string.IsNullOrWhiteSpace(g.Descricao)) continue;
            cn.Execute(@"INSERT INTO AjustesSemana (Semana, Tipo, Descricao, Base, Fator, Ordem)
                         VALUES ('*', @Tipo, @Descricao, @Base, @Fator, @Ordem)",
                new { tipo, g.Descricao, Base = string.IsNullOrWhiteSpace(g.Base) ? "FIXO" : g.Base, g.Fator, Ordem = ordem++ }, tx);
        }
        // If any insert throws, this line is never reached and disposing the transaction discards
        // both the delete and the inserts.
        tx.Commit();
    }
}
