/*
 * Stores receipt fees by operator, payment mode and installment range, opening a new Dapper
 * connection in each method. Aplicavel picks the one active rate that covers a given installment
 * count, and OperadorasDe lists the active operators for a mode. Salvar inserts or updates by Id,
 * Excluir audits each deletion, and TotalTaxas sums the fees already recorded on bank movements.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>Tabela de taxas de recebimento (maquininha / gateway), usada na conciliação.</summary>
public static class TaxaRecebimentoRepositorio
{
    public static IReadOnlyList<TaxaRecebimento> Listar(bool somenteAtivas = false)
    {
        using var cn = Db.Abrir();
        // With somenteAtivas false, inactive rates are included; the ordering groups rows by
        // operator, then mode, then starting installment.
        string w = somenteAtivas ? "WHERE Ativo=1" : "";
        return cn.Query<TaxaRecebimento>($"SELECT * FROM TaxasRecebimento {w} ORDER BY Operadora, Modalidade, ParcelasDe").ToList();
    }

    public static TaxaRecebimento? Obter(int id)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<TaxaRecebimento>("SELECT * FROM TaxasRecebimento WHERE Id=@id", new { id });
    }

    public static IReadOnlyList<string> OperadorasDe(string modalidade)
    {
        using var cn = Db.Abrir();
        // COALESCE drops null as well as empty operator names, and DISTINCT merges an operator
        // that has several installment ranges.
        return cn.Query<string>("SELECT DISTINCT Operadora FROM TaxasRecebimento WHERE Ativo=1 AND Modalidade=@m AND COALESCE(Operadora,'')<>'' ORDER BY Operadora", new { m = modalidade }).ToList();
    }

    /// <summary>Encontra a taxa que se aplica (operadora, modalidade e nº de parcelas).</summary>
    public static TaxaRecebimento? Aplicavel(string operadora, string modalidade, int parcelas)
    {
        using var cn = Db.Abrir();
        // Operator is trimmed and compared without case, but mode must match exactly; BETWEEN
        // includes both ends. When ranges overlap, the highest start wins: with ranges 1–12 and
        // 7–12, parcelas 8 matches both and returns 7–12. No match gives null.
        return cn.QueryFirstOrDefault<TaxaRecebimento>(@"
            SELECT * FROM TaxasRecebimento
            WHERE Ativo=1 AND LOWER(Operadora)=LOWER(@op) AND Modalidade=@m
              AND @p BETWEEN ParcelasDe AND ParcelasAte
            ORDER BY ParcelasDe DESC LIMIT 1", new { op = (operadora ?? "").Trim(), m = modalidade, p = parcelas });
    }

    public static int Salvar(TaxaRecebimento t)
    {
        using var cn = Db.Abrir();
        // Id 0 inserts and returns the generated Id; any other Id updates that row and returns
        // t.Id unchanged.
        if (t.Id == 0)
            return cn.ExecuteScalar<int>(@"
                INSERT INTO TaxasRecebimento (Operadora, Modalidade, ParcelasDe, ParcelasAte, Percentual, TaxaFixa, PrazoDias, ContaBancariaId, Ativo, Observacoes)
                VALUES (@Operadora, @Modalidade, @ParcelasDe, @ParcelasAte, @Percentual, @TaxaFixa, @PrazoDias, @ContaBancariaId, @Ativo, @Observacoes) RETURNING Id;", t);
        cn.Execute(@"UPDATE TaxasRecebimento SET Operadora=@Operadora, Modalidade=@Modalidade, ParcelasDe=@ParcelasDe,
                     ParcelasAte=@ParcelasAte, Percentual=@Percentual, TaxaFixa=@TaxaFixa, PrazoDias=@PrazoDias,
                     ContaBancariaId=@ContaBancariaId, Ativo=@Ativo, Observacoes=@Observacoes WHERE Id=@Id", t);
        return t.Id;
    }

    public static void Excluir(int id)
    {
        // Loaded before the delete so the audit can describe the rate; a missing row falls back to
        // the generic message.
        var antes = Obter(id);
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM TaxasRecebimento WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Conciliação", "EXCLUIR", "Taxa", id,
            antes == null ? "Excluiu uma taxa" : $"Excluiu taxa {antes.Operadora} {antes.Modalidade} {antes.FaixaParcelas} ({antes.Percentual}%)");
    }

    /// <summary>Soma das taxas debitadas (informativo).</summary>
    public static decimal TotalTaxas(int contaId = 0)
    {
        using var cn = Db.Abrir();
        // A contaId of zero or less sums every account, and COALESCE yields 0 when there are no
        // movements.
        string filtro = contaId > 0 ? "WHERE ContaId=@contaId" : "";
        return cn.ExecuteScalar<decimal>($"SELECT COALESCE(SUM(Taxa),0) FROM MovimentosBancarios {filtro}", new { contaId });
    }
}
